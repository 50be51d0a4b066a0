/*
 * Holds two hearing systems, a demo one built from the demo configuration JSON and a live one, and
 * exposes whichever the demo-mode setting selects, raising both change events on each switch. The
 * constructor blocks until the log manager singleton is ready, then starts the asynchronous
 * persistence setup. That setup wipes stored instruments when the stored model or demo
 * configuration version differs, records the current versions, and serialises fresh demo
 * instruments when either stored demo entry is empty. The checker factory and program-name
 * delegate live in static fields so internal code can reach them through static accessors.
 */
using Common;
using Common.ErrorHandling;
using Newtonsoft.Json;
using Persistence;
using System;

using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Model
{
    public class HearingModel : NotifyPropertyChangedBase, IHearingModel, IManager
    {
        /// <summary>
        /// Stored under HearingModelVersionKey; a stored value other than this one and other than
        /// -1 makes InitialisePersistenceManager clear the demo and locked-in instrument entries.
        /// </summary>
        internal const int HearingModelVersion = 30;
        internal const string HearingModelVersionKey = "model.hearing.model.version";
        internal const string DemoModeConfigurationVersionKey = "model.demo.mode.configuration.version";

        internal const string LockedInHILeftKey = "model.locked.in.hi.left";
        internal const string LockedInHIRightKey = "model.locked.in.hi.right";
        /// <summary>
        /// Prefix for per-instrument setting keys; HearingInstrumentSettingName appends the
        /// instrument UUID to it.
        /// </summary>
        internal const string HearingInstrumentKeyPrefix = "model.hearinginstrument-";

        /// <summary>
        /// NotUsedHIUUID marks a locked-in slot that is skipped when locked-in entries are cleared;
        /// the left and right demo UUIDs key the stored demo instruments.
        /// </summary>
        internal const string NotUsedHIUUID          = "12345678-1234-1234-1234-FFFFFFFFFFFF";
        internal const string LeftHIDemoModeUUID     = "12345678-1234-1234-1234-000000000000";
        internal const string RightHIDemoModeUUID    = "12345678-1234-1234-1234-111111111111";
        internal const string UnknownBimodalUUID     = "12345678-1234-1234-1234-555555555555";

        Common.ErrorHandling.LogManager logManager;
        IPersistenceManager persistenceManager;

        /// <summary>
        /// The constructor of the HearingModel.
        /// </summary>
        /// <param name="runningInDevice">Flags if the software is running on a PC or a real cellphone</param>
        /// <param name="runningOnDroid">Flags if the software is running on Android</param>
        /// <param name="demoModeConfigurationJSON">The Demo Mode configuration</param>
        public HearingModel(bool runningInDevice, bool runningOnDroid, string demoModeConfigurationJSON, GetDemoModeProgramName getDemoModeProgramName, Common.ICreator<HearingInstrumentCheckerBase> hearingInstrumentCheckerFactory) {
			RunningInDevice = runningInDevice;
            RunningOnDroid  = runningOnDroid;
            DemoModeConfigurationJSON = demoModeConfigurationJSON;
            GetDemoModeProgramName = getDemoModeProgramName;
            // Static, so each new HearingModel replaces the factory and delegate that the static
            // accessors return to every caller.
            HearingModel.hearingInstrumentCheckerFactory = hearingInstrumentCheckerFactory;

			Task<LogManager> logManagerTask = Common.Singleton.Get<Common.ErrorHandling.LogManager>();
			// Blocks the constructor until the log manager singleton has been resolved, so
			// LogMessage can use it afterwards.
			logManagerTask.Wait();
			logManager = logManagerTask.Result;

            // Not awaited, so whatever follows its first incomplete await finishes after the
            // constructor returns.
            InitialisePersistenceManager();

            demoHearingSystem = new HearingSystem(true, DemoModeConfigurationJSON);
            (demoHearingSystem as HearingSystem).OwnerHM = this;

            liveHearingSystem = new HearingSystem(false, "");
            (liveHearingSystem as HearingSystem).OwnerHM = this;

            // Selects the starting system through the property setter, which also raises the
            // change events.
            CurrentHearingSystem = DemoMode ? demoHearingSystem : liveHearingSystem;
        }

        public event CurrentHearingSystemChanged CurrentHearingSystemChanged;
        public event EventHandler<HearingSystemChangedEventArgs> HearingSystemChanged;

        public bool RunningInDevice { get; }
        public bool RunningOnDroid  { get; }
        internal string DemoModeConfigurationJSON { get; }

        internal static GetDemoModeProgramName GetDemoModeProgramNameDeleg() => GetDemoModeProgramName;

        internal static ICreator<HearingInstrumentCheckerBase> GetHearingInstrumentCheckerFactory() => hearingInstrumentCheckerFactory;

        public ICreator<HearingInstrumentCheckerBase> HearingInstrumentCheckerFactory
            => GetHearingInstrumentCheckerFactory();


        private static GetDemoModeProgramName GetDemoModeProgramName;
        private static ICreator<HearingInstrumentCheckerBase> hearingInstrumentCheckerFactory;
        IHearingSystem demoHearingSystem;
        internal IHearingSystem DemoHearingSystem => demoHearingSystem;

        IHearingSystem liveHearingSystem;
        public IHearingSystem LiveHearingSystem => liveHearingSystem;
        IHearingSystem currentHearingSystem;
        public IHearingSystem CurrentHearingSystem {
            get => currentHearingSystem;
            private set {
                // The previous system is inferred from DemoMode instead of read from the field: in
                // demo mode the live system is reported as the old one, otherwise the demo system.
                IHearingSystem oldHearingSystem = DemoMode ? liveHearingSystem : demoHearingSystem;

                currentHearingSystem = value;

                CurrentHearingSystemChanged?.Invoke(oldHearingSystem, currentHearingSystem);
                HearingSystemChanged?.Invoke(this, new HearingSystemChangedEventArgs(oldHearingSystem, currentHearingSystem));
            }
        }



        public bool DemoMode
        {
            get
            {
                // Off-device runs are always in demo mode whatever is stored; on a device the
                // stored user setting decides.
                return RunningInDevice == false || persistenceManager.GetUserSettingAsBool("settings.demo.mode");
            }

            set
            {
                // Off device the getter stays true, so setting false persists the value but the
                // current system remains the demo one after the re-read below.
                if (value == this.DemoMode)
                    return;

                persistenceManager.SetUserSetting("settings.demo.mode", value);
                // Re-reads DemoMode after persisting so the chosen system reflects the effective
                // mode, then assigns the property so its setter raises the change events after
                // PropertyChanged.
                currentHearingSystem = DemoMode ? demoHearingSystem : liveHearingSystem;
                RaisePropertyChanged(() => DemoMode);
                CurrentHearingSystem = currentHearingSystem;
            }
        }

        /// <summary>
        /// Used by the demo HI to make the GUI state machine transition
        /// </summary>
        internal void TriggerSystemCompleted()
        {
            // Passes the current system as both old and new so listeners re-run their transition;
            // HearingSystemChanged is not raised here.
            CurrentHearingSystemChanged?.Invoke(currentHearingSystem, currentHearingSystem);
        }

		internal void LogMessage(string title, string message)
		{
			logManager.PresentMessage(MessageLevel.Information, LogSource.AppropriateForReporting, title, message);
		}

        internal static string HearingInstrumentSettingName(string uuid) => HearingInstrumentKeyPrefix + uuid;

		private async void InitialisePersistenceManager()
		{
			persistenceManager = await Common.Singleton.Get<IPersistenceManager>();
            DeviceStorage deviceStorage = DeviceStorage.GetInstance();


            // A stored -1 or a matching version skips migration; e.g. a stored 29 against 30
            // clears the demo entries and any locked-in entries, then flushes.
            int persistedHearingModelVersion = persistenceManager.GetUserSettingAsInt(HearingModelVersionKey);
            if (persistedHearingModelVersion != -1 && persistedHearingModelVersion != HearingModelVersion) {
                // Data migration from an old HearingModel version - we don't have a life to maintain, so we simply throw all of it away
                persistenceManager.SetUserSetting(HearingInstrumentSettingName(LeftHIDemoModeUUID), "");
                persistenceManager.SetUserSetting(HearingInstrumentSettingName(RightHIDemoModeUUID), "");

                String lockedInHIUUIDLeft = persistenceManager.GetUserSettingAsString(LockedInHILeftKey);
                // An entry is cleared only for a non-empty UUID that is not the not-used marker.
                if (!String.IsNullOrEmpty(lockedInHIUUIDLeft) && lockedInHIUUIDLeft != NotUsedHIUUID) {
                    persistenceManager.SetUserSetting(HearingInstrumentSettingName(lockedInHIUUIDLeft), "");
                }

                String lockedInHIUUIDRight = persistenceManager.LockInRightInstrument();
                if (!String.IsNullOrEmpty(lockedInHIUUIDRight) && lockedInHIUUIDRight != NotUsedHIUUID) {
                    persistenceManager.SetUserSetting(HearingInstrumentSettingName(lockedInHIUUIDRight), "");
                }

                persistenceManager.FlushUserSettings();
            }

            // Set us up for the next time...
            persistenceManager.SetUserSetting(HearingModelVersionKey, HearingModelVersion);


            int persistedDemoModeConfigurationVersion = persistenceManager.GetUserSettingAsInt(DemoModeConfigurationVersionKey);
            DemoModeConfiguration demoModeConfiguration = DemoModeConfiguration.LoadDemoModeConfiguration(DemoModeConfigurationJSON);
            // Same rule for the demo configuration: a differing stored version clears only the two
            // demo instrument entries, which the block below then recreates because they are now
            // empty.
            if (persistedDemoModeConfigurationVersion != -1 && persistedDemoModeConfigurationVersion != demoModeConfiguration.Version) {
                // Data migration from an old HearingModel version - DM config has changed, throw away DM HIs and let them be re-initialised later...
                persistenceManager.SetUserSetting(HearingInstrumentSettingName(LeftHIDemoModeUUID), "");
                persistenceManager.SetUserSetting(HearingInstrumentSettingName(RightHIDemoModeUUID), "");
            }
            persistenceManager.SetUserSetting(DemoModeConfigurationVersionKey, demoModeConfiguration.Version);


            // Persist left and right UUIDs for Demo Mode HIs
            if (persistenceManager.GetUserSettingAsString(HearingInstrumentSettingName(LeftHIDemoModeUUID)) == "" || persistenceManager.GetUserSettingAsString(HearingInstrumentSettingName(RightHIDemoModeUUID)) == "")
			{
				// Create Demo Mode Hearing Instruments for left and right instruments
				foreach (HearingInstrumentSide side in Enum.GetValues(typeof(HearingInstrumentSide)))
				{
					// Each side gets its own instrument attached to a demo platform binding built
					// from the configuration JSON; the UUID is set after attaching, Left getting
					// the left demo UUID and every other side the right one.
					HearingInstrument hearingInstrument = new HearingInstrument(side);
					HIPlatformBindingDemo hiPlatformTestBinding = new HIPlatformBindingDemo(DemoModeConfigurationJSON);
                    await hiPlatformTestBinding.AttachHearingInstrumentToHIPlatform(hearingInstrument, null, false, null, null);
					hearingInstrument.UUID = side == HearingInstrumentSide.Left ? HearingModel.LeftHIDemoModeUUID : HearingModel.RightHIDemoModeUUID;

					// The whole instrument is stored as JSON under its UUID-derived key.
					string hiSerializedString = JsonConvert.SerializeObject(hearingInstrument);

					persistenceManager.SetUserSetting(HearingInstrumentSettingName(hearingInstrument.UUID), hiSerializedString);
				}
			}
        }

        /// <summary>
        /// Both IManager lifecycle hooks do nothing here.
        /// </summary>
        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }
    }
}
