/*
 * Drives three rule flows inside a demo AppHost. The first is the remote firmware install state
 * machine, with its retries, restore and offline cloud reports. The second is the reboot state
 * machine after a fine-tuning install finds no instruments. The third is the consent re-ask rule,
 * driven by declines, first-start time and cloud availability. Fakes replace the firmware writer
 * (whose outcomes are queued per write), the consent manager (which records requested states) and
 * the device info. State names an install's current vertex by reading a non-public property, and
 * Wait and Demo come from AppHost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Cloud;
using Common;
using Common.Statemachine.Model;
using Gandalf.Classes;
using Gandalf.Consent;
using Gandalf.Droid;
using Gandalf.Managers.StartupManager.Rules;
using Gandalf.ROS.Common;
using Gandalf.ROS.InstallRfx;
using Gandalf.ROS.RFU;
using Gandalf.ROS.RFU.States;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using Model;
using Model.Consent;
using MvvmCross.Platform;
using Newtonsoft.Json.Linq;
using Persistence;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using Resources;
using Xunit;
using static Gandalf.Tests.AppHost;

namespace Gandalf.Tests
{
    /// <summary>The rules under the remote services: install failures and their restore, and when consent is asked again.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Reads the non-public Current vertex by reflection; it gives null when no vertex is set.
        /// </summary>
        static string State(AbstractRfuInstallation run) => (typeof(StateMachineInstance<AbstractRfuInstallation>).GetProperty("Current", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run) as Vertex<AbstractRfuInstallation>)?.Name;

        /// <summary>The instruments' firmware writer: each write ends as the test queued it.</summary>
        class Firmware : IFirmwareUpdateManager
        {
            /// <summary>
            /// Each write dequeues the next outcome, so a write with an empty queue throws from
            /// Queue.Dequeue instead of waiting.
            /// </summary>
            public readonly Queue<Task> Outcomes = new Queue<Task>();
            /// <summary>
            /// Records the data of each write in order, so the test can tell update writes from
            /// restore writes.
            /// </summary>
            public readonly List<FirmwareUpdateData> Written = new List<FirmwareUpdateData>();
            public Task<FirmwareUpdateManagerHIMode> GetFirmwareUpdateHIModeAsync(byte[] hiid, bool awaitConnectedStateInNormalMode = true) => Task.FromResult(FirmwareUpdateManagerHIMode.HIFoundInNormalMode);
            public Task ApplyFirmwareUpdateAsync(byte[] hiid, FirmwareUpdateData data, IProgress<FirmwareUpdateProgress> progressObserver = null) { Written.Add(data); return Outcomes.Dequeue(); }
            public bool OngoingFirmwareUpdate() => false;
        }

        /// <summary>
        /// Builds a failure with the given idle status; the remaining arguments are fixed.
        /// </summary>
        static FirmwareUpdateException Failure(FirmwareUpdateManagerFirmwareUpdateIdleStatus status) => new FirmwareUpdateException(status, default, true);

        [Fact]
        public void AFailedFirmwareWriteIsRetriedThenRestoredAndReportedAsRecoveredOrAsFailedWhenTheRestoreFails()
        {
            using (var app = Demo())
            {
                var firmware = new Firmware();
                Mvx.RegisterSingleton<IFirmwareUpdateManager>(firmware);
                app.Execute("network off"); // the reports wait in the cloud's offline queue
                var hi = Mvx.Resolve<IHearingModel>().CurrentHearingSystem.HILeft.ToInfo();
                RfuFlow flow = null;
                InstallationStateMachine machine = null;
                AbstractRfuInstallation run = null;
                // Builds the flow, machine and run on the session, initialises the run and adds
                // the flow to the cache. It stores all three in the outer locals for Fire and the
                // checks.
                void Start() => app.Session.Invoke(() =>
                {
                    var f = new RfuFlow { DataDictionary = new Dictionary<string, RemoteFirmwareUpdateInfo> { ["left"] = new RemoteFirmwareUpdateInfo { HearingInstrument = hi, RfuId = "rfu", UpdateData = new FirmwareUpdateData(), RestoreData = new FirmwareUpdateData() } } };
                    var m = new InstallationStateMachine("rfu", true);
                    var r = new RfuInstallation(m, new RfuInstallViewModel(), f);
                    m.Initialise(r);
                    (flow, machine, run) = (f, m, r);
                    ROSCacheHelper.RfuCache.Items.Add(f);
                });
                void Fire(string evnt) => app.Session.Invoke(() => machine.Evaluate(run, evnt));

                // The first update write fails with Bluetooth off.
                firmware.Outcomes.Enqueue(Task.FromException(Failure(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedBluetoothOff)));
                Start();
                Fire("ShowingInstallTipsCompleted");
                Wait(() => State(run) == "bluetoothFailure");
                Assert.Equal("bluetoothFailure", State(run));
                Assert.Throws<InvalidOperationException>(() => Start()); // one install at a time
                // The check list finds all well, so the write is retried; failing again with the retries used up, it is restored.
                firmware.Outcomes.Enqueue(Task.FromException(Failure(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected)));
                firmware.Outcomes.Enqueue(Task.CompletedTask);
                // Waits until the retry write has started before marking the retries used up.
                Wait(() => firmware.Written.Count == 2);
                run.RetryCount = 3;
                Wait(() => State(run) == "failed");
                var package = flow.DataDictionary["left"];
                // The expected writes are the update, one retried update, and then the restore.
                Assert.Equal(new[] { package.UpdateData, package.UpdateData, package.RestoreData }, firmware.Written);
                // The restore succeeded, so the run ends failed but with the device recovered.
                Assert.False(run.RestoreFailed);
                Fire("Close");
                // Close removes the flow from the cache and ends the run, which lets the next
                // Start go ahead.
                Wait(() => !ROSCacheHelper.RfuCache.Items.Contains(flow));
                Assert.False(InstallationStateMachine.HasRunningInstances);

                // A restore that fails too, with the restores used up, ends the run as failed.
                var restore = new TaskCompletionSource<bool>();
                firmware.Outcomes.Enqueue(Task.FromException(Failure(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedBluetoothOff)));
                firmware.Outcomes.Enqueue(restore.Task);
                Start();
                // The retries are used up before the first write, so that failure goes straight to
                // restore: 3 earlier writes plus update and restore make 5.
                run.RetryCount = 3;
                Fire("ShowingInstallTipsCompleted");
                Wait(() => firmware.Written.Count == 5);
                Assert.Equal("preparingRollback", State(run));
                // Restores are marked used up before the pending restore fails.
                run.RestoreCount = 3;
                restore.SetException(Failure(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode));
                Wait(() => State(run) == "failed");
                Assert.True(run.RestoreFailed);
                Fire("Close");
                Wait(() => !ROSCacheHelper.RfuCache.Items.Contains(flow));

                // Reads the cloud's offline queue from settings; each item's SerializedParameters
                // is a JSON array whose first element holds RFUType and Status.
                var queued = JArray.Parse(Singleton.Get<IPersistenceManager>().Result.GetUserSettingAsString("Cloud.CloudManager.OfflineActions"))
                    .Select(item => JArray.Parse((string)item["SerializedParameters"])[0]).Select(r => ((RemotePackageDataTypeRFU)(int)r["RFUType"], (RFUStatus)(int)r["Status"])).ToList();
                // The queue is read before the network returns, so nothing in it has been sent
                // yet.
                app.Execute("network on");
                // Expects the first run's failed update and accepted rollback, then the second
                // run's failed rollback and failed-bootloader update, in that order.
                Assert.Equal(new[] { (RemotePackageDataTypeRFU.Update, RFUStatus.Failed), (RemotePackageDataTypeRFU.Rollback, RFUStatus.AcceptedbyApp),
                    (RemotePackageDataTypeRFU.Rollback, RFUStatus.Failed), (RemotePackageDataTypeRFU.Update, RFUStatus.FailedBootloader) }, queued);
            }
        }

        [Fact]
        public void AFineTuningRebootThatFindsNoInstrumentsIsCheckedAndRetriedOnceThenEndsTheInstallWithoutRetry()
        {
            using (var app = Demo())
            {
                // Scripted UI steps through the personal menu and footer buttons that install a
                // fine-tuning, ending on the success screen.
                foreach (var line in new[] { "Personal.Menu.MenuItemClick Personal.Menu.Groups[2].Items[2]", "PageElements[3].Action.Click", "Footer.ButtonList[0].Click", "Footer.ButtonList[1].Click", "Footer.ButtonList[1].Click" })
                    app.Execute(line);
                Wait(() => app.Current is RftSuccessViewModel, 15);
                var install = app.Session.Screens.OfType<InstallationViewModel>().Single();
                var machine = new RebootNeededStateMachine();
                InstallationViewModel.RftRebootNeededInstance reboot = null;
                // Runs the reboot machine on the session against the single install page, allowing
                // one retry.
                app.Session.Invoke(() => machine.Initialise(reboot = new InstallationViewModel.RftRebootNeededInstance(machine, "rft", null, null) { Page = install, InstallVM = install, MaxNumberOfRetries = 1 }));
                void Fire(params string[] events) => app.Session.Invoke(() => Array.ForEach(events, e => machine.Evaluate(reboot, e)));
                // A failed scan uses the single retry and shows the reboot animation again.
                Fire("WaitingToStartCompleted", "ScanningFailed");
                Assert.Equal(1, reboot.CurrentNumberOfRetries);
                Wait(() => install.PageElements.OfType<RebootAnimationPageElementViewModel>().Any());
                // A second failed scan, with no retries left, ends the machine.
                Fire("WaitingToStartCompleted", "ScanningFailed");
                Assert.True(reboot.IsTerminated);
                // The page then shows the failure title as its second element, and the footer
                // keeps only the close button.
                Assert.Equal(Strings.ROSRftInstallationFailedTitleLabel, ((MessagePageElementViewModel)install.PageElements[1]).Message.Text, ignoreCase: true);
                Assert.Equal(Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall, Assert.Single(install.Footer.ButtonList).Label.Text);
            }
        }

        /// <summary>What the re-ask rule asks of the consent manager.</summary>
        class Asked : IConsentManager
        {
            /// <summary>
            /// Only the request is served, recording each state and answering NotSet; any other
            /// call throws and fails the test.
            /// </summary>
            public readonly List<ConsentState> States = new List<ConsentState>();
            public IConsentContext ConsentContextInstance { get; set; }
            public Task<ConsentResult> RequestConsentAsync(ConsentState state) { States.Add(state); return Task.FromResult(ConsentResult.NotSet); }
            public Task<ConsentInfo> GetLatestConsentAsync() => throw new NotSupportedException();
            public Task<ConsentInfo> GetUserConsentAsync() => throw new NotSupportedException();
            public Task<ConsentInfo> GetUserConsentStatusAsync() => throw new NotSupportedException();
            public Task GiveConsentAsync(ConsentResponse result) => throw new NotSupportedException();
            public Task<ConsentResult> PersistUserConsent(ConsentResponse context) => throw new NotSupportedException();
            public void AbortConsentFlow() => throw new NotSupportedException();
            public void UpdateNotificationsCount(ConsentResult result) => throw new NotSupportedException();
        }

        /// <summary>
        /// Fixed device details used to create the app registration.
        /// </summary>
        class Phone : IDeviceInfo
        {
            public string UniqueDeviceId => "phone"; public DeviceType DeviceType => DeviceType.Phone; public string Model => "test";
            public string PNSHandle => null; public string OSVersion => "14"; public string Manufacturer => "test"; public string UILanguage => "en";
            public string AppPackageName => "test.app"; public string AppVersion => "1.0";
        }

        [Fact]
        public void ADeclinedConsentIsAskedAgainWhenTheCloudIsOutAfterTheFirstDayUntilTheSecondDecline()
        {
            using (var app = Demo())
            {
                // The consent handlers keep the process's first settings (a static): the rule and manager here use the same.
                var store = (IPersistenceManager)typeof(ConsentHandlerForMissingConsent).GetProperty("PersistenceManager", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // Stores a first-start time the given number of days before now, in invariant
                // format.
                void FirstStart(double daysAgo) => store.SetUserSetting("Gandalf.Consent.ConsentRule.CurrentUtcStartTimeKey", DateTime.UtcNow.AddDays(-daysAgo).ToString(CultureInfo.InvariantCulture));
                // Starts with no recorded declines.
                store.SetUserSetting("settings.consent.numberofdeclines", 0);
                FirstStart(2);
                var consent = new ConsentManager(store, Mvx.Resolve<IHearingModel>());
                var cloud = new CloudManager(new CloudManagerSettings(Mvx.Resolve<IFileSystemAdapter>(), store, Mvx.Resolve<INetworkMonitor>()));
                var asked = new Asked();
                var rule = new ConsentRule(store, asked, cloud);
                // Starts a re-ask on the session, cancels it as the consent screens do, and waits
                // up to five seconds. Each call adds one decline.
                ConsentResult Decline()
                {
                    Task<ConsentResult> request = null;
                    app.Session.Invoke(() => request = consent.RequestConsentAsync(ConsentState.ReAsk));
                    consent.AbortConsentFlow(); // as the consent screens' cancel
                    Assert.True(request.Wait(5000));
                    return request.Result;
                }

                Assert.Equal(ConsentResult.NotSet, Decline());
                var badges = Mvx.Resolve<BadgeManager>();
                badges.SyncMyBrandNameTotal();
                // The decline raises the consent badge count to 1.
                Assert.Equal(1, badges.GetTotal(BadgeManager.ConsentCountKey));
                Assert.False(rule.IsMatch); // the app is not registered: the cloud's availability is unknown
                cloud.SetTestCloudAvailability(CloudAvailabilityInfo.All);
                // Once registered with the cloud fully available, the rule does not match and
                // nothing is asked.
                cloud.CurrentRegistrationInfo = AppRegistrationInfo.CreateAsync(new Phone()).Result;
                Assert.False(rule.IsMatch);
                Assert.Empty(asked.States);
                // Changing availability to none asks again at once with ReAsk, and the rule now
                // matches.
                cloud.SetTestCloudAvailability(CloudAvailabilityInfo.None);
                Assert.Equal(new[] { ConsentState.ReAsk }, asked.States);
                Assert.True(rule.IsMatch);
                // Cloud disabled in the checker data stops the match, and the flag is cleared
                // again afterwards.
                HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.CloudDisabled = true;
                Assert.False(rule.IsMatch);
                HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.CloudDisabled = false;
                // A first start half a day ago does not match; two days ago does.
                FirstStart(0.5);
                Assert.False(rule.IsMatch);
                FirstStart(2);
                Decline();
                // After the second decline the count is 2, and the rule stops matching.
                Assert.Equal(2, store.GetUserSettingAsInt("settings.consent.numberofdeclines"));
                Assert.False(rule.IsMatch);
            }
        }
    }
}
