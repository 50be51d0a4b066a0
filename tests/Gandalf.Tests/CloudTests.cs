using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Cloud;
using Common;
using Model;
using Model.Configuration;
using Newtonsoft.Json;
using Persistence;
using ReSound.XPlatform.Helpers;
using Xunit;
using X = ReSound.XPlatform.CloudCommonData.Models;
using HearingInstrumentInfo = Cloud.HearingInstrumentInfo;

namespace Gandalf.Tests
{
    /// <summary>
    /// CloudManager as the platform gets it from CloudManagerFactory. The cloud's licence server refuses every
    /// client, so each cloud call stops at the licence: these tests show what the app gets there.
    /// </summary>
    public class CloudTests : IDisposable
    {
        const string QueueKey = "Cloud.CloudManager.OfflineActions";
        readonly string folder = TestSetup.InstallManagers();

        public void Dispose()
        {
            Singleton.Reset();
            Directory.Delete(folder, true);
        }

        /// <summary>The platform's part: settings over the app's persistence (seen through a spy), a file store, a network switch.</summary>
        public class Platform : ICloudManagerSettings, INetworkMonitor, IFileSystemAdapter
        {
            readonly Dictionary<string, string> files = new Dictionary<string, string>();
            public IPersistenceManager SettingsManager { get; } = DispatchProxy.Create<IPersistenceManager, Spy>();
            public Spy Persistence => (Spy)(object)SettingsManager;
            public IFileSystemAdapter FileSystemAdapter => this;
            public INetworkMonitor NetworkMonitor => this;
            public bool RegisterKnownDevices => false;
            public bool IsNetworkAvailable { get; private set; }
            public event EventHandler StatusChanged;
            public void Network(bool on) { IsNetworkAvailable = on; StatusChanged?.Invoke(this, EventArgs.Empty); }
            public void WriteText(string fileName, string text) => files[fileName] = text;
            public string ReadText(string fileName) => files.TryGetValue(fileName, out var text) ? text : null;
            // Only the agent's start reads the stored client licence.
            public bool AgentAsked { get { lock (Persistence.Keys) return Persistence.Keys.Any(k => k.Contains("CloudManager.LicenseKey")); } }
        }

        /// <summary>Forwards each call to the app's persistence and notes the key it names.</summary>
        public class Spy : DispatchProxy
        {
            public object Target = Singleton.Get<IPersistenceManager>().Result;
            public readonly List<string> Keys = new List<string>();
            protected override object Invoke(MethodInfo method, object[] args)
            {
                lock (Keys) Keys.Add(args?.FirstOrDefault() as string ?? "");
                return method.Invoke(Target, args);
            }
        }

        class Phone : IDeviceInfo
        {
            public string UniqueDeviceId => "phone-1"; public DeviceType DeviceType => DeviceType.Phone; public string Model => "test";
            public string PNSHandle => null; public string OSVersion => "14"; public string Manufacturer => "test"; public string UILanguage => "en";
            public string AppPackageName => "test.app"; public string AppVersion => "1.0";
        }

        /// <summary>Has the signature of the queued status call, to see the arguments a saved item replays with.</summary>
        class Replay
        {
            public object[] Args;
            public Task SetRFTStatusAsync(string rftId, RFTStatus status, HearingInstrumentInfo infoR, HearingInstrumentInfo infoL, bool fromQueue)
            {
                Args = new object[] { rftId, status, infoR, infoL, fromQueue };
                return Task.CompletedTask;
            }
        }

        static async Task<CloudManager> Start(Platform platform)
        {
            Singleton.Set<ConfigurationManager>(new LazySingletonFactory(() => new ConfigurationManager(Resources.Settings.CloudUrl)));
            Singleton.Set<IHearingModel>(new HearingModelFactory(true, true, TestSetup.Data("DemoModeConfiguration.json"), (env, accessory) => null, new HearingInstrumentCheckerFactory()));
            Singleton.Set<CloudManager>(new CloudManagerFactory(platform));
            return await Singleton.Get<CloudManager>();
        }

        static ActionQueueItem[] Saved() =>
            JsonConvert.DeserializeObject<ActionQueueItem[]>(Singleton.Get<IPersistenceManager>().Result.GetUserSettingAsString(QueueKey)) ?? new ActionQueueItem[0];

        [Fact]
        public async Task RegisteringTheAppSurfacesTheLicenceRefusalAndEveryCloudCallStopsThere()
        {
            var platform = new Platform();
            platform.Network(true);
            var cm = await Start(platform);
            var info = await AppRegistrationInfo.CreateAsync(new Phone());

            var refused = await Assert.ThrowsAsync<CloudException>(() => cm.RegisterAppAsync(info));
            Assert.Equal(HttpStatusCode.Forbidden, Assert.IsType<ServiceException>(refused.InnerException).StatusCode);
            Assert.Same(info, cm.CurrentRegistrationInfo);
            Assert.Null(cm.MobileDeviceId);
            Assert.Same(CloudAvailabilityInfo.Unknown, cm.CloudAvailability);
            Assert.False(cm.CloudAvailability.CanLogData);

            // The refused start is not taken for a started agent: each later call asks again and is refused again.
            await Assert.ThrowsAsync<CloudException>(() => cm.IsRemoteOptimizationServiceAvailableAsync());
            await Assert.ThrowsAsync<CloudException>(() => cm.GetLatestConsentAsync());
            await Assert.ThrowsAsync<CloudException>(() => cm.GetPatientConsentStatusAsync());
            await Assert.ThrowsAsync<CloudException>(() => cm.UpdateCloudAvailabilityAsync());
            // The rating and the request list read as none.
            Assert.Null(await cm.GetFittingRatingAsync());
            Assert.False(await cm.UpdateFittingRatingAsync(new X.RemoteFineTuningRatingsModel()));
            Assert.Empty(await cm.GetRSRStatusListAsync());
        }

        [Fact]
        public async Task OfflineCallsThrowNoNetworkOrQueueWithoutAskingTheAgent()
        {
            var platform = new Platform();
            var cm = await Start(platform);

            await Assert.ThrowsAsync<NoNetworkException>(() => cm.IsRemoteOptimizationServiceAvailableAsync());
            await Assert.ThrowsAsync<NoNetworkException>(() => cm.SendRSRAsync(new X.RSRQuestionnaireInfo(), Earside.Left, "title", "message"));
            await Assert.ThrowsAsync<NoNetworkException>(() => cm.GetRSRDetailsAsync("rsr", "hi", "bt"));
            await Assert.ThrowsAsync<NoNetworkException>(() => cm.GetRFUReleaseNotesAsync("1.0", null, null));
            // A firmware-update status is queued: false means not sent yet.
            Assert.False(await cm.UpdateRfuStatusAsync(new X.RemoteFirmwareUpdateDataModel { RFUID = "rfu-1" }));
            Assert.Contains("UpdateRfuStatusAsync", Assert.Single(Saved()).Signature);
            Assert.False(platform.AgentAsked);
        }

        [Fact]
        public async Task AStatusQueuedOfflineSurvivesARestartAndIsRetriedWhenTheNetworkReturns()
        {
            var right = new HearingInstrumentInfo { HIID = new byte[] { 1, 2, 3, 4 }, LastFittedId = 0xF000000000000001, BluetoothAddress = 0xAABBCCDDEEFF, EarSide = Earside.Right, SerialNumber = "sn-r" };
            await (await Start(new Platform())).SetRFTStatusAsync("rft-1", RFTStatus.AcceptedAndAppliedByApp, right, null);
            var queued = Assert.Single(Saved());

            // The saved item replays with each argument in its declared type, the queued run marked as such.
            var replay = new Replay();
            await queued.RunAsync(replay);
            var args = replay.Args;
            Assert.Equal(new object[] { "rft-1", RFTStatus.AcceptedAndAppliedByApp, null, true }, new[] { args[0], args[1], args[3], args[4] });
            Assert.Equal(JsonConvert.SerializeObject(right), JsonConvert.SerializeObject(args[2]));

            // After a restart on the same data, the network's return runs the item: the agent is asked, refuses,
            // and the item stays at the head of the queue.
            TestSetup.InstallManagers(folder);
            var platform = new Platform();
            var cm = await Start(platform);
            Assert.False(platform.AgentAsked);
            platform.Network(true);
            for (int i = 0; i < 100 && !platform.AgentAsked; i++) await Task.Delay(50);
            Assert.True(platform.AgentAsked);
            Assert.Equal((queued.Signature, queued.SerializedParameters), (Saved()[0].Signature, Saved()[0].SerializedParameters));

            // Online, a refused status is queued behind it; the caller sees no error.
            await cm.SetRFTStatusAsync("rft-2", RFTStatus.Failed, right, null);
            Assert.Equal(2, Saved().Length);
            Assert.Contains("rft-2", Saved()[1].SerializedParameters);
        }
    }
}
