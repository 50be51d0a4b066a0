/*
 * Connects the app to the cloud service through one cloud agent. It registers the mobile device
 * and its hearing instruments, tracks consent and the resulting ROS/RFU availability, sends RSR,
 * ADL, device history and usage data, and reads RFT and RFU data. Registration normally starts
 * when CurrentRegistrationInfo raises HearingInstrumentConnected: the handler waits for a fully
 * connected system and runs RegisterAppAsync, which gets the agent, registers device, instruments,
 * pairing, PNS handle and language under a lock, then refreshes consent; UpdateCloudAvailability
 * turns that into a persisted CloudAvailabilityInfo announced through CloudAvailabilityChanged.
 * Every cloud call passes through the nested CAWrapper, whose HandleCloudCall reacts to SEC_05,
 * SEC_06 and SEC_07 license errors. RFT and RFU status updates that cannot reach the cloud wait in
 * a persisted action queue, which is replayed on network changes or after a registration.
 */
using System;

using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.CloudAgentMobile;
using ReSound.XPlatform.CloudAgentMobile.Models;
using ReSound.XPlatform.Helpers;
using ReSound.XPlatform.CommonDataFormatAPI.Models;

using Common;
using Nito.AsyncEx;

using System.Collections.Generic;
using System.Threading.Tasks;
using Model;
using Resources;
using Newtonsoft.Json;
using Persistence;
using System.Linq;
using System.Linq.Expressions;
using Model.Consent;
using System.Text;
using Common.ErrorHandling;
using System.Diagnostics;
using Model.Configuration;

namespace Cloud
{
    /// <summary>
    /// Most public methods need CurrentRegistrationInfo to be set first, since they read the left
    /// and right instrument models from it; a few return null or nothing when it is missing, others
    /// dereference it directly. Methods that talk to the cloud usually check NetworkMonitor first
    /// and throw NoNetworkException. The RFT and RFU status updates instead queue themselves for a
    /// later retry.
    /// </summary>
    public class CloudManager : DummyManager, ICloudManager
    {
        private const string DebugPrefix = "#### CloudManager: ";
        /// <summary>
        /// Settings key under which the ActionQueue persists pending offline actions; renaming it
        /// leaves previously queued actions unread.
        /// </summary>
        private const string ActionsQueueKey = "Cloud.CloudManager.OfflineActions";
        /// <summary>
        /// File, read and written through the FileSystemAdapter, holding a JSON array of the HIID
        /// strings already registered with the cloud. HandleRegisterHIs skips those unless a reload
        /// or RegisterKnownDevices asks otherwise.
        /// </summary>
        private const string KnownDevicesFileName = "CloudManagerKnownDeviceIds.json";
        /// <summary>
        /// These setting names, like the ROS and RFU ones below, are appended to
        /// Configuration.CloudUrl before use, so a different cloud URL gets its own set of stored
        /// values. For a CloudUrl of U, the registered device id is kept under
        /// UCloudManager.RegisteredDeviceIdSetting.
        /// </summary>
        private const string LastPNSHandleSettingsName = "CloudManager.LastPNSHandleSetting";
        private const string LastUILanguageSettingsName = "CloudManager.LastUILanguageSetting";
        private const string RegisteredDeviceIdSettingsName = "CloudManager.RegisteredDeviceIdSetting";
        private const string LastFittedIdSettingsName = "CloudManager.LastFittedIdSetting";
        private const string DeviceIdSettingsName = "CloudManager.DeviceIdSetting";
        private const string BaseURIProductionMatchingPattern = @"//api.hearing-portal.example";
        /// <summary>
        /// Base of the license setting name. GetLicensKeySettingsName puts the cloud URL in front
        /// and the paired instruments' UUIDs after it, so each combination of backend and paired
        /// instruments keeps its own license.
        /// </summary>
        private const string LicensKeySettingsName = "CloudManager.LicenseKey";
        /// <summary>
        /// ROS and RFU availability flags, persisted by OnCloudAvailabilityChanged and read back by
        /// LoadCloudAvailability, so the last known availability survives a restart.
        /// </summary>
        private const string RosAvailabledSettingsName = "CloudManager.RosAvailabledSetting";
        private const string RfuAvailabledSettingsName = "CloudManager.RfuAvailabledSetting";

        #region Fields '''''''''''''''''''''''''''''''''''''''''''''''''''''''

        /// <summary>
        /// Supplies the file system, settings store, network monitor and the RegisterKnownDevices
        /// switch; the constructor requires the first three to be non-null.
        /// </summary>
        private readonly ICloudManagerSettings settings;
        /// <summary>
        /// Cloud-issued id of this phone. It stays null or empty until RegisterAppAsync reads it
        /// from settings or HandleRegisterMobileDevice obtains it, and several methods skip or
        /// refuse work while it is empty.
        /// </summary>
        private string mobileDeviceId;
        /// <summary>
        /// Created on demand by GetCloudAgent and replaced when a fresh agent is requested; this
        /// manager is subscribed to the license events of the current wrapper only.
        /// </summary>
        private CAWrapper wrapper;
        /// <summary>
        /// Backing field of CurrentRegistrationInfo; assign through the property so the
        /// connect-event subscription moves with the value.
        /// </summary>
        private AppRegistrationInfo currentRegistrationInfo;
        private readonly IHearingModel HearingModel;
        /// <summary>
        /// Retry timer used by HearingInstrumentConnectedHandler. Non-null means a 20 second retry
        /// has been scheduled, and the next run registers without waiting again.
        /// </summary>
        private Common.Timer fullyConnectedTimer;
        /// <summary>
        /// Null until the first ROS check; UpdateCloudAvailability treats null as false.
        /// </summary>
        private bool? isRosEnabled;
        /// <summary>
        /// Result of the last RFU check against the cloud. UpdateCloudAvailability also requires at
        /// least one instrument info that reports IsRFUEnabled.
        /// </summary>
        private bool isRfuEnabledGlobally;
        /// <summary>
        /// Starts as an empty case-insensitive set; LoadKnownDeviceIds replaces it with the set
        /// read from the known-devices file.
        /// </summary>
        private HashSet<string> knownDevicesIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Current availability value. CloudAvailability hides it while no registration info is
        /// set; the unmasked properties return it as is.
        /// </summary>
        private CloudAvailabilityInfo cloudAvailabilityInfo = CloudAvailabilityInfo.Unknown;

        /// <summary>
        /// Serialises creation and initialisation of the agent wrapper in GetCloudAgent.
        /// </summary>
        private readonly AsyncLock cloudAgentLock = new AsyncLock();
        /// <summary>
        /// Guards the second check in HandleRegisterMobileDevice, so two overlapping registrations
        /// cannot both create a device id.
        /// </summary>
        private readonly AsyncLock mobileRegistrationLock = new AsyncLock();
        /// <summary>
        /// Held by RegisterAppAsync for its registration steps and by SubmitConsent, so a consent
        /// submission never runs between those steps. AsyncLock is not reentrant, so code running
        /// while it is held must not take it again.
        /// </summary>
        private readonly AsyncLock registrationAndConsentLock = new AsyncLock();
        /// <summary>
        /// Makes HearingInstrumentConnectedHandler runs, including timer retries, execute one at a
        /// time.
        /// </summary>
        private readonly AsyncLock requestConsentLock = new AsyncLock();

        /// <summary>
        /// Both singletons are resolved on first use, by blocking on their lookup tasks, rather
        /// than in the constructor.
        /// </summary>
        private readonly Lazy<IConsentManager> consentManagerLazy;
        private readonly Lazy<IPersistenceManager> persistenceManagerLazy;
        /// <summary>
        /// Kept both to read the live configuration and to stay subscribed to its changes.
        /// </summary>
        private readonly ConfigurationManager cfgMgr;
        /// <summary>
        /// Cloud URL captured at construction. ConfigurationChangedHandler compares later
        /// configurations against it, and it is not updated afterwards.
        /// </summary>
        private string url;
        /// <summary>
        /// Set while ProcessActionsAsync drains the queue, so a second trigger returns at once
        /// instead of running the same items again.
        /// </summary>
        private volatile bool isProcessingActions;
        /// <summary>
        /// Built on first access to Actions, which reads the persisted queue from settings.
        /// </summary>
        private readonly Lazy<ActionQueue> actionsLazy;

        #endregion ---------------------------------------------------------


        #region Protected Constructor '''''''''''''''''''''''''''''''''''''''

        /// <summary>
        /// Field initialisers still run here, so the locks, the known-id set and the Unknown
        /// availability exist. Settings, the configuration manager, the hearing model and the lazy
        /// dependencies stay null, and any member that uses them fails.
        /// </summary>
        protected CloudManager()
        {
        }

        #endregion ---------------------------------------------------------

        #region Constructor ''''''''''''''''''''''''''''''''''''''''''''''''

        /// <summary>
        /// Validates the settings and blocks until the ConfigurationManager and IHearingModel
        /// singletons are available. It prepares lazy access to consent, persistence and the action
        /// queue, loads known device ids from file, and starts listening to configuration and
        /// network changes. No cloud call happens here; the agent is created by the first operation
        /// that needs it.
        /// </summary>
        public CloudManager(ICloudManagerSettings settings)
        {
            this.settings = settings;

            // Parameters validation

            if (settings == null)
                throw new System.ArgumentNullException(nameof(settings));

            // The three adapters are checked up front because later code dereferences them without
            // further checks.
            if (settings.FileSystemAdapter == null)
                throw new System.ArgumentException("Please provide a FileSystemAdapter", nameof(settings));

            if (settings.SettingsManager == null)
                throw new System.ArgumentException("Please provide a settings manager", nameof(settings));

            if (settings.NetworkMonitor == null)
                throw new System.ArgumentException("Please provide a network monitor", nameof(settings));

            // The constructor cannot await, so it blocks on the singleton lookup and then uses the
            // result directly.
            var cfgMgrTask = Singleton.Get<ConfigurationManager>();
            cfgMgrTask.Wait();
            cfgMgr = cfgMgrTask.Result;
            url = cfgMgr.Configuration.CloudUrl;
            // A later CloudUrl change only raises CloudRestartNeeded; this instance keeps its
            // existing agent.
            cfgMgr.ConfigurationChanged += ConfigurationChangedHandler;

            consentManagerLazy = new Lazy<IConsentManager>(
                () =>
                {
                    var task = Singleton.Get<IConsentManager>();
                    task.Wait();
                    return task.Result;
                });

            persistenceManagerLazy = new Lazy<IPersistenceManager>(
                () =>
                {
                    var task = Singleton.Get<IPersistenceManager>();
                    task.Wait();
                    return task.Result;
                });

            actionsLazy = new Lazy<ActionQueue>(
                () =>
                {
                    try
                    {
                        // Restores queued entries from SettingsManager under ActionsQueueKey. Each
                        // entry holds a delegate to one of this class's status methods plus its
                        // arguments.
                        var actions = new ActionQueue(settings.SettingsManager, ActionsQueueKey);
                        return actions;
                    }
                    catch (Exception)
                    {
                        // Deserialisation of queued actions failed.
                        // Probably because item/method has been removed. Return new queue so app can start up again.
                        return new ActionQueue();
                    }
                });

            // Must run after settings is assigned, since it reads through the FileSystemAdapter.
            LoadKnownDeviceIds();

            // Blocks on the singleton task, like the configuration lookup above.
            HearingModel = Singleton.Get<IHearingModel>().Result;

            // Start listening to network events (so we can enqueue or dequeue cloud actions

            settings.NetworkMonitor.StatusChanged += NetworkMonitor_StatusChanged;
        }


        /// <summary>
        /// Empties the set first, so the manager starts with no known devices when the file is
        /// missing and ReadText gives null. Otherwise the whole set is replaced by the file's
        /// contents.
        /// </summary>
        private void LoadKnownDeviceIds()
        {
            knownDevicesIds.Clear();
            var text = settings.FileSystemAdapter.ReadText(KnownDevicesFileName);
            if (text != null)
            {
                knownDevicesIds = JsonConvert.DeserializeObject<HashSet<string>>(text);
            }
        }

        /// <summary>
        /// Restores the availability persisted for the current cloud URL, but only for a registered
        /// device and only when both flags were stored; if either is missing, the current value
        /// stays. For a CloudUrl of U the flags come from UCloudManager.RosAvailabledSetting and
        /// UCloudManager.RfuAvailabledSetting.
        /// </summary>
        private void LoadCloudAvailability()
        {
            if (String.IsNullOrEmpty(mobileDeviceId))
                return;

            // This local holds a settings key and shadows the url field.
            var url = String.Format("{0}{1}", Configuration.CloudUrl, RosAvailabledSettingsName);
            var isRosAvailabled = settings.SettingsManager.GetUserSettingAsBoolNullable(url);
            url = String.Format("{0}{1}", Configuration.CloudUrl, RfuAvailabledSettingsName);
            var isRfuAvailabled = settings.SettingsManager.GetUserSettingAsBoolNullable(url);

            if (isRosAvailabled != null && isRfuAvailabled != null)
                cloudAvailabilityInfo = CloudAvailabilityInfo.Get(isRfuAvailabled, isRosAvailabled);
        }

        #endregion ---------------------------------------------------------


        #region CurrentRegistrationInfo (public)

        /// <summary>
        /// Setting a new value moves the HearingInstrumentConnected subscription from the old info
        /// to the new one, so only the current info can start registration. Assigning the same
        /// reference returns early. Any other assignment, including null, reloads and persists
        /// availability and raises CloudAvailabilityChanged.
        /// </summary>
        public AppRegistrationInfo CurrentRegistrationInfo
        {
            get
            {
                return currentRegistrationInfo;
            }
            set
            {
                if (value == currentRegistrationInfo)
                    return;

                if (CurrentRegistrationInfo != null)
                {
                    // Stop listening to HI connect events
                    CurrentRegistrationInfo.HearingInstrumentConnected -= HearingInstrumentConnectedHandler;
                }

                currentRegistrationInfo = value;

                if (CurrentRegistrationInfo != null)
                {
                    // Listen to HI connect events
                    CurrentRegistrationInfo.HearingInstrumentConnected += HearingInstrumentConnectedHandler;
                }

                // Loading and then calling OnCloudAvailabilityChanged writes the flags back to
                // settings, storing false for any flag that is still null, and notifies listeners
                // even when nothing changed.
                LoadCloudAvailability();
                OnCloudAvailabilityChanged();
            }
        }

        #endregion ---------------------------------------------------------


        #region KnownDeviceIds (public)

        /// <summary>
        /// Returns a copy, so callers cannot change the set, and later registrations do not alter
        /// an array already handed out.
        /// </summary>
        public string[] KnownDeviceIds
        {
            get
            {
                return knownDevicesIds.ToArray();
            }
        }

        #endregion ---------------------------------------------------------


        #region IsCloudAvailable (public)

        /// <summary>
        /// Reflects only whether the network is up, not whether the cloud answers or any service is
        /// enabled.
        /// </summary>
        public bool IsCloudAvailable
        {
            get
            {
                return settings.NetworkMonitor.IsNetworkAvailable;
            }
        }

        #endregion ---------------------------------------------------------


        #region TestCloudAvailability (public)

        /// <summary>
        /// Returns the raw value, the same as UnmaskedCloudAvailibility; SetTestCloudAvailability
        /// is the matching setter.
        /// </summary>
        public CloudAvailabilityInfo TestCloudAvailability
        {
            get
            {
                return cloudAvailabilityInfo;
            }
        }

        /// <summary>
        /// Masked view used by the data-logging checks: Unknown while no registration info exists,
        /// even if a value was restored or set earlier.
        /// </summary>
        public CloudAvailabilityInfo CloudAvailability
        {
            get
            {
                if (CurrentRegistrationInfo == null)
                    return CloudAvailabilityInfo.Unknown;

                return cloudAvailabilityInfo;
            }
        }

        public CloudAvailabilityInfo UnmaskedCloudAvailibility
        {
            get
            {
                return cloudAvailabilityInfo;
            }
        }

        #endregion ---------------------------------------------------------


        #region Actions (private)

        /// <summary>
        /// First access deserialises the persisted queue; a damaged queue yields an empty one.
        /// </summary>
        private ActionQueue Actions
        {
            get
            {
                return actionsLazy.Value;
            }
        }

        #endregion ---------------------------------------------------------


        #region ConsentManager (private)

        /// <summary>
        /// Resolved lazily and only needed when a ConsentException requires asking the user.
        /// </summary>
        private IConsentManager ConsentManager
        {
            get
            {
                return consentManagerLazy.Value;
            }
        }

        #endregion ---------------------------------------------------------


        #region PersistenceManager (private)

        private IPersistenceManager PersistenceManager
        {
            get
            {
                return persistenceManagerLazy.Value;
            }
        }

        #endregion ---------------------------------------------------------


        #region Configuration (private)

        /// <summary>
        /// Read fresh on every access, so settings keys and agent initialisation follow the current
        /// CloudUrl, unlike the url field.
        /// </summary>
        private ConfigurationData Configuration
        {
            get
            {
                return cfgMgr.Configuration;
            }
        }

        #endregion ---------------------------------------------------------

        #region RemoteFineTuningRatingsModel (public)

        /// <summary>
        /// Refreshed during RegisterAppAsync from GetFittingRatingAsync, which leaves it null when
        /// that call fails.
        /// </summary>
        public RemoteFineTuningRatingsModel RemoteFineTuningRatingsModel { get; set; }

        #endregion ---------------------------------------------------------

        #region Public methods ''''''''''''''''''''''''''''''''''''''''''''''

        /// <summary>
        /// Raised by OnCloudAvailabilityChanged and also directly on every network status change.
        /// </summary>
        public event EventHandler CloudAvailabilityChanged;
        /// <summary>
        /// Raised when the configured cloud URL differs from the one captured at construction.
        /// </summary>
        public event EventHandler CloudRestartNeeded;
        /// <summary>
        /// Raised whenever RegisterAppAsync reaches its registration block with connected
        /// instruments and network, whatever the outcome.
        /// </summary>
        public event EventHandler AppRegisteredInCloud;

        /// <summary>
        /// Raised after an RSR is submitted and the cloud answered with a non-empty auto reply.
        /// </summary>
        public event EventHandler NewRSRSent;

        /// <summary>
        /// Persists the ROS and RFU flags of the current value, storing false for unknown ones,
        /// flushes settings and then raises CloudAvailabilityChanged. Callers run it right after
        /// changing cloudAvailabilityInfo.
        /// </summary>
        private void OnCloudAvailabilityChanged()
        {
            settings.SettingsManager.SetUserSetting(
                $"{Configuration.CloudUrl}{RosAvailabledSettingsName}", cloudAvailabilityInfo.IsRosAvailable ?? false);
            settings.SettingsManager.SetUserSetting(
                $"{Configuration.CloudUrl}{RfuAvailabledSettingsName}", cloudAvailabilityInfo.IsRfuAvailable ?? false);
            settings.SettingsManager.FlushUserSettings();

            CloudAvailabilityChanged.Raise(this, EventArgs.Empty);
        }

        private void OnCloudRestartNeeded()
        {
            CloudRestartNeeded.Raise(this);
        }

        public string MobileDeviceId
        {
            get
            {
                return mobileDeviceId;
            }
        }

        /// <summary>
        /// Replaces the availability directly and persists it; a later UpdateCloudAvailability or
        /// consent refresh overwrites it.
        /// </summary>
        public void SetTestCloudAvailability(CloudAvailabilityInfo value)
        {
            cloudAvailabilityInfo = value;
            OnCloudAvailabilityChanged();
        }

        /// <summary>
        /// Normal registration path; it never forces a fresh agent or a re-registration of known
        /// instruments.
        /// </summary>
        public async Task RegisterAppAsync(AppRegistrationInfo info)
        {
            await RegisterAppAsync(info, false);
        }

        /// <summary>
        /// With the cloud disabled it sets Hidden and returns without storing the info; in demo
        /// mode it stores the info only. Otherwise it gets the agent (a new one when reload is
        /// true) and, when instruments are connected, refreshes RFU and ROS eligibility, the
        /// fitting rating, device, instrument, pairing, PNS and language registrations, and finally
        /// consent. A service error that maps to a consent problem is rethrown as ConsentException;
        /// other failures are logged and swallowed.
        /// </summary>
        private async Task RegisterAppAsync(AppRegistrationInfo info, bool reload)
        {
            // This path changes the availability field without calling OnCloudAvailabilityChanged,
            // so nothing is persisted or announced.
            if (HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.CloudDisabled)
            {
                isRosEnabled = false;
                isRfuEnabledGlobally = false;
                cloudAvailabilityInfo = CloudAvailabilityInfo.Hidden;
                return;
            }

            // Assigning through the property subscribes to connect events and reloads persisted
            // availability before any cloud work.
            CurrentRegistrationInfo = info ?? throw new System.ArgumentNullException(nameof(info));

            // Demo mode keeps the registration info but makes no cloud calls.
            if (HearingModel.DemoMode)
                return;


            // Test for cloud connection
            CAWrapper agent = await GetCloudAgent(createNew: reload);

            // Without connected instruments only the agent is prepared; nothing is registered and
            // AppRegisteredInCloud is not raised.
            if (info.HasConnectedHearingInstruments)
            {

                // Agent creation runs before this check, so an offline start can fail earlier with
                // a CloudException from agent initialisation.
                if (!settings.NetworkMonitor.IsNetworkAvailable)
                {
                    throw new NoNetworkException();
                }

                // Register Mobile device

                try
                {

                    // Check for updated RFU and ROS state
                    var hiRight = HearingInstrumentInfoExtensions.ToHIDataModel(info.HearingInstrumentInfos.First());
                    // Only the first hearing instrument info is checked, whatever its side. The &&
                    // short-circuits, so the per-instrument call is skipped when the service
                    // itself is unavailable.
                    isRfuEnabledGlobally = (await agent.IsRemoteFirmwareUpdateServiceAvailableAsync())
                                        && (await agent.CanPerformRemoteFirmwareUpdateOnGivenHIAsync(hiRight));
                    // Same pattern for ROS. Both results feed UpdateCloudAvailability when consent
                    // is refreshed at the end of this method.
                    isRosEnabled = await agent.IsRemoteOptimizationServiceAvailableAsync()
                                && await agent.CanPerformRemoteOptimizationServiceOnGivenHIAsync(hiRight);

                    // GetFittingRatingAsync logs failures and returns null, so this step never
                    // aborts registration.
                    RemoteFineTuningRatingsModel = await GetFittingRatingAsync();

                    // The mobile device step comes first because the instrument, pairing, PNS and
                    // language steps all send or test mobileDeviceId.
                    using (var l = await registrationAndConsentLock.LockAsync())
                    {
                        // Get stored device id (may be null or empty is not previously stored)
                        mobileDeviceId =  settings.SettingsManager.GetUserSettingAsString(
                            $"{Configuration.CloudUrl}{RegisteredDeviceIdSettingsName}");

                        // For simplicity during QA test - if the app version does not match the one in settings,
                        // consider the App version as new to trigger the update of device and HI connection to cloud.
                        var appVersion = $"{Configuration.CloudUrl}register_app_version";
                        // On a first run the stored version is null, so this is true.
                        // HandleRegisterMobileDevice then stores the current version, making it
                        // false next time.
                        bool isNewAppVersion = settings.SettingsManager.GetUserSettingAsString(appVersion) !=
                                               info.DeviceInfo.AppVersion;

                        // create/Update Mobile Device
                        await HandleRegisterMobileDevice(info, agent, reload || isNewAppVersion);

                        // handle HIS registration
                        await HandleRegisterHIs(info, agent, reload);

                        // handle pairing info
                        await HandleRegisterOtherIdChanged(info, agent);

                        // handle PNS handle
                        await HandlePnsHandle(info, agent);

                        // handle Language code
                        await HandleLanguage(info, agent);
                    }

                    // Always Process Consents

                    try
                    {
                        // Refreshes consent and availability now that the device is registered; a
                        // ConsentException here is handled locally by asking the user.
                        await UpdateConsentStatusAsync();
                    }
                    catch (ConsentException consentEx)
                    {
                        ConsentResult consentResult;
                        try
                        {
                            // Any failure while asking the user counts as Failure.
                            consentResult = await ConsentManager.RequestConsentAsync(consentEx.State);
                        }
                        catch (Exception)
                        {
                            consentResult = ConsentResult.Failure;
                        }

                        // Every listed result turns the cloud services off for now through
                        // UpdateCloudAvailability(false, App). Any other value, for example
                        // ConsentedToPrivacyPolicyNewVersion, throws NotSupportedException, which
                        // the outer catch below logs as a registration error.
                        switch (consentResult)
                        {
                            case ConsentResult.Failure:
                            case ConsentResult.FailureTimeout:
                            case ConsentResult.SuccessUpdate:
                            case ConsentResult.Unknown:

                                UpdateCloudAvailability(false, ConsentOrigin.App);
                                break;

                            case ConsentResult.RestartRegistration:
                            case ConsentResult.RestartRegistrationWithVersionChange:
                            case ConsentResult.SucessNewVersion:

                                UpdateCloudAvailability(false, ConsentOrigin.App);
                                break;

                            default:
                                throw new NotSupportedException($"The consent result '{consentResult}' is not supported");
                        }
                    }
                }
                catch (ServiceException svcEx)
                {
                    // A service error that maps to a consent problem goes to the caller as
                    // ConsentException. Any other service error is logged with its formatted error
                    // list and swallowed.
                    var consentEx = svcEx.ToConsentException();
                    if (consentEx != null) throw consentEx;
                    await LogServiceException(svcEx, Strings.CloudManagerExceptionTitleRegisterDevice);
                }
                catch (Exception ex)
                {
                    // Handles wrapped errors, such as the Exception or CloudException that the
                    // registration steps build around a ServiceException; only one level of
                    // InnerException is inspected.
                    if (ex.InnerException is ServiceException)
                    {
                        var consentEx = ((ServiceException)ex.InnerException).ToConsentException();
                        if (consentEx != null) throw consentEx;
                    }
                    await LogException(ex, Strings.CloudManagerExceptionTitleRegisterDevice);
                }
                finally
                {
                    // Raised in finally, so listeners hear about every attempt, even one that ends
                    // in a ConsentException.
                    AppRegisteredInCloud.Raise(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Re-evaluates RFU, ROS and then consent without touching registration. Unlike
        /// RegisterAppAsync, it does not check the network first. For ROS it only asks whether the
        /// service exists, not whether the instrument can use it.
        /// </summary>
        public async Task UpdateCloudAvailabilityAsync()
        {
            if (HearingModel.DemoMode)
                return;

            // Test for cloud connection
            var agent = await GetCloudAgent(createNew: false);

            // Determine RFU state
            var hiRight = currentRegistrationInfo?.HILeftModel ?? currentRegistrationInfo?.HIRightModel;
            // The model checked prefers the left instrument, despite the variable name.
            var isRfuAvailable = await agent.IsRemoteFirmwareUpdateServiceAvailableAsync();
            if (isRfuAvailable)
            {
                // With no instrument model known, an available service alone counts as RFU
                // available.
                isRfuAvailable = hiRight == null || await agent.CanPerformRemoteFirmwareUpdateOnGivenHIAsync(hiRight);
            }
            isRfuEnabledGlobally = isRfuAvailable;

            // Determine ROS state
            isRosEnabled = await agent.IsRemoteOptimizationServiceAvailableAsync();

            // UpdateConsentStatusAsync recomputes cloudAvailabilityInfo from the flags set above.
            await UpdateConsentStatusAsync();
        }

        /// <summary>
        /// Asks the cloud directly each time; no cached flag is used.
        /// </summary>
        public async Task<bool> IsRemoteOptimizationServiceAvailableAsync()
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
            {
                throw new NoNetworkException();
            }

            CAWrapper agent = await GetCloudAgent(createNew: false);
            return await agent.IsRemoteOptimizationServiceAvailableAsync();
        }

        /// <summary>
        /// Reads the ratings for the current left and right instrument models under the wrapper's
        /// shared RFT lock. Every failure, including missing registration info, is logged and
        /// turned into a null result.
        /// </summary>
        public async Task<RemoteFineTuningRatingsModel> GetFittingRatingAsync()
        {
            try
            {
                var agent = await GetCloudAgent(createNew: false);

                var leftModel = CurrentRegistrationInfo.HILeftModel;
                var rightModel = CurrentRegistrationInfo.HIRightModel;

                return await agent.GetFittingRatingAsync(leftModel, rightModel);
            }
            catch(Exception e)
            {
                await LogException(e, "Exception thrown in GetFittingRatingAsync.");
                return null;
            }
        }

        /// <summary>
        /// Returns false instead of throwing; service errors are logged together with their status
        /// code.
        /// </summary>
        public async Task<bool> UpdateFittingRatingAsync(RemoteFineTuningRatingsModel remoteFineTuningRatingsModel)
        {
            try
            {
                var agent = await GetCloudAgent(createNew: false);

                var leftModel = CurrentRegistrationInfo.HILeftModel;
                var rightModel = CurrentRegistrationInfo.HIRightModel;

                return await agent.UpdateFittingRatingAsync(leftModel, rightModel, remoteFineTuningRatingsModel);
            }
            catch (ServiceException ex)
            {
                await LogException(ex, $"Exception thrown in UpdateFittingRatingAsync. StatusCode: {ex.StatusCode}.");
                return false;
            }
            catch (Exception e)
            {
                await LogException(e, "Exception thrown in UpdateFittingRatingAsync.");
                return false;
            }
        }

        /// <summary>
        /// Checks network, argument and a fully connected hearing system, then requires ROS before
        /// building a RemoteServicePackage. Each registered instrument adds its AppHISettings; the
        /// questionnaire and the optional message are attached once, to the first instrument. With
        /// two instruments and a non-blank message the package holds four entries: two settings,
        /// one questionnaire and one message.
        /// </summary>
        public async Task<RSRResponseInfo> SendRSRAsync(RSRQuestionnaireInfo questionnaire, Earside side, string title, string message)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            if (questionnaire == null)
                throw new System.ArgumentNullException(nameof(questionnaire));

            var hm = await Singleton.Get<IHearingModel>();
            if (!hm.CurrentHearingSystem.HearingSystemFullyConnected())
            {
                throw new NoDevicesConnectedException();
            }

            try
            {
                // This call repeats the network check and can throw NoNetworkException, which,
                // like ROSUnavailableException, passes through the final catch unchanged.
                var isAvailable = await IsRemoteOptimizationServiceAvailableAsync();
                if (!isAvailable)
                {
                    throw new ROSUnavailableException();
                }

                // Determine RSR settings for each HI in the registration progress
                var pkg = new RemoteServicePackage();
                var isQuestionnaireAdded = false;
                foreach (var hiInfo in CurrentRegistrationInfo.HearingInstrumentInfos)
                {
                    var hi = hiInfo.ToHIDataModel();
                    // Instruments flagged IsP6 are sent with the P3 algorithm package, all others
                    // with Standard.
                    var hiSettings = new AppHISettingModel(
                        hi.EarSide,
                        hiInfo.Instrument.Info.IsP6 ? AlgoPackage.P3 : AlgoPackage.Standard
                    );
                    // Gain data is read from the instrument asynchronously and feature data
                    // synchronously; both go into the settings model before it is serialised.
                    var gainData = await hiInfo.Instrument.GetAllGainDataArrayAsync();
                    var stdFeatures = hiInfo.Instrument.GetAllStdFeaturesArray();
                    hiSettings.AddData(gainData, stdFeatures);

                    // Attach the PPSData, HI model data, AppHISettings data and FineTunePointsLog data

                    pkg.AddRemoteServiceRequest(
                        CloudHelper.CreateRemoteServiceRequestPackageData(
                            hi, mobileDeviceId,
                            RemotePackageDataTypeRSR.AppHISettings, hiSettings.Serialize()));

                    // The flag keeps the questionnaire and message from being repeated for each
                    // instrument.
                    if (!isQuestionnaireAdded)
                    {
                        pkg.AddRemoteServiceRequest(CloudHelper.CreateRemoteServiceRequestPackageData(
                            hi, mobileDeviceId, RemotePackageDataTypeRSR.Questionnaire, JsonConvert.SerializeObject(questionnaire)));

                        if (!string.IsNullOrWhiteSpace(message))
                        {
                            pkg.AddRemoteServiceRequest(CloudHelper.CreateRemoteServiceRequestPackageData(
                                hi, mobileDeviceId, RemotePackageDataTypeRSR.FeedbackMessage, message));
                        }

                        isQuestionnaireAdded = true;
                    }
                }

                CAWrapper agent = await GetCloudAgent(createNew: false);

                // Update package description (title does not have a logical place in the DataModel)
                pkg.PackageDescription = title;

                var pkgString = pkg.SerializeData();
                // A blank auto reply is reported as a Failed result rather than an exception.
                var autoReply = await agent.SubmitRemoteServiceRequestAsync(pkgString);

                // Response object is written to validate that valid time stamps is returned from service.
                var result = String.IsNullOrWhiteSpace(autoReply) ? 
                    new RSRResponseInfo{ Status = RSRStatus.Failed, AutoReplyMessage = "No valid response received from cloud" } :
                    new RSRResponseInfo { Status = RSRStatus.Sent, AutoReplyMessage = autoReply };

                if (result.Status == RSRStatus.Sent)
                {
                    NewRSRSent.Raise(this, EventArgs.Empty);
                }

                return result;
            }
            catch (ServiceException svcEx)
            {
                // Consent-related service errors surface as ConsentException. Others become a
                // plain Exception whose message lists the service's error entries, with the
                // original as inner exception.
                var consentEx = svcEx.ToConsentException();
                if (consentEx != null) throw consentEx;

                throw new Exception(GetFormattedMessage(svcEx), svcEx);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads one RSR's current status, with its package when includeRsrPackage is true, and
        /// maps it to RSRDetailsInfo. Service errors are converted without logging; any other error
        /// is logged and rethrown.
        /// </summary>
        public async Task<RSRDetailsInfo> GetRSRDetailsAsync(string rsrId, string hiid, string btAddress, bool includeRsrPackage = false)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            try
            {
                CAWrapper agent = await GetCloudAgent(createNew: false);
                var statusModel = await agent.GetRemoteServiceRequestCurrentStatusAsync(
                    rsrId, hiid, btAddress, includeRsrPackage);

                var result = new RSRDetailsInfo()
                {
                    DispenserMsg = statusModel.DispenserMsg,
                    ID = statusModel.RSRID,
                    PackageData = statusModel.RSRPackage,
                    Status = statusModel.RSRStatus.ToRSRStatus(),
                    Date = statusModel.GetCreationTime()
                };

                // Questionnaire is only assigned when the status model carries one; otherwise
                // RSRDetailsInfo keeps its default.
                var questionnaire = statusModel.GetQuestionnaire();
                if (questionnaire != null)
                {
                    result.Questionnaire = questionnaire;
                }

                return result;
            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, Strings.CloudManagerExceptionTitleGetRSRDetails);
                throw;
            }
        }

        /// <summary>
        /// Lists RSRs for the current instruments and lets only consent errors escape. The agent
        /// and the network check sit inside the try, so an agent failure or NoNetworkException is
        /// logged and yields an empty list. Other service errors give an empty list without
        /// logging.
        /// </summary>
        public async Task<List<RSRResponseInfo>> GetRSRStatusListAsync()
        {
            var result = new List<RSRResponseInfo>();
            try
            {
                CAWrapper agent = await GetCloudAgent(createNew: false);

                if (!settings.NetworkMonitor.IsNetworkAvailable)
                    throw new NoNetworkException();

                var right = CurrentRegistrationInfo?.HIRightInfo?.ToHIDataModel();
                var left = CurrentRegistrationInfo?.HILeftInfo?.ToHIDataModel();
                var cloudResult = await agent.GetRemoteServiceRequestsAsync(right, left);
                // A null answer from the cloud becomes an empty list.
                return cloudResult != null ? cloudResult.Select(x => x.ToRSRResponseInfo()).ToList() : new List<RSRResponseInfo>();
            }
            catch (ServiceException svcEx)
            {
                var consentEx = svcEx.ToConsentException();
                if (consentEx != null) throw consentEx;
            }
            catch (Exception ex)
            {
                await LogException(ex, Strings.CloudManagerExceptionTitleGetListItems);
            }

            return result;
        }

        /// <summary>
        /// Requires CurrentRegistrationInfo to be set and uses its right and left infos.
        /// </summary>
        public async Task<List<RFXInfo>> GetRFTDataItemsAsync()
        {
            return await GetRFTDataItemsAsync(currentRegistrationInfo.HIRightInfo, CurrentRegistrationInfo.HILeftInfo);
        }

        /// <summary>
        /// Agent creation and the network check happen outside the try, so their exceptions reach
        /// the caller unchanged; only service errors from the fetch are converted. Either side may
        /// be null.
        /// </summary>
        public async Task<List<RFXInfo>> GetRFTDataItemsAsync(HearingInstrumentInfo hiRight, HearingInstrumentInfo hiLeft)
        {
            CAWrapper agent = await GetCloudAgent(createNew: false);

            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            var right = hiRight?.ToHIDataModel();
            var left = hiLeft?.ToHIDataModel();
            try
            {
                var cloudResult = await agent.GetLatestRemoteFineTuningDataAsync(right, left);
                var result = new List<RFXInfo>();
                if (cloudResult != null)
                {
                    // ToRFTInfo receives the original infos, so each item can refer back to them.
                    result.AddRange(cloudResult.Select(x => x.ToRFTInfo(hiRight, hiLeft)));
                }
                return result;
            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
        }

        /// <summary>
        /// Downloads an RFT package, parses it and returns both the raw string and its contents,
        /// with the newest content entry first.
        /// </summary>
        public async Task<RFXDataInfo> GetRFTDataAsync(string rftId, HearingInstrumentInfo hiRight, HearingInstrumentInfo hiLeft)
        {
            try
            {
                var right = hiRight.ToHIDataModel();
                var left = hiLeft.ToHIDataModel();
                CAWrapper agent = await GetCloudAgent(createNew: false);
                var packageData = await agent.GetRemoteFineTuningPackageAsync(rftId, right, left);

                var rftPackage = new RemoteFineTuningPackage();
                // The parsed package supplies the dispenser message and the contents; PackageData
                // keeps the unparsed string.
                rftPackage.DeSerializeData(packageData);

                var result = new RFXDataInfo()
                {
                    DispenserMsg = rftPackage.PackageDescription,
                    ID = rftId,
                    PackageData = packageData,
                };
                result.Packages.AddRange(rftPackage.PackageContents.Select(x => x.ToRFTPackageInfo()).OrderByDescending(x => x.CreationTime));

                return result;

            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Public entry point. Replays from the queue use the overload with fromQueue set to true.
        /// </summary>
        public async Task SetRFTStatusAsync(string rftId, RFTStatus status, HearingInstrumentInfo infoR, HearingInstrumentInfo infoL)
        {
            await SetRFTStatusAsync(rftId, status, infoR, infoL, false);  
        }

        /// <summary>
        /// Offline, or on any failure, a direct call queues itself and returns normally, so the
        /// caller sees no error. When the queue replays it with fromQueue true, the same conditions
        /// throw instead, which stops ProcessActionsAsync and keeps the entry at the head. Example:
        /// an offline call is queued; later the replay fails in the cloud, the exception is logged
        /// and rethrown, and the entry waits for the next trigger.
        /// </summary>
        public async Task SetRFTStatusAsync(string rftId, RFTStatus status, HearingInstrumentInfo infoR, HearingInstrumentInfo infoL, bool fromQueue)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
            {
                if (fromQueue)
                    throw new NoNetworkException();

                // Queued with fromQueue true, so the replayed call throws on failure instead of
                // queuing itself again.
                EnqueueSetRFTStatusAsync(rftId, status, infoR, infoL);
                return;
            }

            try
            {
                CAWrapper agent = await GetCloudAgent(createNew: false);
                var cloudStatus = status.ToCloudStatus();
                var hiR = infoR.ToHIDataModel();
                var hiL = infoL.ToHIDataModel();

                await agent.UpdateRemoteFineTuningStatusAsync(rftId, cloudStatus, hiR, hiL);
            }
            catch (Exception ex)
            {
                await LogException(ex, Strings.CloudManagerExceptionTitleSetCloudStatus);
                if (fromQueue)
                {
                    throw;
                }

                EnqueueSetRFTStatusAsync(rftId, status, infoR, infoL);
            }
        }

        /// <summary>
        /// Fetches the latest consent document in the app's UI language for the current instruments
        /// and device. The agent is obtained before the null check, so agent initialisation runs
        /// even without registration info, in which case null is returned.
        /// </summary>
        public async Task<ConsentInfo> GetLatestConsentAsync()
        {
            var agent = await GetCloudAgent(createNew: false);

            var info = CurrentRegistrationInfo;
            if (info == null)
                return null;

            try
            {
                var content = await agent.GetLatestConsentAsync(
                    info.DeviceInfo.UILanguage,
                    info.HIRightModel,
                    info.HILeftModel,
                    mobileDeviceId);

                return content.ToConsentInfo();
            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks what the patient has consented to, for the right instrument model if present,
        /// otherwise the left. Returns null without registration info.
        /// </summary>
        public async Task<ConsentInfo> GetPatientConsentedInfoAsync()
        {
            var agent = await GetCloudAgent(createNew: false);

            var info = CurrentRegistrationInfo;
            if (info == null)
                return null;

            try
            {
                var hi = info.HIRightModel ?? info.HILeftModel;
                var cm = await agent.GetPatientConsentedInfoAsync(mobileDeviceId, hi);
                return cm.ToConsentInfo();
            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same lookup shape as GetPatientConsentedInfoAsync, but against the consent status call.
        /// </summary>
        public async Task<ConsentInfo> GetPatientConsentStatusAsync()
        {
            var agent = await GetCloudAgent(createNew: false);

            var info = CurrentRegistrationInfo;
            if (info == null)
                return null;

            try
            {
                var hi = info.HIRightModel ?? info.HILeftModel;
                var cm = await agent.GetPatientConsentStatusAsync(mobileDeviceId, hi);
                return cm.ToConsentInfo();
            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The main consent is updated only when ShouldExecuteUpdateConsent says so; optional
        /// consents are sent whenever the user gave the services. When both run, the
        /// optional-consent result decides success, and availability is recomputed only on success.
        /// Example: the status is unchanged and services were not given, so neither call runs,
        /// success stays false and availability is untouched.
        /// </summary>
        public async Task UpdateConsent(ConsentResponse consentResponse)
        {
            var agent = await GetCloudAgent(createNew: false);

            var info = CurrentRegistrationInfo;
            if (info == null)
                return;

            ConsentStatus status = consentResponse.ConsentResult.ToConsentStatus();

            bool success = false;
            if (await ShouldExecuteUpdateConsent(status))
            {
                success = await agent.UpdatePatientConsentAsync(consentResponse.ConsentId, status, mobileDeviceId, info.HIRightModel, info.HILeftModel);
            }

            if (consentResponse.IsServicesGivenByUser)
            {
                success = await agent.UpdateOptionalConsentAsync(consentResponse.ConsentId,
                consentResponse.OptionalConsent,
                mobileDeviceId, info.HIRightModel, info.HILeftModel);
            }

            if (success)
            {
                UpdateCloudAvailability(consentResponse.IsServicesGivenByUser, ConsentOrigin.App, consentResponse);
            }
        }

        /// <summary>
        /// Always fetches the consented info first. A withdrawal is always sent; any other answer
        /// only when it differs from the stored status, so repeating the same answer makes no
        /// update call.
        /// </summary>
        private async Task<bool> ShouldExecuteUpdateConsent(ConsentStatus userResponseStatus)
        {
            ConsentInfo userConsent = await GetPatientConsentedInfoAsync();
            if (userResponseStatus == ConsentStatus.eConsentStatusWithdrawn)
                return true;

            if (userResponseStatus != userConsent.Status)
                return true;

            return false;
        }

        /// <summary>
        /// Compares the new CloudUrl with the URL captured at construction, ignoring case under the
        /// current culture. That field is not updated, so every later configuration change raises
        /// CloudRestartNeeded again while the URL still differs. Exceptions from subscribers are
        /// swallowed, so a failing handler cannot break the configuration change.
        /// </summary>
        private void ConfigurationChangedHandler(object sender, EventArgs e)
        {
            var newUrl = Configuration.CloudUrl;
            if (StringComparer.CurrentCultureIgnoreCase.Compare(this.url, newUrl) != 0)
            {
                try
                {
                    OnCloudRestartNeeded();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Submits a first consent answer. Services given means Granted with the optional consents;
        /// otherwise it is Denied with an empty optional string, and no patient name is sent. It
        /// holds registrationAndConsentLock so it cannot interleave with RegisterAppAsync's
        /// registration steps. Availability is recomputed only when the cloud reports success.
        /// </summary>
        public async Task SubmitConsent(ConsentResponse consentResponse)
        {
            var agent = await GetCloudAgent(createNew: false);

            var info = CurrentRegistrationInfo;
            if (info == null)
                return;

            // Get values from response
            var status = consentResponse.IsServicesGivenByUser ? ConsentStatus.eConsentStatusGranted : ConsentStatus.eConsentStatusDenied;

            using (var l = await registrationAndConsentLock.LockAsync())
            {
                string optionalConsent = String.Empty;

                if (status == ConsentStatus.eConsentStatusGranted)
                {
                    optionalConsent = consentResponse.OptionalConsent;
                }

                bool success = await agent.SubmitPatientConsent(null, consentResponse.ConsentId, status,
                    info.HIRightModel, info.HILeftModel, mobileDeviceId, info.DeviceInfo.UILanguage, optionalConsent);
                if (success)
                {
                    UpdateCloudAvailability(consentResponse.IsServicesGivenByUser, ConsentOrigin.App, consentResponse);
                }
            }
        }

        /// <summary>
        /// Refreshes consent from the cloud and recomputes availability; an unregistered device is
        /// registered first. A new consent version counts as not given, so services stay off until
        /// the user accepts it. With no consent info at all, they are cleared as well.
        /// </summary>
        public async Task<ConsentInfo> UpdateConsentStatusAsync()
        {
            //
            // Check with cloud for consent status
            //
            ConsentInfo result = null;
            try
            {

                if (mobileDeviceId == null)
                    await RegisterAppAsync(CurrentRegistrationInfo);

                var clConsent = result = await GetPatientConsentedInfoAsync();
                // When the consented info has status Unknown, the latest consent document replaces
                // it, both as the working value and as the returned result.
                if (clConsent != null && clConsent.Status == ConsentStatus.eConsentStatusUnknown)
                {
                    clConsent = result = await GetLatestConsentAsync();
                }
                // After recomputing, the analytics flag is set directly on the resulting value
                // without raising CloudAvailabilityChanged. It is true only when both analytics
                // and the main consent were given.
                if (clConsent != null)
                {
                    // Update cloud state (some HICs may proactively inform app that something happened inbetween)

                    if (clConsent.IsNewVersionAvailable)
                    {
                        UpdateCloudAvailability(false, clConsent.Origin);
                    }
                    else
                    {
                        UpdateCloudAvailability(clConsent.IsConsentGiven, clConsent.Origin);
                    }

                    // Remove analytics when consent has not been given
                    cloudAvailabilityInfo.SetAnalyticsAvailability(clConsent.IsAnalyticsGiven && clConsent.IsConsentGiven);
                }
                else
                {
                    // We did not get any consent info from cloud. Clear ROS/RFU/Analytics
                    UpdateCloudAvailability(false, ConsentOrigin.App);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Requests usage data for one instrument between fromTime and toTime, defaulting to the
        /// last seven days up to now in local time. The model goes into the slot matching the
        /// instrument's side and the other slot is null; the returned collection is not used here.
        /// Requires network and permission to log data.
        /// </summary>
        public async Task GetMyUsageAsync(IHearingInstrument hi, DateTime? fromTime = null, DateTime? toTime = null)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            VerifyCanLogData();

            var model = hi.ToHIDataModel();
            try
            {
                var agent = await GetCloudAgent(createNew: false);

                await agent.GetMyUsageAsync(hi.Side == HearingInstrumentSide.Right ? model : null, hi.Side == HearingInstrumentSide.Left ? model : null,
                    fromTime ?? DateTime.Now.AddDays(-7), toTime ?? DateTime.Now, mobileDeviceId);
            }
            catch (ServiceException svcEx)
            {
                // Service errors are logged before conversion, so consent errors appear in the log
                // too.
                await LogServiceException(svcEx, Strings.CloudManagerExceptionTitleGetMyUsage);
                var consentEx = svcEx.ToConsentException();
                if (consentEx != null) throw consentEx;

                throw new Exception(GetFormattedMessage(svcEx), svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, Strings.CloudManagerExceptionTitleGetMyUsage);
                throw;
            }
        }

        /// <summary>
        /// Sends a usage package with a single entry for the given instrument. It needs network,
        /// logging permission and a registered device id, checked in that order.
        /// </summary>
        public async Task SendMyUsageAsync(IHearingInstrument hi)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            VerifyCanLogData();

            if (mobileDeviceId == null)
                throw new InvalidOperationException("It is not possible to send My Usage Data when device is not registered");

            var pkg = new RemoteContentPackage();

            var hiModel = hi.ToHIDataModel();
            var myUsageData = "Hello World My Usage";
            var data = new RemoteContentPackageData
            {
                Description = "",
                PayLoadContent = myUsageData,
                HearingInstrumentID = hiModel.HIID,
                BleAddress = hiModel.BTAddress,
                Side = hiModel.EarSide,
                RemoteContentType = RemotePackageDataTypeContent.MyUsageInfo,
                MobileDeviceID = mobileDeviceId
            };
            pkg.AddRemoteContentData(data);

            var serializedContent = pkg.SerializeData();

            try
            {
                var agent = await GetCloudAgent(createNew: false);
                await agent.SubmitMyUsageAsync(serializedContent);
            }
            catch (ServiceException svcEx)
            {
                await LogServiceException(svcEx, Strings.CloudManagerExceptionTitleGetMyUsage);
                var consentEx = svcEx.ToConsentException();
                if (consentEx != null) throw consentEx;

                throw new Exception(GetFormattedMessage(svcEx), svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, Strings.CloudManagerExceptionTitleGetMyUsage);
                throw;
            }
        }

        /// <summary>
        /// Re-runs registration by passing the currently connected instrument to
        /// CurrentRegistrationInfo.OnHearingInstrumentConnected; nothing happens when no instrument
        /// is connected. Registration info must be set whenever an instrument is connected.
        /// </summary>
        public void RetryRegistration()
        {
            var hi = HearingModel.CurrentHearingSystem.GetConnectedHearingInstrument();
            if (hi != null)
            {
                CurrentRegistrationInfo.OnHearingInstrumentConnected(hi);
            }
        }

        /// <summary>
        /// Submits ADL data for instruments paired by index with adlInfoArray. Entries with empty
        /// ADL data are skipped, and nothing is sent when all are empty. Example: with two
        /// instruments, the first with no data and the second with 10 bytes, the package gets one
        /// entry, for the second instrument.
        /// </summary>
        public async Task SendADLInfoAsync(IHearingInstrument[] hiArray, ADLInfo[] adlInfoArray)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            // The permission check runs before the argument checks, so a null array can surface as
            // InvalidOperationException when logging is not allowed.
            VerifyCanLogData();

            // This is the main method which will submit ADL data to Cloud services
            if (adlInfoArray == null)
                throw new System.ArgumentNullException(nameof(adlInfoArray));

            if (hiArray == null)
                throw new System.ArgumentNullException(nameof(hiArray));

            CAWrapper agent = await GetCloudAgent(createNew: false);

            // The loop runs over hiArray, so a shorter adlInfoArray throws
            // IndexOutOfRangeException inside the try, which is logged and rethrown.
            int cnt = hiArray.Length;
            try
            {
                var pkg = new RemoteContentPackage();

                // Add ADL info
                for (int i = 0; i < cnt; ++i)
                {
                    var data1 = adlInfoArray[i].ADLData;
                    if (data1 == null || data1.Length < 1)
                        continue;

                    var hi = hiArray[i];
                    var hiDataModel = hi.ToHIDataModel();

                    var side = hi.Side;
                    // The instrument side is converted to the cloud ear side and then to the side
                    // type the ADL model expects.
                    var cDataModel = side.ToCloudEarSide();

                    // ADL packageData containes info about several ADL classes which are detected by Hearing Instrument.
                    var adlPackageData = new ADLPackageDataModel
                    {
                        // Hearing instrument
                        Side = cDataModel.ToXEarSide(),

                        // Fitting state
                        FittedPrograms = (uint)hi.NbOfFittedManualPrograms,

                        // Program environments
                        ProgramEnvironmentIds = hi.GetNativeEnvironmentIdsArray(),

                        // Base64 encoded data block
                        ADLRawData = Convert.ToBase64String(data1)
                    };

                    var dataPkg = CloudHelper.CreateRemoteContentPackageData(
                        hiDataModel,
                        mobileDeviceId,
                        RemotePackageDataTypeContent.ADLRawDoc,
                        adlPackageData.Serialize()
                    );

                    pkg.AddRemoteContentData(dataPkg);
                }

                // An empty package is not sent at all.
                if (pkg.PackageContents != null && pkg.PackageContents.Count > 0)
                {
                    var dataString = pkg.SerializeData();
                    await agent.SubmitAdlDataAsync(dataString);
                }
            }
            catch (ServiceException svcEx)
            {
                var consentEx = svcEx.ToConsentException();
                if (consentEx != null) throw consentEx;

                throw new Exception(GetFormattedMessage(svcEx), svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, Strings.CloudManagerExceptionTitleSendAdlData);
                throw;
            }
        }

        /// <summary>
        /// Sends one device history record for the given instrument in answer to a fresh cloud
        /// challenge. It returns quietly without sending when no device id exists, the challenge is
        /// empty or the instrument gives no record.
        /// </summary>
        public async Task SendDeviceHistoryRecordsAsync(IHearingInstrument hi)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            // Uses the masked CloudAvailability, so without registration info the check sees
            // Unknown.
            if (!CloudAvailability.CanLogData)
                throw new System.InvalidOperationException("Sending DHR data is not allowed");

            // Submit DHR data to the cloud service
            try
            {
                // Prepare package for the current device only (I am not sure that validity of DHR data can be verified)
                if (!string.IsNullOrEmpty(mobileDeviceId))
                {
                    CAWrapper agent = await GetCloudAgent(createNew: false);

                    string challenge = await agent.GetHearingInstrumentsChallengeAsync();

                    if (!string.IsNullOrEmpty(challenge))
                    {
                        // The challenge arrives Base64-encoded. The decoded bytes go to the
                        // instrument, and its reply is Base64-encoded again into the package.
                        var challengeToSend = ConversionHelpers.GetBytesFromBase64EncodedString(challenge);
                        var pkg = new RemoteContentPackage();

                        byte[] dhrFromInstrument =
                            await hi.GetDeviceHistoryRecordAsync(challengeToSend);
                        if (dhrFromInstrument != null && dhrFromInstrument.Length >= 1)
                        {
                            var info = hi.ToHIDataModel();
                            pkg.AddRemoteContentData(CloudHelper.CreateRemoteContentPackageData(
                                info, mobileDeviceId, RemotePackageDataTypeContent.DeviceHistoryRecord,
                                Convert.ToBase64String(dhrFromInstrument)));
                            var serializedContent = pkg.SerializeData();
                            await agent.SubmitDhrDataAsync(serializedContent);
                        }
                    }
                }
            }
            catch (ServiceException svcEx)
            {
                await LogServiceException(svcEx, Strings.CloudManagerExceptionTitleSendDeviceHistory);
                var consentEx = svcEx.ToConsentException();
                if (consentEx != null) throw consentEx;

                throw new Exception(GetFormattedMessage(svcEx), svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, Strings.CloudManagerExceptionTitleSendDeviceHistory);
                throw;
            }
        }

        /// <summary>
        /// Lists RFU states for the given instruments and device; either instrument may be null.
        /// </summary>
        public async Task<List<RemoteFirmwareUpdateDataModel>> GetRfuStatusAsync(
            HearingInstrumentInfo hiRight, HearingInstrumentInfo hiLeft, string deviceId)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            CAWrapper agent = await GetCloudAgent(createNew: false);
            try
            {
                return await agent.GetRfuStatusAsync(hiRight?.ToHIDataModel(), hiLeft?.ToHIDataModel(), deviceId);
            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, "Failed to get RFU status items");
                throw;
            }
        }

        /// <summary>
        /// Downloads RFU data and fills in a missing firmware version or instrument from the
        /// arguments, preferring the right side. Example: the cloud omits FirmwareVersion and
        /// hiRight is null, so hiLeft's version is used.
        /// </summary>
        public async Task<RemoteFirmwareUpdateInfo> GetRfuDataAsync(
            string rfuId, HearingInstrumentInfo hiRight, HearingInstrumentInfo hiLeft)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            CAWrapper agent = await GetCloudAgent(createNew: false);
            try
            {
                var result = (await agent.GetRfuDataAsync(rfuId, hiRight?.ToHIDataModel(), hiLeft?.ToHIDataModel())).ToInfo();
                if (result.FirmwareVersion == null)
                {
                    // Unexpected result, patch with available data
                    result.FirmwareVersion = hiRight?.FirmwareVersion ?? hiLeft?.FirmwareVersion;
                }
                if (result.HearingInstrument == null)
                {
                    // Unexpected result, patch with available data
                    result.HearingInstrument = hiRight ?? hiLeft;
                }
                return result;
            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, $"Failed to get RFU data for id {rfuId ?? "<null>"}");
                throw;
            }
        }

        public async Task<bool> UpdateRfuStatusAsync(RemoteFirmwareUpdateDataModel newStatus)
        {
            return await UpdateRfuStatusAsync(newStatus, false);
        }

        /// <summary>
        /// Same queue behaviour as SetRFTStatusAsync: a direct call returns false and queues itself
        /// when offline or failing, while a replayed call throws. Agent creation sits outside the
        /// try, so its failure propagates instead of queuing.
        /// </summary>
        private async Task<bool> UpdateRfuStatusAsync(RemoteFirmwareUpdateDataModel newStatus, bool fromQueue)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
            {
                if (fromQueue)
                    throw new NoNetworkException();

                EnqueueUpdateRfuStatusAsync(newStatus);
                return false;
            }

            CAWrapper agent = await GetCloudAgent(createNew: false);
            try
            {
                return await agent.UpdateRfuStatusAsync(newStatus);
            }
            catch (Exception ex)
            {
                await LogException(ex, $"Failed to get RFU data for id {newStatus?.RFUID ?? "<null>"}");
                if (fromQueue)
                {
                    throw;
                }

                EnqueueUpdateRfuStatusAsync(newStatus);
                return false;
            }
        }

        /// <summary>
        /// Fetches release notes in the UI language of the current registration info, which must be
        /// set.
        /// </summary>
        public async Task<List<RFUReleaseNotesDataModel>> GetRFUReleaseNotesAsync(string firmwareVersion, HearingInstrumentInfo hiRight, HearingInstrumentInfo hiLeft)
        {
            if (!settings.NetworkMonitor.IsNetworkAvailable)
                throw new NoNetworkException();

            CAWrapper agent = await GetCloudAgent(createNew: false);
            try
            {
                var rightDataModel = hiRight?.ToHIDataModel();
                var leftDataModel = hiLeft?.ToHIDataModel();

                return await agent.GetRFUReleaseNotesAsync(
                    CurrentRegistrationInfo.DeviceInfo.UILanguage,
                    firmwareVersion,
                    rightDataModel,
                    leftDataModel);

            }
            catch (ServiceException svcEx)
            {
                throw CreateThrowableFromServiceException(svcEx);
            }
            catch (Exception ex)
            {
                await LogException(ex, $"Failed to get RFU release notes for firmware version {firmwareVersion}");
                throw;
            }
        }

        #endregion ---------------------------------------------------------

        #region Private methods ''''''''''''''''''''''''''''''''''''''''''''''

        /// <summary>
        /// Returns instead of throwing, so callers can throw the result while the conversion stays
        /// in one place. A consent error becomes its ConsentException; anything else becomes a
        /// plain Exception carrying the formatted error list.
        /// </summary>
        private Exception CreateThrowableFromServiceException(ServiceException svcEx)
        {
            var consentEx = svcEx.ToConsentException();
            if (consentEx != null) return consentEx;

            return new Exception(GetFormattedMessage(svcEx), svcEx);
        }

        /// <summary>
        /// Logs a wrapper whose message lists the service's error entries, with the original kept
        /// as inner exception.
        /// </summary>
        private async Task LogServiceException(ServiceException svcEx, string title)
        {
            var wrapperEx = new Exception(GetFormattedMessage(svcEx), svcEx);
            await LogException(wrapperEx, title);
        }

        /// <summary>
        /// Writes to the LogManager singleton under the Cloud source at Error level.
        /// </summary>
        private async Task LogException(Exception ex, string title)
        {
            var lm = await Singleton.Get<LogManager>();
            lm.LogError(ex, MessageLevel.Error, LogSource.Cloud, title);
        }

        /// <summary>
        /// Async void, so every exception is caught inside. If the hearing system is not fully
        /// connected, it schedules one retry in 20 seconds and returns. When that retry, or any
        /// later event, still finds it partly connected, the timer is already set, so it registers
        /// anyway. Example: the left instrument connects alone and a timer starts; 20 seconds later
        /// the right one is still missing, so the timer is cleared and registration runs with what
        /// is there.
        /// </summary>
        private async void HearingInstrumentConnectedHandler(object sender, HearingInstrumentConnectedEventArgs e)
        {
            using (var l = await requestConsentLock.LockAsync())
            {
                var hm = await Singleton.Get<IHearingModel>();
                if (!hm.CurrentHearingSystem.HearingSystemFullyConnected())
                {
                    if (fullyConnectedTimer == null)
                    {
                        // Retry in 20s
                        fullyConnectedTimer = new Common.Timer(TimeSpan.FromSeconds(20));
                        fullyConnectedTimer.timerExpired += (ts, te) =>
                        {
                            HearingInstrumentConnectedHandler(sender, e);
                        };
                        fullyConnectedTimer.StartTimer();
                        return;
                    }
                }
                fullyConnectedTimer?.StopTimer();
                fullyConnectedTimer = null;

                try
                {
                    await RegisterAppAsync(CurrentRegistrationInfo);

                    // Queued offline actions are replayed once registration returns; a
                    // ConsentException skips this step.
                    await ProcessActionsAsync();
                }
                catch (ConsentException consentEx)
                {
                    ConsentResult consentResult;

                    try
                    {
                        consentResult = await ConsentManager.RequestConsentAsync(consentEx.State);
                    }
                    catch (Exception)
                    {
                        consentResult = ConsentResult.Failure;
                    }


                    // Restart results and acceptance of a new privacy policy version retry
                    // registration once, ignoring any error, including another ConsentException.
                    // All other results turn the cloud services off.
                    switch (consentResult)
                    {
                        case ConsentResult.RestartRegistration:
                        case ConsentResult.RestartRegistrationWithVersionChange:
                        case ConsentResult.ConsentedToPrivacyPolicyNewVersion:
                            {
                                // try again to register
                                try
                                {
                                    await RegisterAppAsync(CurrentRegistrationInfo);
                                }
                                catch (Exception)
                                {
                                }
                                break;
                            }

                        default:
                            UpdateCloudAvailability(false, ConsentOrigin.App);
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Compares instrument ids by content. The same reference, or two nulls, count as equal;
        /// one null and one array do not. Example: {1,2} and {1,2} are equal, while null and an
        /// empty array are not.
        /// </summary>
        private static bool AreHiIdsEqual(byte[] a, byte[] b)
        {
            if (a == b)
                return true;

            if (a != null && b != null)
            {
                if (a.Length != b.Length)
                    return false;

                for (int i = 0; i < a.Length; ++i)
                    if (a[i] != b[i])
                        return false;

                return true;
            }

            return a == null && b == null;
        }

        /// <summary>
        /// Registers each instrument unless it is already known, a reload was requested or
        /// RegisterKnownDevices is set. For each one it answers a cloud challenge through the live
        /// instrument, registers device and instrument together, then records the id in the
        /// known-devices file. A failure is logged and thrown, which ends the loop; instruments
        /// handled before that stay recorded.
        /// </summary>
        private async Task HandleRegisterHIs(AppRegistrationInfo info, CAWrapper agent, bool reload)
        {
            // create list of HIs which needs to be registered/updated.
            foreach (var hiInfo in info.HearingInstrumentInfos)
            {
                // A single setting holds the last fitted id for all instruments, so with two
                // instruments it ends up with the last one's value. It is written only when it
                // differs.
                var lastFitted = settings.SettingsManager.GetUserSettingAsInt(
                        $"{Configuration.CloudUrl}{LastFittedIdSettingsName}");
                if ((int)hiInfo.LastFittedId != lastFitted)
                {
                    // Save last fitted id
                    settings.SettingsManager.SetUserSetting(
                        $"{Configuration.CloudUrl}{LastFittedIdSettingsName}", (int)hiInfo.LastFittedId);
                }

                // Known instruments are skipped before the challenge, so they cost no cloud calls
                // here.
                if (!reload && knownDevicesIds.Contains(hiInfo.HIIDAsString) && !settings.RegisterKnownDevices)
                    continue;

                var challenge = await agent.GetHearingInstrumentsChallengeAsync();
                var challengeToSend = ConversionHelpers.GetBytesFromBase64EncodedString(challenge);

                // Matches the live instrument by id content. Without a match the challenge step is
                // skipped, and registration still goes ahead.
                var hi = info.HearingInstruments.FirstOrDefault(x => CloudManager.AreHiIdsEqual(hiInfo.HIID, x.Info.HIID));
                if (hi != null)
                {
                    var response = await hi.GetChallengeResponseAsync(challengeToSend);
                    if (response != null)
                    {
                        var secretSerializedResponse = ConversionHelpers.GetBase64StringFromBytes(response);
                        var valid = await agent.ValidateHIChallengeAsync(new HiChallengeModel
                        {
                            Challenge = secretSerializedResponse,
                            HIID = ConversionHelpers.GetBase64StringFromBytes(hiInfo.HIID)
                        });
                    }
                }

                // Call modified HI register method depending on the need to update
                var deviceInfo = info.ToMobileDeviceWithHI(mobileDeviceId, new HearingInstrumentInfo[] { hiInfo });

                try
                {
                    // Registration is sent for one instrument at a time, each with the current
                    // mobileDeviceId.
                    await agent.RegisterMobileDeviceWithHIAsync(deviceInfo);
                }
                catch (ServiceException svcEx)
                {
                    await LogServiceException(svcEx, Strings.CloudManagerExceptionTitleRegisterHIs);
                    throw new Exception(GetFormattedMessage(svcEx), svcEx);
                }
                catch (Exception ex)
                {
                    await LogException(ex, Strings.CloudManagerExceptionTitleRegisterHIs);
                    throw;
                }

                if (!knownDevicesIds.Contains(hiInfo.HIIDAsString))
                    knownDevicesIds.Add(hiInfo.HIIDAsString);

                // The file is rewritten after every instrument, so progress survives a later
                // failure in the loop.
                SaveKnownDeviceIds();
            }
        }

        /// <summary>
        /// Sends pairing information when an instrument's other id differs from the value stored
        /// for it. In bimodal systems the other id comes from the hearing system descriptor,
        /// otherwise from the instrument's info, and an empty id is stored as the text Not Used
        /// (Monaural). Example: on the first run nothing is stored and the id is empty, so the
        /// marker is stored and the API called. On later runs the stored marker and the empty id
        /// take the continue, and no call is made.
        /// </summary>
        private async Task HandleRegisterOtherIdChanged(AppRegistrationInfo info, CAWrapper agent)
        {
            var mustSaveChanges = false;
            IConnectionManager conMgr = await Singleton.Get<IConnectionManager>();
            foreach (var hiInfo in info.HearingInstrumentInfos.ToArray()) // use Toarray to handle non-existing heraing instruments
            {
                // check if OtherId (pairing info) has changed
                var key = $"HandleRegisterOtherIdChangedKeyPrefix-{hiInfo.HIIDAsString}";
                var val = settings.SettingsManager.GetUserSettingAsString(key);
                var otherId = conMgr.HearingSystemDescriptor.IsBimodal ? conMgr.HearingSystemDescriptor.BimodallyPairedDeviceOwnId : hiInfo.Instrument.Info.OtherId; // use model data in Bimodal since IHILibWrapper from Fast Device can't retrieve this data.
                if (String.IsNullOrEmpty(val) || (val != otherId))
                {
                    if (val == "Not Used (Monaural)" && otherId == "")
                        continue; //just speeds up the "first time" process when we just came from an old version of the app.

                    // save changes
                    settings.SettingsManager.SetUserSetting(key, otherId != "" ? otherId : "Not Used (Monaural)");
                    mustSaveChanges = true;

                    // call APIs
                    var pairingInfo = hiInfo.ToCochlearPairingInfoModel(mobileDeviceId, otherId);
                    try
                    {
                        // A 404 from the pairing call is ignored; other service errors go up to
                        // RegisterAppAsync's catch.
                        await agent.UpdateCochlearPairingInformationAsync(pairingInfo);
                    }
                    catch (ServiceException svcEx)
                    {
                        // A not found response (404) is ignored
                        if ((int)svcEx.StatusCode != 404)
                            throw svcEx;
                    }
                }
            }
            // Settings are flushed once after the loop, and only if some value changed.
            if (mustSaveChanges)
                settings.SettingsManager.FlushUserSettings();
        }

        /// <summary>
        /// Registers the device when no id exists, or updates it when reload is set. The check is
        /// repeated inside mobileRegistrationLock so a registration that finished meanwhile is
        /// seen. A new id is stored under the URL-prefixed device id key, and an update failure
        /// becomes CloudException. Either way the current app version is stored afterwards, which
        /// is the value RegisterAppAsync compares to detect a new version.
        /// </summary>
        private async Task HandleRegisterMobileDevice(AppRegistrationInfo info, CAWrapper agent, bool reload)
        {
            // if we haven't registered this Mobile device yet do so now.
            if (reload || String.IsNullOrWhiteSpace(mobileDeviceId))
            {
                using (var l = await mobileRegistrationLock.LockAsync())
                {
                    if (reload || String.IsNullOrWhiteSpace(mobileDeviceId))
                    {
                        var mobDevice = info.ToMobileDeviceWithHI(mobileDeviceId, info.HearingInstrumentInfos);
                        if (String.IsNullOrWhiteSpace(mobileDeviceId))
                        {
                            mobileDeviceId = await agent.RegisterMobileDeviceAsync(mobDevice);
                            settings.SettingsManager.SetUserSetting($"{Configuration.CloudUrl}{RegisteredDeviceIdSettingsName}", mobileDeviceId);
                        }
                        else
                        {
                            try
                            {
                                await agent.UpdateMobileDeviceAsync(mobDevice);
                            }
                            catch (Exception ex)
                            {
                                throw new CloudException($"Failed to update Mobile Device", ex);
                            }
                        }
                        var appVersion = $"{Configuration.CloudUrl}register_app_version";
                        settings.SettingsManager.SetUserSetting(appVersion, info.DeviceInfo.AppVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the UI language only for a registered device, and only when it differs from the
        /// last one sent. The setting is updated after the call succeeds, so a failed call is
        /// retried on the next registration.
        /// </summary>
        private async Task HandleLanguage(AppRegistrationInfo info, CAWrapper agent)
        {
            try
            {
                var lastUILanguage = settings.SettingsManager.GetUserSettingAsString(
                        $"{Configuration.CloudUrl}{LastUILanguageSettingsName}");
                if (!String.IsNullOrWhiteSpace(mobileDeviceId) &&
                    lastUILanguage != info.DeviceInfo.UILanguage)
                {
                    await agent.UpdateLanguageAsync(mobileDeviceId, info.DeviceInfo.UILanguage);
                    settings.SettingsManager.SetUserSetting(
                        $"{Configuration.CloudUrl}{LastUILanguageSettingsName}", info.DeviceInfo.UILanguage);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same pattern for the PNS handle: it is sent when the device is registered and the handle
        /// changed, and stored only after success. A failure becomes CloudException.
        /// </summary>
        private async Task HandlePnsHandle(AppRegistrationInfo info, CAWrapper agent)
        {
            var lastPnsHandle = settings.SettingsManager.GetUserSettingAsString(
                        $"{Configuration.CloudUrl}{LastPNSHandleSettingsName}");
            if (!String.IsNullOrWhiteSpace(mobileDeviceId) &&
                lastPnsHandle != info.DeviceInfo.PNSHandle)
            {
                try
                {
                    MobileDevice mobileDevice = info.DeviceInfo.ToMobileDevice(mobileDeviceId);
                    await agent.UpdatePNSHandleAsync(mobileDevice);
                }
                catch (Exception ex)
                {
                    throw new CloudException("Failed to update PNS handle", ex);
                }
                settings.SettingsManager.SetUserSetting(
                    $"{Configuration.CloudUrl}{LastPNSHandleSettingsName}", info.DeviceInfo.PNSHandle);
            }
        }

        /// <summary>
        /// Writes the whole set as a JSON array, replacing the file.
        /// </summary>
        private void SaveKnownDeviceIds()
        {
            var text = JsonConvert.SerializeObject(knownDevicesIds);
            settings.FileSystemAdapter.WriteText(KnownDevicesFileName, text);
        }

        /// <summary>
        /// Builds the license key from the cloud URL and the UUIDs of the paired instruments
        /// ordered by side, joined with colons. Example: for CloudUrl U and UUIDs a and b in side
        /// order, the key is UCloudManager.LicenseKey.a:b; with nothing paired it ends in the
        /// trailing dot.
        /// </summary>
        private string GetLicensKeySettingsName()
        {
            var ids = HearingModel.CurrentHearingSystem.GetPairedHearingInstruments().OrderBy(hi => hi.Side).Select(hi => hi.UUID);
            return $"{Configuration.CloudUrl}{LicensKeySettingsName}.{String.Join(":", ids)}";
        }

        /// <summary>
        /// Returns the shared wrapper, taking the lock only when a new agent is requested or the
        /// current one is missing or not initialised. A new wrapper gets the stored license for the
        /// currently paired instruments and the registration info as it is at that moment, which
        /// later supplies its request headers. InitCloudAgentAsync returns early for an initialised
        /// wrapper unless createNew is true.
        /// </summary>
        private async Task<CAWrapper> GetCloudAgent(bool createNew = false)
        {
            if (createNew || wrapper == null || !wrapper.IsCloudAgentInitialized)
            {
                using (var l = await cloudAgentLock.LockAsync())
                {
                    // Detaching the old wrapper's handlers first means its license events no
                    // longer reach this manager.
                    if (createNew)
                    {
                        if (wrapper != null)
                        {
                            wrapper.LicenseChanged -= Wrapper_LicenseChanged;
                            wrapper.LicenseRevoked -= Wrapper_LicenseRevoked;
                            wrapper = null;
                        }
                    }

                    if (wrapper == null)
                    {
                        // Create the wrapper object for the cloud agent.
                        // LicenseString is handled by the wrapper internally.
                        wrapper = new CAWrapper(settings.SettingsManager.GetUserSettingAsString(GetLicensKeySettingsName()), HearingModel, CurrentRegistrationInfo);
                        wrapper.LicenseChanged += Wrapper_LicenseChanged;
                        wrapper.LicenseRevoked += Wrapper_LicenseRevoked;
                    }

                    // Uses the currently configured URL, not the one captured at construction.
                    await wrapper.InitCloudAgentAsync(Configuration.CloudUrl, reload: createNew);
                }
            }

            return wrapper;
        }

        /// <summary>
        /// Formats each service error as a quoted key and value, one per line; with no errors the
        /// message is empty. Example: errors {A: b} give "A" : "b" followed by a newline.
        /// </summary>
        private string GetFormattedMessage(ServiceException svcEx)
        {
            var errorDetail = new StringBuilder();
            if (svcEx.Errors != null)
            {
                foreach (KeyValuePair<string, string> pair in svcEx.Errors)
                {
                    errorDetail.AppendFormat("\"{0}\" : \"{1}\"{2}", pair.Key, pair.Value, Environment.NewLine);
                }
            }
            return errorDetail.ToString();
        }

        /// <summary>
        /// Persists a new or renewed license under the key for the currently paired instruments, so
        /// the next wrapper starts with it.
        /// </summary>
        private void Wrapper_LicenseChanged(object sender, EventArgs e)
        {
            if (sender is CAWrapper wrapper)
            {
                this.settings.SettingsManager.SetUserSetting(GetLicensKeySettingsName(), wrapper.LicenseString);
            }
        }

        /// <summary>
        /// A revoked license turns every cloud service off and persists that state.
        /// </summary>
        private void Wrapper_LicenseRevoked(object sender, EventArgs e)
        {
            cloudAvailabilityInfo = CloudAvailabilityInfo.None;
            OnCloudAvailabilityChanged();
        }

        /// <summary>
        /// Network changes alter IsCloudAvailable, so listeners are told first. Any queued offline
        /// actions are then replayed, which returns at once while offline. The method is async
        /// void, and ProcessActionsAsync swallows its own errors.
        /// </summary>
        private async void NetworkMonitor_StatusChanged(object sender, EventArgs e)
        {
            (CloudAvailabilityChanged as EventHandler).Raise(this);
            await ProcessActionsAsync();
        }

        /// <summary>
        /// Without any instrument info nothing changes. If neither service is usable the value is
        /// Hidden, and with no consent it is None. Consent from the app gives RfuOnly if RFU is
        /// usable, else Hidden; consent from HICs combines both flags; any other origin leaves
        /// Unknown. CloudAvailabilityChanged is raised only when the value differs. Example: with
        /// RFU and ROS usable and consent given from the app, the value is RfuOnly; the same from
        /// HICs gives CloudAvailabilityInfo.Get(true, true).
        /// </summary>
        private void UpdateCloudAvailability(bool isConsentGiven, ConsentOrigin origin, ConsentResponse response = null)
        {
            var value = CloudAvailabilityInfo.Unknown;

            var rightHiInfo = CurrentRegistrationInfo?.HIRightInfo;
            var leftHiInfo = CurrentRegistrationInfo?.HILeftInfo;
            // RFU needs both the global check made during registration and at least one instrument
            // info that reports IsRFUEnabled.
            var isRfuAvailabled = isRfuEnabledGlobally
                && (CurrentRegistrationInfo?.HIRightInfo?.IsRFUEnabled == true || CurrentRegistrationInfo?.HILeftInfo?.IsRFUEnabled == true);
            var isRosAvailabled = isRosEnabled ?? false;
            if (rightHiInfo == null && leftHiInfo == null)
                return;

            if (!isRosAvailabled && !isRfuAvailabled)
            {
                // Some HIs does not support any of our cloud services
                value = CloudAvailabilityInfo.Hidden;
            }
            else
            {
                if (isConsentGiven)
                {
                    if (origin == ConsentOrigin.App)
                    {
                        // Reflect company global consent in LV
                        // (Company global means that consent represents either all or none of the cloud service)
                        value = isRfuAvailabled ? CloudAvailabilityInfo.RfuOnly : CloudAvailabilityInfo.Hidden;
                    }
                    else if (origin == ConsentOrigin.HIC)
                    {
                        // Pass on service availability as received from HICs
                        value = (isRosAvailabled || isRfuAvailabled) ?
                            CloudAvailabilityInfo.Get(isRfuAvailabled, isRosAvailabled) :
                            // This branch represents impossible state, since the HI would not have indicated consent at all.
                            CloudAvailabilityInfo.Hidden;
                    }
                }
                else
                {
                    value = CloudAvailabilityInfo.None;
                }
            }

            // A user response also records on the new value the analytics choice, allowed only
            // with consent, and the last consent result.
            if (response != null)
            {
                // Consent has been updated for each HI with response data
                // This does not represent any incomplete HI registrations.
                value.SetAnalyticsAvailability(response.IsAnalyticGivenByUser && isConsentGiven);
                value.SetLastUserConsent(response.ConsentResult);
            }

            if (value != cloudAvailabilityInfo)
            {
                cloudAvailabilityInfo = value;
                OnCloudAvailabilityChanged();
            }
        }

        /// <summary>
        /// Delegate type matching the five-parameter SetRFTStatusAsync overload, so the queue can
        /// store the call and invoke it later with its arguments.
        /// </summary>
        private delegate Task SetRFTStatusAsyncDelegate(string rftId, RFTStatus status, HearingInstrumentInfo infoR, HearingInstrumentInfo infoL, bool fromQueue);

        private void EnqueueSetRFTStatusAsync(string rftId, RFTStatus status, HearingInstrumentInfo infoR, HearingInstrumentInfo infoL)
        {
            SetRFTStatusAsyncDelegate action = new SetRFTStatusAsyncDelegate(SetRFTStatusAsync);
            // The trailing true is the fromQueue argument of the replayed call.
            Actions.Enqueue(action, rftId, status, infoR, infoL, true);
        }

        /// <summary>
        /// Matches the private UpdateRfuStatusAsync overload, for the same purpose.
        /// </summary>
        private delegate Task UpdateRfuStatusAsyncDelegate(RemoteFirmwareUpdateDataModel newStatus, bool fromQueue);

        private void EnqueueUpdateRfuStatusAsync(RemoteFirmwareUpdateDataModel newStatus)
        {
            UpdateRfuStatusAsyncDelegate action = new UpdateRfuStatusAsyncDelegate(UpdateRfuStatusAsync);
            Actions.Enqueue(action, newStatus, true);
        }

        /// <summary>
        /// Replays queued actions in order while the network is up. Each item is peeked, run and
        /// only then dequeued, so an item that throws stays at the head and silently ends this
        /// pass; the next network change or registration retries it. Example: with A and B queued
        /// and A failing, both remain and B does not run.
        /// </summary>
        private async Task ProcessActionsAsync()
        {
            if (isProcessingActions || !settings.NetworkMonitor.IsNetworkAvailable) return;
            try
            {
                isProcessingActions = true;
                int itemCounter = 1;

                while (Actions.Count > 0)
                {
                    ActionQueueItem item = Actions.Peek();

                    // If item is not executed then an exception will be thrown and 
                    // system will stop, leading to queue type problems
                    await item.RunAsync(this);

                    Actions.Dequeue();
                    ++itemCounter;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                isProcessingActions = false;
            }
        }

        /// <summary>
        /// Uses the masked CloudAvailability, so logging permission also depends on registration
        /// info being set.
        /// </summary>
        private void VerifyCanLogData()
        {
            // Throw an exception to indicate that no data logging is allowed 
            if (!CloudAvailability.CanLogData)
                throw new InvalidOperationException("Sending statistics data is not allowed when neither ROS nor RFU is available");
        }

        #endregion ---------------------------------------------------------

        /// <summary>
        /// Wraps the static CloudAgent together with the license string and an initialisation flag.
        /// Every cloud operation goes through HandleCloudCall, which handles license errors and may
        /// retry a call once. CloudManager keeps one instance at a time and listens to its license
        /// events.
        /// </summary>
        private class CAWrapper
        {
            /// <summary>
            /// Volatile because GetCloudAgent reads it outside the lock.
            /// </summary>
            private volatile bool cloudAgentInitialized;
            private string licenseString;
            private readonly IHearingModel hearingModel;
            private readonly AppRegistrationInfo info;

            public event EventHandler LicenseChanged;
            public event EventHandler LicenseRevoked;

            public bool IsCloudAgentInitialized
            {
                get { return cloudAgentInitialized; }
            }

            /// <summary>
            /// Raises LicenseChanged only on a real change. The constructor sets the field
            /// directly, so the license loaded from settings is not written back.
            /// </summary>
            public string LicenseString
            {
                get
                {
                    return licenseString;
                }
                set
                {
                    if (value != licenseString)
                    {
                        licenseString = value;
                        LicenseChanged.Raise(this, EventArgs.Empty);
                    }
                }
            }

            public CAWrapper(string licenseString, IHearingModel hearingModel, AppRegistrationInfo info)
            {
                this.licenseString = licenseString;
                this.hearingModel = hearingModel;
                this.info = info;
            }

            /// <summary>
            /// Sets the base URI with the app headers, requests a license when none is held, marks
            /// the agent initialised and initialises it with the license. Timeouts and other errors
            /// at each stage become CloudException with distinct messages. A second call does
            /// nothing unless reload is true.
            /// </summary>
            public async Task InitCloudAgentAsync(string url, bool reload)
            {
                if (url == null)
                    throw new ArgumentNullException(nameof(url));

                // If cloud agent is already initialised, avoid initialise once more and return immediately
                if (cloudAgentInitialized && !reload)
                    return;

                try
                {
                    CloudAgent.SetBaseURI(Guid.NewGuid().ToString());
                    // The real base URI is set together with the App_* headers built from the
                    // registration info given to the constructor.
                    CloudAgent.SetBaseURI(url, SetBaseURIHeader());
                }
                catch (System.Threading.Tasks.TaskCanceledException timeoutEx)
                {
                    throw new CloudException("Failed to set the base URI on the cloud agent: The operation timed out", timeoutEx);
                }
                catch (Exception ex)
                {
                    throw new CloudException("Failed to set the base URI on the cloud agent", ex);
                }

                try
                {
                    // Request a license when none is known, then initialize the agent
                    if (String.IsNullOrEmpty(licenseString))
                    {
                        // The license request lists the paired instruments of the live hearing
                        // system that are concrete HearingInstrument objects.
                        var requestModel = new AppLicenseRequestModel
                        {
                            HearingInstruments = (hearingModel.LiveHearingSystem.GetPairedHearingInstruments().OfType<HearingInstrument>().Select(hi => hi.ToHIDataModel()).ToList()),
                        };
                        // Assigned through the property, so LicenseChanged lets CloudManager
                        // persist the new license.
                        LicenseString = await GetClientLicenseAsync(requestModel);
                    }
                    cloudAgentInitialized = true;
                    await InitializeAgentAsync(licenseString);
                }
                catch (System.Threading.Tasks.TaskCanceledException timeoutEx)
                {
                    throw new CloudException("Failed to initialize cloud agent: The operation timed out.", timeoutEx);
                }
                catch (Exception ex)
                {
                    throw new CloudException("Failed to initialize cloud agent", ex);
                }
            }

            /// <summary>
            /// Header values come from the registration info captured at construction; without one,
            /// each header is an empty string.
            /// </summary>
            public Dictionary<string, string> SetBaseURIHeader()
            {
                var dict = new Dictionary<string, string> {
                    {"App_Version",  info != null ? info.DeviceInfo.AppVersion : ""},
                    {"App_Instance",  info != null ? info.DeviceInfo.AppPackageName : ""},
                    {"App_Manufacturer", info != null ? info.DeviceInfo.Manufacturer : ""}
                };

                return dict;
            }

            /// <summary>
            /// Runs a cloud call given as an expression, whose method call the logging helpers can
            /// inspect before it is compiled and run. SEC_05 reinitialises with the current license
            /// and retries once if that succeeds, otherwise rethrows. SEC_06 renews and stores the
            /// license, then retries once. SEC_07 raises LicenseRevoked and rethrows, and other
            /// service errors are rethrown. A failing retry propagates as is. Example: SEC_06 with
            /// an empty renewal skips the retry and returns default(T), which is false for a bool
            /// call.
            /// </summary>
            public async Task<T> HandleCloudCall<T>(Expression<Func<Task<T>>> action)
            {
                LogRequest(action.Body as MethodCallExpression);
                var func = action.Compile();
                T result = default(T);
                try
                {
                    result = await func();
                    LogResult(action.Body as MethodCallExpression, result);
                }
                catch (ServiceException ex)
                {
                    LogException(action.Body as MethodCallExpression, ex);
                    if (ex.Errors?.ContainsKey("SEC_05") == true)
                    {
                        // SEC_05 -> An unlicensed dongle is attempting to establish a new licence, or an unknown dongle is attempting to access
                        if (await InitializeAgentAsync(licenseString) == true)
                        {
                            // licenseKey is still valid.
                            // retry cloud call.
                            LogRequest(action.Body as MethodCallExpression);
                            result = await func();
                            LogResult(action.Body as MethodCallExpression, result);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else if (ex.Errors?.ContainsKey("SEC_06") == true)
                    {
                        // SEC_06 -> The license for a dongle is about to expire and needs to be renewed.
                        // get renewed license from cloud
                        var newLicense = await RenewClientLicenseAsync(licenseString);
                        if (!string.IsNullOrEmpty(newLicense))
                        {
                            LicenseString = newLicense;
                            // retry cloud call.
                            LogRequest(action.Body as MethodCallExpression);
                            result = await func();
                            LogResult(action.Body as MethodCallExpression, result);
                        }
                    }
                    else if (ex.Errors?.ContainsKey("SEC_07") == true)
                    {
                        // SEC_07 -> A license for a dongle has been revoked.
                        LicenseRevoked.Raise(this, EventArgs.Empty);
                        throw;
                    }
                    else
                    {
                        throw;
                    }
                }

                return result;
            }

            private static void LogRequest(MethodCallExpression expression)
            {
                if (expression?.Method != null)
                {
                    var arguments = expression.Arguments.Select(a => Expression.Lambda(a).Compile().DynamicInvoke()).Select((a, i) => $"{expression.Method.GetParameters()[i].Name}: {JsonConvert.SerializeObject(a)}");
                }
            }

            private static void LogResult<T>(MethodCallExpression expression, T result)
            {
                if (expression?.Method != null)
                {
                }
            }

            private static void LogException(MethodCallExpression expression, Exception exception)
            {
                if (expression?.Method != null)
                {
                    var errors = (exception as ServiceException)?.Errors?.Select(e => $"({e.Key}: {e.Value})");
                    var message = (errors?.Any() == true) ? String.Join(", ", errors) : exception.ToString();
                }
            }

            /// <summary>
            /// Static, so every wrapper instance shares it; it serialises RFT status updates and
            /// fitting-rating reads.
            /// </summary>
            private static AsyncLock UpdateRFTLock = new AsyncLock();

            public async Task<string> GetClientLicenseAsync(AppLicenseRequestModel request)
            {
                return await HandleCloudCall(() => CloudAgent.GetClientLicenseAsync(request));
            }

            public async Task<bool> InitializeAgentAsync(string licenseString)
            {
                return await HandleCloudCall(() => CloudAgent.InitializeAgentAsync(licenseString));
            }

            public async Task<string> RenewClientLicenseAsync(string licenseString)
            {
                // The license is UTF-8 encoded and then Base64-encoded before it is sent for
                // renewal.
                return await HandleCloudCall(() => CloudAgent.RenewClientLicenseAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(licenseString))));
            }

            public async Task<bool> UpdateLanguageAsync(string deviceId, string language)
            {
                return await HandleCloudCall(() => CloudAgent.UpdateLanguageAsync(deviceId, language));
            }

            public async Task<bool> SubmitDhrDataAsync(string serializedContent)
            {
                return await HandleCloudCall(() => CloudAgent.SubmitDhrDataAsync(serializedContent));
            }

            public async Task<MyUsageCollection> GetMyUsageAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left, DateTime from, DateTime to, string deviceId)
            {
                return await HandleCloudCall(() => CloudAgent.GetMyUsageAsync(right, left, from, to, deviceId));
            }

            public async Task<bool> SubmitMyUsageAsync(string serializedContent)
            {
                return await HandleCloudCall(() => CloudAgent.SubmitMyUsageAsync(serializedContent));
            }

            public async Task<RemoteServiceRequestMobileStatusModel> GetRemoteServiceRequestCurrentStatusAsync(
                string rsrId, string hiid, string btAddress, bool includeRsrPackage = false)
            {
                // The trailing null fills the last parameter of the agent call.
                return await HandleCloudCall(() =>CloudAgent.GetRemoteServiceRequestCurrentStatusAsync(
                    rsrId, hiid, btAddress, includeRsrPackage, null));
            }

            public async Task<bool> UpdateRemoteFineTuningStatusAsync(string rftId, ReSound.XPlatform.CloudCommonData.RFTStatus cloudStatus, HearingInstrumentDataModel hiR, HearingInstrumentDataModel hiL)
            {
                // RFT Locked
                using (var l = await UpdateRFTLock.LockAsync())
                {
                    return await HandleCloudCall<bool>(() => CloudAgent.UpdateRemoteFineTuningStatusAsync(rftId, cloudStatus, hiR, hiL));
                }
            }

            public async Task<List<RemoteServiceRequestDataModel>> GetRemoteServiceRequestsAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left)
            {
                return await HandleCloudCall(() => CloudAgent.GetRemoteServiceRequestsAsync(right, left));
            }

            public async Task<string> GetRemoteFineTuningPackageAsync(string rftId, HearingInstrumentDataModel right, HearingInstrumentDataModel left)
            {
                return await HandleCloudCall(() => CloudAgent.GetRemoteFineTuningPackageAsync(rftId, right, left));
            }

            public async Task<string> GetRemoteFineTuningDispenserMessageAsync(string rftId, HearingInstrumentDataModel hi)
            {
                return await HandleCloudCall(() => CloudAgent.GetRemoteFineTuningDispenserMessageAsync(rftId, hi));
            }

            public async Task<List<RemoteFineTuningDataModel>> GetLatestRemoteFineTuningDataAsync(HearingInstrumentDataModel right, HearingInstrumentDataModel left)
            {
                return await HandleCloudCall(() => CloudAgent.GetLatestRemoteFineTuningDataAsync(right, left));
            }

            public async Task<bool> SubmitAdlDataAsync(string adlData)
            {
                return await HandleCloudCall(() => CloudAgent.SubmitAdlDataAsync(adlData));
            }

            public async Task<string> SubmitRemoteServiceRequestAsync(string pkgString)
            {
                return await HandleCloudCall(() => CloudAgent.SubmitRemoteServiceRequestAsync(pkgString));
            }

            public async Task<bool> IsRemoteOptimizationServiceAvailableAsync()
            {
                return await HandleCloudCall(() => CloudAgent.IsRemoteOptimizationServiceAvailableAsync());
            }
            public async Task<bool> CanPerformRemoteOptimizationServiceOnGivenHIAsync(HearingInstrumentDataModel hi)
            {
                return await HandleCloudCall(() => CloudAgent.CanPerformRemoteOptimizationServiceOnGivenHIAsync(hi));
            }
            public async Task<bool> RegisterMobileDeviceWithHIAsync(MobileDeviceWithHearingInstruments info)
            {
                return await HandleCloudCall(() => CloudAgent.RegisterMobileDeviceWithHIAsync(info));
            }

            public async Task<bool> UpdateCochlearPairingInformationAsync(CochlearPairingInfoModel info)
            {
                // Forwards the pairing model built by HandleRegisterOtherIdChanged.
                return await HandleCloudCall(() => CloudAgent.UpdateCochlearPairingInformation(info));
            }

            public async Task<string> GetHearingInstrumentsChallengeAsync()
            {
                return await HandleCloudCall(() => CloudAgent.GetHearingInstrumentsChallengeAsync());
            }

            public async Task<bool> ValidateHIChallengeAsync(HiChallengeModel challengeResponse)
            {
                return await HandleCloudCall(() => CloudAgent.ValidateHIChallengeAsync(challengeResponse));
            }

            public async Task<string> RegisterMobileDeviceAsync(MobileDeviceWithHearingInstruments device)
            {
                return await HandleCloudCall(() => CloudAgent.RegisterMobileDeviceAsync(device));
            }

            public async Task<bool> UpdateMobileDeviceAsync(MobileDevice mobileDevice)
            {
                // Goes to the agent's device-info update; HandleRegisterMobileDevice passes its
                // device-with-instruments model here.
                return await HandleCloudCall(() => CloudAgent.UpdateMobileDeviceInfoAsync(mobileDevice));
            }

            public async Task<bool> UpdatePNSHandleAsync(MobileDevice mobileDevice)
            {
                return await HandleCloudCall(() => CloudAgent.UpdatePNSHandleAsync(mobileDevice));
            }

            public async Task<ConsentModel> GetLatestConsentAsync(string language, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft, string deviceId)
            {
                return await HandleCloudCall(() => CloudAgent.GetLatestConsentAsync(language, hiRight, hiLeft, deviceId));
            }

            public async Task<ConsentModel> GetPatientConsentedInfoAsync(string deviceId, HearingInstrumentDataModel hi)
            {
                return await HandleCloudCall(() => CloudAgent.GetPatientConsentedInfoAsync(deviceId, hi));
            }

            public async Task<ConsentModel> GetPatientConsentStatusAsync(string deviceId, HearingInstrumentDataModel hi)
            {
                return await HandleCloudCall(() => CloudAgent.GetPatientConsentStatusAsync(deviceId, hi));
            }

            public async Task<bool> SubmitPatientConsent(string patientName, string consentId, ConsentStatus status, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft, string deviceId, string language, string optionalConsent)
            {
                return await HandleCloudCall(() => CloudAgent.SubmitPatientConsent(patientName, consentId, status, hiRight, hiLeft, deviceId, language, optionalConsent));
            }

            public async Task<bool> UpdatePatientConsentAsync(string consentId, ConsentStatus status, string deviceId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft)
            {
                return await HandleCloudCall(() => CloudAgent.UpdatePatientConsent(consentId, status, deviceId, hiRight, hiLeft));
            }

            public async Task<bool> UpdateOptionalConsentAsync(string consentId, string optionalConsent, string deviceId, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft)
            {
                return await HandleCloudCall(() => CloudAgent.UpdateOptionalConsentsAsync(consentId, optionalConsent, deviceId, hiRight, hiLeft));
            }

            public async Task<List<RemoteFirmwareUpdateDataModel>> GetRfuStatusAsync(
                HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft, string deviceId)
            {
                return await HandleCloudCall(() => CloudAgent.GetRFUHIStatusAsync(hiRight, hiLeft, deviceId));
            }

            public async Task<RemoteFirmwareUpdateDataModel> GetRfuDataAsync(string rfuId,
                HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft)
            {
                // RFU data is fetched through the agent's download call.
                return await HandleCloudCall(() => CloudAgent.DownloadRFUAsync(rfuId, hiRight, hiLeft));
            }

            public async Task<bool> UpdateRfuStatusAsync(RemoteFirmwareUpdateDataModel newStatus)
            {
                return await HandleCloudCall(() => CloudAgent.UpdateRFUHIStatusAsync(newStatus));
            }

            public async Task<List<RFUReleaseNotesDataModel>> GetRFUReleaseNotesAsync(string languageCode, string firmwareVersion, HearingInstrumentDataModel hiRight, HearingInstrumentDataModel hiLeft)
            {
                return await HandleCloudCall(() => CloudAgent.GetRFUReleaseNotesAsync(languageCode, firmwareVersion, hiRight, hiLeft));
            }

            public async Task<bool> IsRemoteFirmwareUpdateServiceAvailableAsync()
            {
                return await HandleCloudCall(() => CloudAgent.IsRemoteFirmwareUpdateServiceAvailableAsync());
            }

            public async Task<bool> CanPerformRemoteFirmwareUpdateOnGivenHIAsync(HearingInstrumentDataModel hi)
            {
                return await HandleCloudCall(() => CloudAgent.CanPerformRemoteFirmwareUpdateOnGivenHIAsync(hi));
            }

            /// <summary>
            /// Parameters are in left, right order, and CloudManager passes its left model first.
            /// </summary>
            public async Task<RemoteFineTuningRatingsModel> GetFittingRatingAsync(HearingInstrumentDataModel hiLeft, HearingInstrumentDataModel hiRight)
            {
                using (var l = await UpdateRFTLock.LockAsync())
                {
                    return await HandleCloudCall(() => CloudAgent.GetFittingRatingAsync(hiLeft, hiRight));
                }
            }

            public async Task<bool> UpdateFittingRatingAsync(HearingInstrumentDataModel hiLeft, HearingInstrumentDataModel hiRight,
              RemoteFineTuningRatingsModel remoteFineTuningRatingsModel)
            {
                return await HandleCloudCall(() => CloudAgent.UpdateFittingRatingAsync(hiLeft, hiRight, remoteFineTuningRatingsModel));
            }
        }
    }
}
