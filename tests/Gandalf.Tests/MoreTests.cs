/*
 * Drives the app through AppHost's text commands, which name view-model members or built-in
 * actions such as back, push, watch, assistant and open. Each test then checks the result on the
 * hearing model, persistence, the cloud manager or the current screen. Every test starts its own
 * demo host and disposes it, so state does not carry between tests. Where the hearing system is
 * read, it is resolved on each access.
 */
using System;
using System.Linq;
using System.Reflection;
using Cloud;
using Common;
using Gandalf.Classes;
using Gandalf.Droid;
using Gandalf.ROS;
using Gandalf.ROS.RFU;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.FittingRating;
using Gandalf.ViewModels.More;
using Gandalf.ViewModels.Terms;
using Gandalf.ROS.UpdatesAndRequests;
using Gandalf.Wearables;
using Model;
using Model.Configuration;
using MvvmCross.Platform;
using Persistence;
using Xunit;
using static Gandalf.Tests.AppHost;

namespace Gandalf.Tests
{
    /// <summary>
    /// Scenarios reached from the More tab and from outside inputs: the phone's assistant, the
    /// watch, push messages, the cloud environment setting and the demo test pages.
    /// </summary>
    public class MoreTests
    {
        /// <summary>
        /// A property rather than a field, so every assertion reads the system current at that
        /// moment, including after a restart.
        /// </summary>
        static IHearingSystem System => Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem;

        [Fact]
        public void ThePhonesAssistantChangesTheProgramAndMutesAndMoreListsItsShortcuts()
        {
            using (var app = Demo())
            {
                app.Execute("assistant program Restaurant");
                // Assert.All checks every instrument, so a program change reaching only one side
                // fails.
                Assert.All(System.HearingInstruments, hi => Assert.Equal("Restaurant", hi.GetSelectedProgram().Name));
                app.Execute("assistant mute on");
                Assert.All(System.HearingInstruments, hi => Assert.True(hi.MicrophoneVolume.Muted));
                // The voice item is found by its localized text rather than a fixed position. If
                // no item matches, FindIndex gives -1 and the command names Items[-1].
                var voice = ((MainViewModel)app.Current).More.Menu.Groups[0].Items.ToList().FindIndex(i => i.Text == Resources.Strings.MoreApplicationSiriText);
                app.Execute("More.Menu.MenuItemClick More.Menu.Groups[0].Items[" + voice + "]");
                // The shortcuts screen lists the programs as menu item texts.
                var programs = Assert.IsType<ShortcutsViewModel>(app.Current).Menu.Groups[0].Items.Select(i => i.Text);
                Assert.Contains("Restaurant", programs);
            }
        }

        [Fact]
        public void WatchGetsTheModelAndItsMessagesChangeTheModel()
        {
            using (var app = Demo())
            {
                // The bare watch command returns the whole model, typed CompleteModel in its JSON
                // reply.
                Assert.Contains("\"type\":\"CompleteModel\"", app.Execute("watch"));
                // The reply echoes the new value, and the next line checks that index 1 is
                // ProgramIndex.Second on the left instrument.
                Assert.Contains("\"selectedProgramIndex0\":1", app.Execute("watch selectedProgramIndex0 1"));
                Assert.Equal(ProgramIndex.Second, System.HILeft.SelectedProgramIndex);
                app.Execute("watch microphoneAttenuationMuted true");
                // Muting through the watch is checked on the right instrument.
                Assert.True(System.HIRight.MicrophoneVolume.Muted);
                app.Execute("watch noiseReduction 1");
                // The watch's noiseReduction value maps to the index of the Pnr.Mode feature value
                // in the selected program.
                Assert.Equal(1, System.HILeft.GetSelectedProgram().GetIndexOfCurrentFeatureValueForFeatureWithName("Pnr.Mode"));
                var favorites = Mvx.GetSingleton<FavoriteManager>();
                // The snapshot is taken from the instruments' current state, so it holds the
                // program and noise setting set above.
                var cafe = favorites.CreateFavoriteSnapShotFromHI();
                cafe.FriendlyName = "Cafe";
                // Added on the session's thread and waited for, so the favorite exists before the
                // next watch command.
                app.Session.Invoke(() => favorites.AddFavorite(cafe).Wait());
                app.Execute("watch selectedProgramIndex0 0");
                // Choosing a plain program leaves no favorite selected.
                Assert.Null(Mvx.GetSingleton<ProgramManager>().Favorite);
                // favorites.0 addresses the first favorite, which here is the one just added.
                app.Execute("watch favorites.0.favoriteIsSelected true");
                // The ?. turns a missing favorite into an equality failure rather than a
                // NullReferenceException.
                Assert.Equal(cafe.Id, Mvx.GetSingleton<ProgramManager>().Favorite?.Id);
            }
        }

        [Fact]
        public void WatchSettingsAreStoredAndSentToTheWatch()
        {
            using (var app = Demo())
            {
                // Runs the watch once first; the last assertion reads what this watch session has
                // sent.
                app.Execute("watch");
                // The cast assumes the registered device manager is a WatchManager and throws
                // otherwise.
                var watch = (WatchManager)Singleton.Get<IDeviceManager>().Result;
                var settings = Mvx.IocConstruct<WatchSettingsViewModel>();
                // Loaded synchronously so that PageElements exists before it is indexed.
                settings.LoadDataAsync().Wait();
                ((LabelAndSwitchViewModel)settings.PageElements[1]).SwitchViewModel.SelectedValue = false;
                // One switch change is checked twice: once as the stored user setting and once as
                // settingsCrownUsed in the content of the last message sent to the watch.
                Assert.False(Singleton.Get<IPersistenceManager>().Result.GetUserSettingAsBool("crown_adjustment_preference"));
                Assert.False((bool)watch.Session.Sent.Last().GetMessage("content").Values["settingsCrownUsed"]);
            }
        }

        [Fact]
        public void EachPushOpensItsScreenAndCountsOnTheMainBadge()
        {
            using (var app = Demo())
            {
                var main = (MainViewModel)app.Current;
                // Before any push the badge can be null, so it counts as 0; one push must then
                // give 1.
                var badge = main.MyBrandNameBadge ?? 0;
                // A push that is not tapped only counts on the badge and opens nothing.
                app.Execute("push RFT");
                Assert.Equal(badge + 1, main.MyBrandNameBadge);
                // The second button of the screen now shown leads to the inbox.
                app.Execute("Buttons[1].Click");
                Assert.IsType<UpdatesAndRequestsViewModel>(app.Current);
                app.Execute("back");
                // Tapped pushes open their own screen. Going back between them returns each push
                // to the main screen.
                app.Execute("push RFU tapped");
                Assert.IsType<RfuLaunchViewModel>(app.Current);
                app.Execute("back");
                // Extra push data is passed as key=value after the push type.
                app.Execute("push CloseRSR tapped gn-rsr-id=1");
                Assert.IsType<RSRDetailsViewModel>(app.Current);
                app.Execute("back");
                app.Execute("push RFTRating tapped action=RFTRateNow");
                // Searches every open screen rather than only app.Current.
                Assert.Contains(app.Session.Screens, s => s is FittingRatingParentViewModel);
            }
        }

        [Fact]
        public void TappedPushWithoutConnectedInstrumentsOpensNothingAndCountsOnActivation()
        {
            // A host made without Demo() starts at the terms. A tapped push then has no connected
            // instruments and opens no screen.
            using (var app = new AppHost())
            {
                app.Execute("push RFU tapped");
                Assert.IsType<TermsViewModel>(app.Current);
                // The push is still counted under the firmware-update key.
                Assert.Equal(1, Mvx.GetSingleton<BadgeManager>().GetTotal(BadgeManager.RfuPushCountKey));
            }
        }

        [Fact]
        public void SavedCloudEnvironmentIsUsedByTheCloudManagerAndKept()
        {
            using (var app = Demo())
            {
                var restartNeeded = false;
                // The flag proves that confirming a new environment raises CloudRestartNeeded.
                Singleton.Get<CloudManager>().Result.CloudRestartNeeded += (s, e) => restartNeeded = true;
                // Switches the main screen's selected tab to index 3.
                app.Execute("set SelectedIndex 3");
                // The General group is found by its header text, so its position in the menu can
                // change.
                var general = ((MainViewModel)app.Current).More.Menu.Groups.ToList().FindIndex(g => g.HeaderText == Resources.Strings.MoreMenuTitleGeneral);
                app.Execute("More.Menu.MenuItemClick More.Menu.Groups[" + general + "].Items[0]");
                Assert.IsType<AboutViewModel>(app.Current);
                app.Execute("ShowCloudSettings");
                // Selects the second environment in the list; the second footer button then
                // confirms it.
                app.Execute("ItemSelected CloudSettings[1]");
                app.Execute("Footer.ButtonList[1].Click");
                Assert.True(restartNeeded);
                // The environment must survive the restart, so the assertion after it shows that
                // the choice was stored.
                app.Restart();
                Assert.Equal("https://alpservices.cloud.example/", Singleton.Get<ConfigurationManager>().Result.Configuration.CloudUrl);
            }
        }

        /// <summary>How many handlers the model's system change has: a page holding one is kept alive by the model.</summary>
        static int SystemChangeHandlers() => ((Delegate)typeof(HearingModel).GetField("CurrentHearingSystemChanged", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(Mvx.GetSingleton<IHearingModel>()))?.GetInvocationList().Length ?? 0;

        [Fact]
        public void TestPagesSimulateTheDemoSystem()
        {
            using (var app = Demo())
            {
                // The baseline handler count before any test page opens. The last assertion
                // compares against it, so a page that stays subscribed raises the count.
                var handlers = SystemChangeHandlers();
                app.Execute("open TestPageViewModel");
                // Each toggle changes the simulated instruments or settings; the assertions below
                // check them all at once.
                app.Execute("TestPage1ViewModel.OnBatterySwitchLeftToggleCommand");
                app.Execute("TestPage1ViewModel.OnIsRechargeableRightSwitchToggleCommand");
                app.Execute("TestPage1ViewModel.OnChargingRightToggleCommand");
                app.Execute("TestPage1ViewModel.OnHasDeviceSwitchLeftToggleCommand");
                app.Execute("TestPage3ViewModel.OnHideDemoLabelToggleCommand");
                app.Execute("set TestPage4ViewModel.CloudIsRosAvailable true");
                // The left battery toggle leaves a level of 1.
                Assert.Equal(1, System.HILeft.BatteryLevel);
                Assert.Equal(HIBatteryChargerState.Charging, System.HIRight.BatteryChargerState);
                Assert.True(System.HILeft.HasDevice);
                Assert.True(Singleton.Get<IPersistenceManager>().Result.GetUserSettingAsBool("settings.hide.demo.label"));
                Assert.True(Singleton.Get<CloudManager>().Result.TestCloudAvailability.IsRosAvailable);
                app.Execute("back");
                app.Execute("open TestVolumeViewModel");
                app.Execute("OnToggleMuteMicrophoneVolumeCommand Left.Side");
                app.Execute("back");
                app.Execute("open TestGainViewModel");
                app.Execute("OnBassSliderChangedCommand 8");
                app.Execute("back");
                // Read before the noise-reduction command, so the change can be checked as
                // different without knowing the new index.
                var pnr = System.HILeft.GetSelectedProgram().GetIndexOfCurrentFeatureValueForFeatureWithName("Pnr.Mode");
                app.Execute("open TestAdvancedFeaturesViewModel");
                app.Execute("OnModifySoundEnhancerPNRCommand");
                app.Execute("back");
                app.Execute("open TestPageViewModelSimple");
                // The simple page's right-battery toggle gives the right side the same level of 1
                // as the left toggle gave.
                app.Execute("OnBatterySwitchRightToggleCommand");
                Assert.True(System.HILeft.MicrophoneVolume.Muted);
                Assert.Equal(8, System.HIRight.GainInfo.Bass);
                Assert.NotEqual(pnr, System.HILeft.GetSelectedProgram().GetIndexOfCurrentFeatureValueForFeatureWithName("Pnr.Mode"));
                Assert.Equal(1, System.HIRight.BatteryLevel);
                // Closed, the pages let go of the model.
                app.Execute("back");
                // Equal to the baseline only if every closed page has removed its handler.
                Assert.Equal(handlers, SystemChangeHandlers());
            }
        }
    }
}
