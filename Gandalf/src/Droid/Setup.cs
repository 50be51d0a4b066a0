using System.IO;
using System.Resources;
using Analytics;
using Android.Content;
using BLE;
using BLE.Droid;
using Cloud;
using Common;
using Common.ErrorHandling;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.Consent;
using Gandalf.Features.WhatsNew.Data.Implementations;
using Gandalf.Location;
using Gandalf.Managers.AIAssistantManager;
using Gandalf.Managers.CallManager;
using Gandalf.Managers.NotificationPermission;
using Gandalf.NotificationPermission;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.Utils;
using Gandalf.ViewModels.EntryFlow;
using Gandalf.Wearables;
using Geofence.Plugin;
using Model;
using Model.Consent;
using MvvmCross.Platform;
using Persistence;
using Persistence.Droid;

namespace Gandalf.Droid
{
    /// <summary>
    /// The platform's part of the start: registers what the app resolves but does not register
    /// itself (through Singleton where callers use Singleton, else through Mvx), then builds and
    /// initialises the app. The view registers IGNPresenter and the view dispatcher.
    /// </summary>
    public class Setup
    {
        private readonly Context context;

        public Setup(Context context)
        {
            this.context = context;
        }

        public App Initialize()
        {
            Singleton.Set<IPersistenceManager>(new PersistenceDroidManagerFactory(context));
            Singleton.Set<LogManager>(new LazySingletonFactory(() => new LogManager(new DialogMessagePresenter())));
            Singleton.Set<IBLEManager>(new BLEDroidManagerFactory(context));
            Singleton.Set<IConsentManager>(new AsyncManagerCreation(async () => new ConsentManager(await Singleton.Get<IPersistenceManager>(), await Singleton.Get<IHearingModel>())));
            Singleton.Set<ResourceManager>(new LazySingletonFactory(() => new SettingsResourceManager()));
            // Installed, it makes the model use the fast connection manager: the plain one refuses
            // the bond queries that the entry flow makes on Android.
            Singleton.Set<IPairingProvider>(new LazySingletonFactory(() => new PairingProvider()));
            Singleton.Set<IDeviceManager>(new WatchManagerFactory());
            Singleton.Set<IDeviceProtocol>(new LazySingletonFactory(() => new WatchProtocol()));
            Singleton.Set<ITracker>(new LazySingletonFactory(() => new AnalyticsTracker(new AnalyticsClient(Path.Combine(context.FilesDir.AbsolutePath, "analytics.log")))));

            var files = new FileSystemAdapter(context.FilesDir.AbsolutePath);
            var network = new NetworkMonitor();
            Singleton.Set<CloudManager>(new CloudManagerFactory(new CloudManagerSettings(files, Singleton.Get<IPersistenceManager>().Result, network)));
            Mvx.RegisterSingleton<IFileSystemAdapter>(files);
            Mvx.RegisterSingleton<INetworkMonitor>(network);

            Mvx.LazyConstructAndRegisterSingleton<IWhatsNewRepository, DroidWhatsNewRepository>();
            Mvx.LazyConstructAndRegisterSingleton<IAppInfo, AppInfo>();
            Mvx.LazyConstructAndRegisterSingleton<INotificationPermissionManager, NotificationPermissionManager>();
            Mvx.LazyConstructAndRegisterSingleton<IAIAssistantManager, DroidAIAssistantManager>();
            Mvx.LazyConstructAndRegisterSingleton<IPermissionManager, EmptyPermissionManager>();
            Mvx.LazyConstructAndRegisterSingleton<BadgeManager, BadgeManager>();
            Mvx.LazyConstructAndRegisterSingleton<HomeNotificationData, HomeNotificationData>();
            Mvx.LazyConstructAndRegisterSingleton<ILocationManager, LocationManager>();
            Mvx.LazyConstructAndRegisterSingleton<ICallManager, CallManager>();
            Mvx.LazyConstructAndRegisterSingleton<IDeviceBondedHandler>(() => new DeviceBondedHandler(context));
            Mvx.LazyConstructAndRegisterSingleton<IEntryFlowInterface, EntryFlowInterface>();
            Mvx.LazyConstructAndRegisterSingleton<INotificationCreationManager>(() => new NotificationCreationManager(context));

            // Before the app: its favourite manager starts monitoring the favourites' places when built.
            CrossGeofence.Initialize<CrossGeofenceListener>();
            var app = new App(runningInDevice: true, runningOnDroid: true);
            app.Initialize();
            // The watch's session is activated with the app; it starts up once a watch is in reach.
            Singleton.Get<IDeviceManager>().Result.Start();
            // The usage-log upload runs from the start, as on a phone: it checks at once, then
            // keeps its own timer.
            Mvx.GetSingleton<ADLManager>();
            RegisterApp();
            return app;
        }

        /// <summary>
        /// The app registers with the cloud at every start; the cloud's own rules decide what that
        /// does (nothing beyond keeping the registration in demo mode or with the cloud disabled).
        /// </summary>
        private async void RegisterApp()
        {
            var cloud = await Singleton.Get<CloudManager>();
            var info = await AppRegistrationInfo.CreateAsync(new DeviceInfo(context, await Singleton.Get<IPersistenceManager>(), Mvx.GetSingleton<IAppInfo>()));
            try
            {
                await cloud.RegisterAppAsync(info);
            }
            catch (CloudException)
            {
                // Not registered now: the app asks again when it next needs the cloud.
            }
        }
    }
}
