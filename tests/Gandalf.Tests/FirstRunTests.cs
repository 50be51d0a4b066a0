/*
 * Drives the app's first-run screens through an AppHost by executing command strings against the
 * current screen. Each test then checks the screen type, the model's demo mode or stored settings.
 * Helpers cover the recurring steps: Terms scrolls to the bottom and presses a footer button (0
 * declines and leads to the demo main screen, 1 accepts and starts pairing). PairedBefore fakes
 * stored instruments, and Fire sends entry-flow events straight to the state machine. Settings are
 * written before a restart, or before the terms, so the app reads them when it next starts.
 */
using System;
using System.Linq;
using System.Reflection;
using Common;
using Gandalf.Classes;
using Gandalf.Managers.BondManager;
using Gandalf.Managers.NotificationPermission;
using Gandalf.Managers.StartupManager;
using Gandalf.Managers.StartupManager.Rules;
using Gandalf.ViewModels;
using Gandalf.ViewModels.EntryFlow;
using Gandalf.ViewModels.EntryFlow.Elements;
using Gandalf.ViewModels.Help;
using Gandalf.ViewModels.WhatsNew;
using Model;
using MvvmCross.Platform;
using Persistence;
using Xunit;

namespace Gandalf.Tests
{
    /// <summary>First run and setup: terms, what's new, the entry flow, status, bond alert, demo and background switches.</summary>
    public class FirstRunTests
    {
        /// <summary>
        /// Resolved on every access, blocking on the task's Result, so after a restart it reaches
        /// whatever instance is registered then.
        /// </summary>
        static IPersistenceManager Settings => Singleton.Get<IPersistenceManager>().Result;

        /// <summary>
        /// Also resolved on every access, so a test never holds a model from before a restart.
        /// </summary>
        static IHearingModel Model => Mvx.Resolve<IHearingModel>();

        /// <summary>
        /// The scroll flag is set first so that the footer buttons act as they would after the user
        /// read to the end.
        /// </summary>
        static void Terms(AppHost app, int button)
        {
            app.Execute("set IsScrollAtBottom true");
            app.Execute("Footer.ButtonList[" + button + "].Click");
        }

        /// <summary>A phone that paired two instruments before (the demo ones' data under other ids), now out of reach.</summary>
        static void PairedBefore(AppHost app)
        {
            // Declining runs the demo, whose instrument records this helper then copies from
            // settings.
            Terms(app, 0);
            // Each entry splits into side, demo id suffix and new id suffix.
            foreach (var side in new[] { "left:000000000000:aaaaaaaaaaaa", "right:111111111111:bbbbbbbbbbbb" }.Select(s => s.Split(':')))
            {
                var id = "12345678-1234-1234-1234-";
                Settings.SetUserSetting("model.locked.in.hi." + side[0], id + side[2]);
                // Copies the demo record under the new id with the old suffix replaced in its
                // text. For left, the record under id ending 000000000000 is stored again under id
                // ending aaaaaaaaaaaa.
                Settings.SetUserSetting("model.hearinginstrument-" + id + side[2], Settings.GetUserSettingAsString("model.hearinginstrument-" + id + side[1]).Replace(side[1], side[2]));
            }
            // These four settings make the restart open the main screen for the stored, absent
            // instruments instead of the terms or the entry flow.
            Settings.SetUserSetting("users.locked.in.instruments", true);
            Settings.SetUserSetting("settings.entry.flow.completed", true);
            Settings.SetUserSetting("settings.terms.of.use.accepted", 2);
            Settings.SetUserSetting("settings.demo.mode", false);
            app.Restart();
        }

        static void Fire(AppHost app, ViewModels.FlowEventEnum evnt)
        {
            // The cast throws if the current screen is not an entry-flow screen.
            var screen = (EntryFlowViewModel)app.Current;
            // The event goes through the session's Run, the same way the screen's own actions run.
            app.Session.Run(() => screen.StateMachine.OnEvent(evnt, screen));
        }

        /// <summary>Sets what the connection manager reports (its setters are the model's own).</summary>
        static void Set(object owner, string name, object value) => owner.GetType().GetProperty(name).SetValue(owner, value);

        [Fact]
        public void AcceptingTheTermsStartsTheEntryFlowAndIsKeptOverARestart()
        {
            using (var app = new AppHost())
            {
                // Pressing 1 accepts the terms, which opens the scan overview with demo mode off.
                Terms(app, 1);
                Assert.IsType<PairingFlowScanOverviewViewModel>(app.Current);
                Assert.False(Model.DemoMode);
                app.Restart();
                // After the restart the scan overview is the only screen, so the acceptance was
                // stored.
                Assert.IsType<PairingFlowScanOverviewViewModel>(Assert.Single(app.Session.Screens));
            }
        }

        [Fact]
        public void WhatsNewIsShownOnceAfterAnUpdateAndStaysInHelp()
        {
            using (var app = new AppHost())
            {
                // An earlier version of the app left its mark; this one has not been shown yet.
                Settings.SetUserSetting("settings.whats.new.alert.shown.for.version.0.9.0", true);
                // Declining the terms is followed here by the what's-new prompt.
                Terms(app, 0);
                Assert.IsType<DialogViewModel>(app.Current);
                // The second button opens the pager, and each footer press below moves one page;
                // the press on the last page goes to the main screen.
                app.Execute("Buttons[1].Click");
                var pager = Assert.IsType<WhatsNewViewPagerViewModel>(app.Current);
                app.Execute("WhatsNewItems.FooterViewModel.ButtonList[1].Click");
                Assert.Equal(1, pager.WhatsNewItems.CurrentPage);
                app.Execute("WhatsNewItems.FooterViewModel.ButtonList[1].Click");
                Assert.IsType<MainViewModel>(app.Current);
                app.Restart();
                // The restart shows only the main screen, so the notes are not offered again.
                Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
                app.Execute("Personal.Menu.MenuItemClick Personal.Menu.Groups[1].Items[0]");
                Assert.Equal(Resources.Strings.MoreHelpSubmenuWhatsNewLabel, Assert.IsType<HelpViewModel>(app.Current).HelpGroups[0].Header.Text);
                app.Execute("ItemClickedCommand HelpGroups[0]");
                // The help group holds the same two pages the pager showed.
                Assert.Equal(2, Assert.IsType<HelpViewPagerViewModel>(app.Current).Group.HelpItems.Count);
            }
        }

        [Fact]
        public void ClosingTheScanAsksAndYesEntersDemoMode()
        {
            using (var app = new AppHost())
            {
                Terms(app, 1);
                app.Execute("Buttons[0].Click");
                app.Execute("Buttons[0].Click");
                Assert.IsType<PairingFlowScanOverviewViewModel>(app.Current);
                // A found instrument whose partner is not seen yet ranks by its own signal.
                var left = new BleScanHIItem(ConnectionSide.Left);
                left.AddRssi(-60);
                // With its partner not yet seen, the pair's rssi is just the left instrument's
                // -60.
                Assert.Equal(-60f, new BleScanPairViewModel(left, new InCompleteBleScanHIItem(ConnectionSide.Right)).PairRssi);
                // The first button closes the scan and asks; the second answers yes.
                app.Execute("Buttons[0].Click");
                app.Execute("Buttons[1].Click");
                Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
                Assert.True(Model.DemoMode);
            }
        }

        /// <summary>Not granted location permission, as on a phone that was never asked.</summary>
        class NoLocation : IPermissionManager
        {
            public bool LocationPermissionIsGranted => false;
            public bool LocationPermissionRequestIsDisabled => false;
            public void RequestLocationPermissions(object activity) { }
            public void UpdatePermissionParameters(object activity) { }
        }

        /// <summary>
        /// Without location permission the permission screen comes first. With permission and
        /// tracking already stored, the flow goes straight to welcome; with tracking not stored, it
        /// asks about tracking first.
        /// </summary>
        [Theory]
        [InlineData(true, true, typeof(EntryFlowPermissionRequestViewModel))]
        [InlineData(false, true, typeof(EntryFlowWelcomeViewModel))]
        [InlineData(false, false, typeof(EntryFlowTrackingUserDetails))]
        public void TheEntryFlowStartsWithPermissionThenTrackingThenWelcome(bool askLocation, bool tracked, Type first)
        {
            using (var app = new AppHost())
            {
                if (askLocation)
                    Mvx.RegisterSingleton<IPermissionManager>(new NoLocation());
                // With scan discovery off, accepting the terms opens the entry flow instead of the
                // scan overview.
                Settings.SetUserSetting("settings.useScanForDiscovery", false);
                Settings.SetUserSetting("settings.entry.flow.usertracking", tracked);
                Terms(app, 1);
                Assert.IsType(first, app.Current);
            }
        }

        /// <summary>Terms agreed, Welcome goes on to the reboot instructions, as for instruments that need a trusted bond.</summary>
        static IConnectionManager ToRebootInstructions(AppHost app)
        {
            Settings.SetUserSetting("settings.useScanForDiscovery", false);
            Terms(app, 1);
            var connection = Singleton.Get<IConnectionManager>().Result;
            // Both values are written through reflection, so that Welcome's button leads to the
            // reboot instructions.
            Set(connection.HearingSystemDescriptor, "TrustedBondRequired", true);
            Set(connection, "TrustedBondPhase", ConnectionManagerTrustedBondPhase.NotTrustedConnected);
            app.Execute("Buttons[0].Click");
            Assert.IsType<EntryFlowRebootInstructionsViewModel>(app.Current);
            return connection;
        }

        [Fact]
        public void TheEntryFlowGoesFromWelcomeThroughRebootAndConnectingToDone()
        {
            using (var app = new AppHost())
            {
                ToRebootInstructions(app);
                Fire(app, EntryFlowEventEnum.Next);
                Assert.IsType<EntryFlowRebootViewModel>(app.Current);
                Fire(app, EntryFlowEventEnum.Next);
                Assert.IsType<EntryFlowConnectingViewModel>(app.Current);
                // Two Prev events from Connecting land on Prepare, and one more reaches Welcome.
                Fire(app, EntryFlowEventEnum.Prev);
                Fire(app, EntryFlowEventEnum.Prev);
                Assert.IsType<EntryFlowPrepareViewModel>(app.Current);
                Fire(app, EntryFlowEventEnum.Prev);
                Assert.IsType<EntryFlowWelcomeViewModel>(app.Current);
                // The discovery the reboot screens started has reset the bond phase: Welcome now goes on to Connecting.
                app.Execute("Buttons[0].Click");
                Assert.IsType<EntryFlowConnectingViewModel>(app.Current);
                Fire(app, EntryFlowEventEnum.Next);
                Assert.IsType<EntryFlowDoneViewModel>(app.Current);
                // The system was not found supported, so Continue ends in demo mode.
                app.Execute("Buttons[0].Click");
                Assert.IsType<MainViewModel>(app.Current);
                Assert.True(Model.DemoMode);
            }
        }

        [Fact]
        public void InstrumentsForAnotherAppFailTheRebootInstructionsToCompatibility()
        {
            using (var app = new AppHost())
            {
                var connection = ToRebootInstructions(app);
                Set(connection.HearingSystemDescriptor, "HearingSystemSupportedStatus", HearingSystemSupportedStatus.OnlySupportedByOtherApp);
                // With the status set to other-app support, a Fail goes to the compatibility
                // screen instead of the next step.
                Fire(app, EntryFlowEventEnum.Fail);
                Assert.IsType<EntryFlowCompatabilityViewModel>(app.Current);
            }
        }

        [Fact]
        public void AnUnsupportedSystemShowsCompatibilityWhoseButtonEntersDemoMode()
        {
            using (var app = new AppHost())
            {
                Settings.SetUserSetting("settings.useScanForDiscovery", false);
                Terms(app, 1);
                app.Execute("Buttons[0].Click");
                Assert.IsType<EntryFlowConnectingViewModel>(app.Current);
                var connection = Singleton.Get<IConnectionManager>().Result;
                Set(connection.HearingSystemDescriptor, "HearingSystemSupportedStatus", HearingSystemSupportedStatus.NotSupported);
                // SetStates is private, so it is found by reflection and invoked in the session,
                // reporting a discovery that ended idle on unsupported instruments.
                var report = connection.GetType().GetMethod("SetStates", BindingFlags.NonPublic | BindingFlags.Instance);
                app.Session.Run(() => report.Invoke(connection, new object[] { ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs }));
                Assert.IsType<EntryFlowCompatabilityViewModel>(app.Current);
                // The compatibility screen's second button leads to demo mode.
                app.Execute("Buttons[1].Click");
                Assert.IsType<MainViewModel>(app.Current);
                Assert.True(Model.DemoMode);
            }
        }

        [Fact]
        public void InDemoBothInstrumentsAreConnectedAndALowBatteryHasItsDialog()
        {
            using (var app = new AppHost())
            {
                Terms(app, 0);
                var status = ((MainViewModel)app.Current).Connectivity;
                Assert.True(status.LeftHIAnimatedCharging.IsConnected && status.RightHIAnimatedCharging.IsConnected);
                Assert.Equal(BatteryLevel.Full, status.RightBatteryLevel);
                // With a full battery the command opens no dialog, so the main screen stays
                // current.
                app.Execute("Connectivity.ShowLeftBatteryDialogCommand");
                Assert.IsType<MainViewModel>(app.Current);
                // A level of 1 reads as Empty and shows the battery image.
                app.Session.Run(() => ((HearingInstrument)Model.CurrentHearingSystem.HILeft).SetBatteryLevel(1));
                Assert.Equal(BatteryLevel.Empty, status.LeftBatteryLevel);
                Assert.True(status.LeftBatteryImageVisible);
                // Now a dialog does open, and its first button closes it again.
                app.Execute("Connectivity.ShowLeftBatteryDialogCommand");
                app.Execute("Buttons[0].Click");
                Assert.IsType<MainViewModel>(app.Current);
                app.Execute("Connectivity.ShowMeHowCommand");
                Assert.IsType<HelpViewPagerViewModel>(app.Current);
            }
        }

        [Fact]
        public void InstrumentsOutOfReachShowTheirIssueAndCanBeReplaced()
        {
            using (var app = new AppHost())
            {
                PairedBefore(app);
                var main = Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
                Assert.True(main.Connectivity.LeftConnectionIssue && main.Connectivity.RightConnectionIssue);
                // A lost instrument keeps its side on the Status tab, with its issue pulse.
                Assert.True(main.Connectivity.LeftSideVisible && main.Connectivity.LeftHIConnectionPulseVisible);
                // Both sides lost disables Home with the issue state.
                Assert.Equal(HomeDisableStateEnum.DisabledIssue, main.Home.DisableStateModel.HomeDisableState);
                Assert.Equal("con_hearingaid_right_m", main.ReconnectModel.RightModel.Icon.IconName);
                app.Execute("Connectivity.ShowHiDialogCommand");
                Assert.Equal(Resources.Strings.ConnectivityInfoBothHILost, Assert.IsType<DialogViewModel>(app.Current).MessageViewModel.Text);
                app.Execute("Buttons[0].Click");
                // The first item of the More menu, confirmed with the second button, goes back to
                // pairing and clears the completed flag.
                app.Execute("More.Menu.MenuItemClick More.Menu.Groups[0].Items[0]");
                app.Execute("Buttons[1].Click");
                Assert.IsType<PairingFlowScanOverviewViewModel>(app.Current);
                Assert.False(Settings.EntryFlowCompleted());
            }
        }

        class CountingPermission : NotificationPermissionManager
        {
            public int Asked;
            /// <summary>
            /// The count is incremented before the comparison, so every request returns true and
            /// counts once.
            /// </summary>
            public override System.Threading.Tasks.Task<bool> RequestAuthentication() => System.Threading.Tasks.Task.FromResult(++Asked > 0);
        }

        [Fact]
        public void AStartupRuleMeantToRunOnceRunsOnce()
        {
            using (var app = new AppHost())
            {
                PairedBefore(app);
                var asked = new CountingPermission();
                Mvx.RegisterSingleton<INotificationPermissionManager>(asked);
                // A fresh StartupManager over the current model, so its rules run only when the
                // test asks.
                var rules = new StartupManager(Model);
                for (var pass = 0; pass < 2; pass++)
                {
                    System.Threading.Tasks.Task run = null;
                    // Each pass starts the rules inside the session and waits for them outside it,
                    // one pass after the other.
                    app.Session.Run(() => run = rules.ShowNextViewIfRequiredAsync());
                    run.Wait();
                }
                // Two passes asked for the permission only once.
                Assert.Equal(1, asked.Asked);
                Assert.True(rules.GetRule<FinderLocationRule>().IsExecuted);
            }
        }

        class WrongBond : IBondManager
        {
            /// <summary>
            /// Always reports a wrong bond, unlike the app's own manager checked below.
            /// </summary>
            public bool IsBondStateCorrect() => false;
        }

        [Fact]
        public void TheBondAlertShowsOnlyForAWrongBondAndAtMostThreeTimes()
        {
            using (var app = new AppHost())
            {
                Terms(app, 0);
                Assert.True(Mvx.Resolve<IBondManager>().IsBondStateCorrect());
                var alert = new ShowBondAlertUseCase(new WrongBond(), Settings);
                // Four calls show the alert three times and refuse the fourth; the counter in
                // settings stops at 3.
                Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(i => alert.DoShowAlert()));
                Assert.Equal(3, Settings.GetUserSettingAsInt("bonded_dialogs"));
            }
        }

        [Fact]
        public void LeavingDemoModeSwapsTheSystemAndRerunsTheRules()
        {
            using (var app = new AppHost())
            {
                Terms(app, 0);
                // Turning demo off makes the live system current.
                app.Execute("set More.DemoModeSwitch.SwitchViewModel.SelectedValue false");
                Assert.Same(Model.LiveHearingSystem, Model.CurrentHearingSystem);
                // The terms were declined, so they come first; then no stored instruments start the entry flow.
                Terms(app, 1);
                Assert.IsType<PairingFlowScanOverviewViewModel>(app.Current);
                // Back to demo from the flow: the demo-features notice floats over the one main screen.
                app.Execute("Buttons[0].Click");
                app.Execute("Buttons[1].Click");
                Assert.NotSame(Model.LiveHearingSystem, Model.CurrentHearingSystem);
                // Going back to demo adds no second main screen.
                Assert.Single(app.Session.Screens.OfType<MainViewModel>());
            }
        }

        [Fact]
        public void TheBackgroundConnectionSwitchIsStoredAfterItsConfirmation()
        {
            using (var app = new AppHost())
            {
                Terms(app, 0);
                app.Execute("set More.DisconnectInBackgroundSwitch.SwitchViewModel.SelectedValue true");
                // The first button declines the confirmation, so nothing is stored, and an unset
                // value counts as false.
                app.Execute("Buttons[0].Click");
                Assert.False(Settings.GetUserSettingAsBoolNullable("settings.disconnectWhenGoingToBackground") ?? false);
                app.Execute("set More.DisconnectInBackgroundSwitch.SwitchViewModel.SelectedValue true");
                app.Execute("Buttons[1].Click");
                Assert.True(Settings.GetUserSettingAsBool("settings.disconnectWhenGoingToBackground"));
                // The connection configuration follows the stored setting.
                Assert.True(Mvx.Resolve<IConnectionManagerConfiguration>().DisconnectWhenGoingToBackground);
            }
        }
    }
}
