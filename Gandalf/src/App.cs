/*
 * Sets up dependency injection for the app at startup. It registers lazily built singletons for
 * managers, caches and services in the MvvmCross container, and installs factories in a second
 * registry, Singleton. It then loads three embedded JSON resources into persistence and static
 * checkers, copies the Singleton entries into Mvx, and forces a few managers to be built early.
 * Order matters: the demo JSON has to be read before HearingModelFactory is created, and the AI
 * assistant check reads brand data that was loaded earlier in the same method.
 */
#region
using ADL.UseCases;
using BLE;
using BLE.GATT;
using BLE.HI;
using Cloud;
using Common;
using Gandalf.Classes;
using Gandalf.Consent;
using Gandalf.Helpers;
using Gandalf.Home.SmartAdjust;
using Gandalf.Location;
using Gandalf.Managers.AIAssistantManager;
using Gandalf.Managers.BondManager;
using Gandalf.Managers.CustomBrandManager;
using Gandalf.Managers.HearingSystemManager;
using Gandalf.Managers.StartupManager;
using Gandalf.Managers.TermsManager;
using Gandalf.Managers.TrackingManager;
using Gandalf.Managers.VolumeManager;
using Gandalf.Migration;
using Gandalf.NavigationFlow;
using Gandalf.Nudging;
using Gandalf.ROS;
using Gandalf.ROS.Common;
using Gandalf.ROS.RFU;
using Gandalf.ROS.RSR;
using Gandalf.Services;
using Gandalf.Utils.MvxJson;
using Gandalf.ViewModels;
using Gandalf.ViewModels.EntryFlow.Elements;
using Gandalf.ViewModels.FittingRating;
using Gandalf.ViewModels.Help;
using Gandalf.ViewModels.Nudging;
using Model;
using Model.Configuration;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.Platform;
using Newtonsoft.Json;
using Persistence;
using Resources;
using System;
using System.IO;
using System.Reflection;

#endregion

namespace Gandalf
{
    public class App : MvxApplication
    {
        /// <summary>
        /// Both flags are set once in the constructor and read only when HearingModelFactory is
        /// created.
        /// </summary>
        private readonly bool runningInDevice;
        private readonly bool runningOnDroid;

        public App(bool runningInDevice, bool runningOnDroid)
            : base()
        {
            this.runningInDevice = runningInDevice;
            this.runningOnDroid = runningOnDroid;
        }

        /// <summary>
        /// The Setup of IoC, this is where classes auto injection happen.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            //Start up related
            Mvx.LazyConstructAndRegisterSingleton<IMvxAppStart>(() => new AppStart());

            //Update start up

            Mvx.LazyConstructAndRegisterSingleton<MigrationManager>(() => Mvx.IocConstruct<MigrationManager>());

            Mvx.LazyConstructAndRegisterSingleton<ProgramManager>(() => Mvx.IocConstruct<ProgramManager>());

            Mvx.LazyConstructAndRegisterSingleton<NudgingManager>(() => Mvx.IocConstruct<NudgingManager>());
            Mvx.LazyConstructAndRegisterSingleton<NudgingCache>(() => Mvx.IocConstruct<NudgingCache>());

            Mvx.LazyConstructAndRegisterSingleton<RftCache>(() => Mvx.IocConstruct<RftCache>());
            Mvx.LazyConstructAndRegisterSingleton<RsrCache>(() => Mvx.IocConstruct<RsrCache>());
            Mvx.LazyConstructAndRegisterSingleton<RsrRequestCache>(() => Mvx.IocConstruct<RsrRequestCache>());

            Mvx.LazyConstructAndRegisterSingleton<RsrFlowManager>(() => Mvx.IocConstruct<RsrFlowManager>());
            Mvx.LazyConstructAndRegisterSingleton<RfxFlowManager>(() => Mvx.IocConstruct<RfxFlowManager>());
            Mvx.LazyConstructAndRegisterSingleton<NudgingStateManager>(() => Mvx.IocConstruct<NudgingStateManager>());
            Mvx.LazyConstructAndRegisterSingleton<BlePairingCache>(() => Mvx.IocConstruct<BlePairingCache>());
            Mvx.LazyConstructAndRegisterSingleton<DialogViewModelStateManager>(() => Mvx.IocConstruct<DialogViewModelStateManager>());
            Mvx.LazyConstructAndRegisterSingleton<NudgingDialogViewModelStateManager>(() => Mvx.IocConstruct<NudgingDialogViewModelStateManager>());
            Mvx.LazyConstructAndRegisterSingleton<HelpViewModelStateManager>(() => Mvx.IocConstruct<HelpViewModelStateManager>());

            Mvx.LazyConstructAndRegisterSingleton<RfuFlowManager>(() => Mvx.IocConstruct<RfuFlowManager>());

            //Consent related
            Mvx.LazyConstructAndRegisterSingleton<ConsentFlowManager>(() => Mvx.IocConstruct<ConsentFlowManager>());

            //Home Screen high level devices, managers, etc
            Mvx.LazyConstructAndRegisterSingleton<FavoriteManager>(() => Mvx.IocConstruct<FavoriteManager>());

            //Accessory / Streamer / EmbeddedAccessory manager
            Mvx.LazyConstructAndRegisterSingleton<ChargingManager>(() => Mvx.IocConstruct<ChargingManager>());

            // GetSingleton is used rather than IocConstruct so that resolving IProgramManager
            // returns the same instance as resolving ProgramManager; the IChargingManager line
            // below follows the same pattern for ChargingManager.
            Mvx.LazyConstructAndRegisterSingleton<IProgramManager>(() => Mvx.GetSingleton<ProgramManager>());
            Mvx.LazyConstructAndRegisterSingleton<Gandalf.Classes.IChargingManager>(() => Mvx.GetSingleton<ChargingManager>());
            Mvx.LazyConstructAndRegisterSingleton<Managers.IStartupManager>(() => Mvx.IocConstruct<StartupManager>());
            Mvx.LazyConstructAndRegisterSingleton<ISmartAdjustmentManager>(() => Mvx.IocConstruct<SmartAdjustmentManager>());

            Mvx.LazyConstructAndRegisterSingleton<IBatteryStatusService>(() => Mvx.IocConstruct<BatteryStatusService>());

            Mvx.LazyConstructAndRegisterSingleton<INavigationFlowManager>(() => Mvx.IocConstruct<AutoNavigationFlowManager>());

            Mvx.LazyConstructAndRegisterSingleton<IFittingRatingNavigationManager>(() => Mvx.IocConstruct<FittingRatingNavigationManager>());
            Mvx.LazyConstructAndRegisterSingleton<IFittingRatingRepository>(() => Mvx.IocConstruct<FittingRatingRepository>());

            Mvx.LazyConstructAndRegisterSingleton<ICustomBrandManager>(() => Mvx.IocConstruct<CustomBrandManager>());

	        Mvx.LazyConstructAndRegisterSingleton<ITermsManager>(() => Mvx.IocConstruct<TermsManager>());

            //ADL Manager 
            Mvx.LazyConstructAndRegisterSingleton<ADLManager>(() => Mvx.IocConstruct<ADLManager>());

            // The tracking flag is a string and only the exact value "1" enables it. With any
            // other value ITrackingManager stays unregistered, so code that resolves it needs the
            // same check, as GeneralCode has.
            if (CommonConfig.IsTrackingEnabled == "1")
                Mvx.LazyConstructAndRegisterSingleton<ITrackingManager>(() => Mvx.IocConstruct<TrackingManager>());

            Mvx.LazyConstructAndRegisterSingleton<IDHRManager>(() => Mvx.IocConstruct<DHRManager>());
            Mvx.LazyConstructAndRegisterSingleton<IDHRRepository>(() => Mvx.IocConstruct<DHRRepository>());

            // The lambda runs on the first request for ICloudManager, so CloudManager only has to
            // be resolvable by then, not at this point.
            Mvx.LazyConstructAndRegisterSingleton<ICloudManager>(() => Mvx.GetSingleton<CloudManager>());
            Mvx.LazyConstructAndRegisterSingleton<IFeatureFilterHelper>(() => Mvx.IocConstruct<FeatureFilterHelper>());

            Mvx.LazyConstructAndRegisterSingleton<IBondManager>(() => Mvx.IocConstruct<BondManager>());
            Mvx.LazyConstructAndRegisterSingleton<IShowBondAlertUseCase>(() => Mvx.IocConstruct<ShowBondAlertUseCase>());

            // HearingSystemFeatureConfig BEGIN
            Mvx.LazyConstructAndRegisterSingleton<IHearingSystemManager>(() => Mvx.IocConstruct<HearingSystemManager>());
            // HearingSystemFeatureConfig END

            Mvx.LazyConstructAndRegisterSingleton<IFirmwareUpdateManager>(() => Mvx.IocConstruct<FirmwareUpdateManager>());

            //WhatsNew
            WhatsNewFeature.Setup();

            // Unlike the singleton registrations above, RegisterType constructs a new instance
            // every time the interface is resolved.
            Mvx.RegisterType<IHearingSystemManager, HearingSystemManager>();
            Mvx.RegisterType<IVolumeManager, VolumeManager>();
            Mvx.RegisterType<IMvxJsonConverter, MvxJsonConverter>();

            // Singleton is a separate registry. Every type installed in it through Set is later
            // copied into Mvx by MoveSingletonsToMvx, so these entries become injectable too.
            Singleton.Set<IConnectionManagerConfiguration>(new LazySingletonFactory(() => Mvx.IocConstruct<Managers.ConnectionConfigurationManager>()));

            Singleton.Set<IGATTDescriptionManager>(new BLENameManagerFactory());
            Singleton.Set<IHIPlatformDeviceManager>(new HIPlatformDeviceManagerFactory());
            Singleton.Set<IFavoritesDataAccess>(new LazySingletonFactory(() => new FavoritesDataAccess()));
            Singleton.Set<IConnectionManager>(new ConnectionManagerFactory());
            Singleton.Set<ParameterCache>(new LazySingletonFactory(() => new ParameterCache()));
            Singleton.Set<FinderLocationManager>(new LazySingletonFactory(() => Mvx.IocConstruct<FinderLocationManager>()));

            //Set common checker and model configuration and models
            IPersistenceManager x = Singleton.Get<IPersistenceManager>().Result;
            // Load Connectivity Data
            string jsonFileConnectivity = "Resources.HearingInstrumentChecker.json";
            // The resource is looked up by its manifest name in the assembly that contains
            // Strings. If the name does not match, no stream is returned, the StreamReader
            // constructor throws, and Initialize stops here.
            string jsonConfigConnectivity = new StreamReader(typeof(Strings).GetTypeInfo().Assembly.GetManifestResourceStream(jsonFileConnectivity)).ReadToEnd();
            // The raw JSON is stored under a setting key equal to the resource name. It is then
            // deserialized and passed to the static checker, which the rest of the app reads from.
            x.SetUserSetting("Resources.HearingInstrumentChecker.json", jsonConfigConnectivity);
            Connectivity jsonConnectivity = JsonConvert.DeserializeObject<Connectivity>(jsonConfigConnectivity);
            HearingInstrumentCheckerJSON.LoadHearingInstrumentCheckerJson(jsonConnectivity);
            // Load Common Brand Data
            string jsonFileBrandConfig = "Resources.common_conf.json";
            // Same pattern as the connectivity file. The CommonBrand data loaded here is what the
            // AI assistant check at the end of Initialize reads.
            string jsonConfigBrandConfig = new StreamReader(typeof(Strings).GetTypeInfo().Assembly.GetManifestResourceStream(jsonFileBrandConfig)).ReadToEnd();
            x.SetUserSetting("Resources.common_conf.json", jsonConfigBrandConfig);
            CommonBrand jsonCommonBrand = JsonConvert.DeserializeObject<CommonBrand>(jsonConfigBrandConfig);
            CommonCheckerJSON.LoadCommonCheckerJson(jsonCommonBrand);

            // Load configuration data for demo mode.
            string jsonFileDeviceConfiguration = "Resources.DemoModeConfiguration.json";
            string jsonConfigDeviceConfiguration = new StreamReader(typeof(Strings).GetTypeInfo().Assembly.GetManifestResourceStream(jsonFileDeviceConfiguration)).ReadToEnd();
            // The demo configuration is stored but not deserialized here. Its raw string goes
            // straight into HearingModelFactory.
            x.SetUserSetting("Resources.DemoModeConfiguration.json", jsonConfigDeviceConfiguration);

            // GetDemoModeProgramName is passed as a delegate, so the hearing model can name its
            // demo programs from localized strings without depending on this class.
            Singleton.Set<IHearingModel>(new HearingModelFactory(this.runningInDevice, this.runningOnDroid, jsonConfigDeviceConfiguration, GetDemoModeProgramName, new HearingInstrumentCheckerFactory()));

            Singleton.Set<IBleScanManager<IBLEDevice, IHIPlatform>>(new BleScanManagerFactory());
            Singleton.Set<IEntryFlowManager>(new EntryFlowManagerFactory());

            try
            {
                // Settings.CloudUrl is read inside the lambda, when the factory first builds the
                // instance. An exception raised while installing the factory is discarded, and
                // startup continues without it.
                Singleton.Set<ConfigurationManager>(new LazySingletonFactory(() => new ConfigurationManager(Settings.CloudUrl)));
            }
            catch (Exception)
            {
            }


            // Move those singletones to Mvx singleton
            MoveSingletonsToMvx();

            // Special behaviors
            ExecuteCodeBeforeAppStart();

            //AIAssitant initialization
            if (CommonCheckerJSON.CommonBrandData.AIAssistantEnabled)
            {
                // ConstructAndRegisterSingleton builds the instance immediately, unlike the lazy
                // registrations above. Its dependencies therefore have to be resolvable at this
                // point.
                Mvx.ConstructAndRegisterSingleton<IAIAssistantCommandManager, AIAssistantCommandManager>();
                Mvx.ConstructAndRegisterSingleton<IAIAssistantController, AIAssistantController>();
            }
        }

        /// <summary>
        /// Gives Mvx a lazy factory for each type in the Singleton registry. Nothing is built here;
        /// a type is only fetched from Singleton the first time Mvx resolves it.
        /// </summary>
        private void MoveSingletonsToMvx()
        {
            foreach (Type t in Singleton.ManagerTypesInstalled)
            {
                // Each loop iteration has its own t, so every lambda fetches its own type rather
                // than the last one in the list.
                Mvx.RegisterSingleton(t, () =>
                {
                    var x = Singleton.Get(t);
                    // Wait blocks the resolving thread until the Singleton task completes. A
                    // failed task surfaces as an AggregateException rather than the original
                    // exception.
                    x.Wait();
                    return x.Result;
                });
            }
        }

        ///
        /// Place here specific code at app startup
        ///
        private void ExecuteCodeBeforeAppStart()
        {
            GeneralCode();
            DebugCode();
        }

        /// <summary>
        /// Resolving these singletons forces them to be constructed now instead of on first use.
        /// </summary>
        private void GeneralCode()
        {
            if (CommonConfig.IsTrackingEnabled == "1")
                Mvx.GetSingleton<ITrackingManager>(); // initializing tracking manager
            // The user tracking entry setting is written as true on every start, overwriting any
            // stored value.
            Mvx.GetSingleton<IPersistenceManager>().SetUserSetting("settings.entry.flow.usertracking", true);
            Mvx.GetSingleton<IDHRManager>();
        }

        private void DebugCode()
        {
        }

        /// <summary>
        /// Maps an environment or accessory ID to a localized program name for the demo hearing
        /// model. For example, EnvironmentMusic gives ProgramNameMusic. AccessoryStreamerTv gives
        /// ProgramNameStreamerDemoTV1 when accessoryType is SASType1 and ProgramNameStreamerDemoTV2
        /// for any other type. Any ID not listed gives null.
        /// </summary>
        private string GetDemoModeProgramName(int unifiedEnvId, ProgramAccessoryType accessoryType)
        {
            switch (unifiedEnvId)
            {
                case (int)UseCaseHandler.DataCaptureEnum.EnvironmentAllAround:
                    return Strings.ProgramNameAllAround;
                case (int)UseCaseHandler.DataCaptureEnum.EnvironmentRestaurant:
                    return Strings.ProgramNameRestaurant;
                case (int)UseCaseHandler.DataCaptureEnum.EnvironmentMusic:
                    return Strings.ProgramNameMusic;
                case (int)UseCaseHandler.DataCaptureEnum.EnvironmentOutdoor:
                    return Strings.ProgramNameOutdoor;
                case (int)UseCaseHandler.DataCaptureEnum.EnvironmentLecture:
                    return Strings.ProgramNameLecture;
                case (int)UseCaseHandler.DataCaptureEnum.EnvironmentTraffic:
                    return Strings.ProgramNameTraffic;
                case (int)UseCaseHandler.DataCaptureEnum.AccessorySpouseMic:
                    return Strings.ProgramNameAccessorySpouseMic;
                case (int)UseCaseHandler.DataCaptureEnum.AccessoryStreamerTv:
                    return accessoryType == ProgramAccessoryType.SASType1 ? Strings.ProgramNameStreamerDemoTV1 : Strings.ProgramNameStreamerDemoTV2;
                default:
                    return null;
            }
        }
    }
}
