/*
 * Backs a test screen for a pair of hearing instruments. It exposes each side's connection state,
 * microphone and device volumes, selected program details and enabling flags for binding, and it
 * turns view commands into writes on the instruments. The constructor attaches to the hearing
 * model's current hearing system, subscribing to property changes on both instruments and on every
 * program they hold, and it re-attaches whenever the model reports a new system. Those change
 * events become RaisePropertyChanged calls for each derived property of the affected side, so the
 * getters compute fresh values instead of caching them. RSSI events are handled only between
 * BecomeActive and BecomeInactive, and Dispose releases every handler. A firmware update command
 * gets update data either from the cloud or from an embedded JSON resource, then applies it to the
 * left instrument while forwarding progress through an observer.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Platform.Core;
using MvvmCross.Localization;
using MvvmCross.Platform;
using MvvmCross.Core.ViewModels;
using Model;
using Cloud;
using System.Collections.Generic;
using Resources;
using Persistence;
using ReSound.XPlatform.CloudAgentMobile;
using ReSound.XPlatform.Common;
using ReSound.XPlatform.CloudAgentMobile.Models;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.Helpers;
using BLE.HI;
using ReSound.XPlatform.CommonDataFormatAPI;
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using System.ComponentModel;
using System.Reflection;
using Common;
using Newtonsoft.Json;
using System.Linq;
using ReSound.XPlatform.CloudCommonData;
using System.IO;

namespace Gandalf.ViewModels
{
    /// <summary>
    /// Every getter and command reads the hearingSystem, hiLeft and hiRight fields, so those three
    /// must be replaced together, and only AttachToHearingSystem does that.
    /// </summary>
    public class TestVolumeViewModel : MvxViewModel, IDisposable
    {
        /// <summary>
        /// User-setting keys under which the cloud device ID and the last remote firmware update ID
        /// are kept between runs. UpdateFirmware reads both keys and writes the device ID after it
        /// registers, while GetFirmwareUpdateData writes the update ID.
        /// </summary>
        private const string DeviceIdSettingKey = "test.volume.viewmodel.device.id";
        private const string RFUIdSettingKey = "test.volume.viewmodel.rfu.id";

        private readonly IPersistenceManager persistenceManager;
        private readonly IHearingModel hearingModel;
        /// <summary>
        /// Set only in AttachToHearingSystem, together with hiLeft and hiRight, which hold that
        /// system's HILeft and HIRight as they were at attach time. StopSubscriptions depends on
        /// these fields still naming the old instruments when a new system arrives.
        /// </summary>
        private IHearingSystem hearingSystem;
        private IHearingInstrument hiLeft;
        private IHearingInstrument hiRight;

        private readonly IFirmwareUpdateManager firmwareUpdateManager;
        /// <summary>
        /// Non-null only while an update is being applied. The three progress getters at the end
        /// return fixed fallback values when it is null.
        /// </summary>
        private FirmwareUpdateProgressObserver firmwareUpdateProgressObserver;
        /// <summary>
        /// Loaded from the persisted setting at the start of a cloud update and replaced by the
        /// registration response. Every cloud call made during the update passes it along.
        /// </summary>
        private string deviceID;
        private string rfuId;

        /// <summary>
        /// Language tag sent with the device registration, consent lookup and consent submission
        /// calls.
        /// </summary>
        private const string language = "EN-US";

        #region Commands
        public MvxCommand OnDemoModeSwitchToggleCommand { get; private set; }
        public MvxCommand OnResetMicrophoneVolumeCommand { get; private set; }
        public MvxCommand OnResetDeviceVolumeCommand { get; private set; }
        public MvxCommand<HearingInstrumentSide> OnToggleMuteMicrophoneVolumeCommand { get; private set; }
        public MvxCommand<HearingInstrumentSide> OnToggleMuteDeviceVolumeCommand { get; private set; }
        public MvxCommand<float> OnCurrentMicrophoneLeftVolumeSliderChangedCommand { get; private set; }
        public MvxCommand<float> OnCurrentMicrophoneRightVolumeSliderChangedCommand { get; private set; }
        public MvxCommand<float> OnCurrentDeviceLeftVolumeSliderChangedCommand { get; private set; }
        public MvxCommand<float> OnCurrentDeviceRightVolumeSliderChangedCommand { get; private set; }
        public MvxCommand OnResetToFittedValuesCommand { get; private set; }
        public MvxCommand<Int32> OnSelectedProgramChangedCommand { get; private set; }
        public MvxCommand OnFirmwareUpdateCommand { get; private set; }
        #endregion

        #region properties
        /// <summary>
        /// Reads the value straight from the hearing model. HearingModelPropertyChanged passes on
        /// the model's DemoMode change, so bindings to this property update.
        /// </summary>
        public Boolean DemoMode
        {
            get { return hearingModel.DemoMode; }
        }

        /// <summary>
        /// Fixed attenuation bounds exposed to the view. No code in this class checks a volume
        /// against them.
        /// </summary>
        public Byte MinAttenuation
        {
            get { return 0x01; }
        }

        public Byte MaxAttenuation
        {
            get { return 0xFF; }
        }

        /// <summary>
        /// Returns the cached instrument. This property is re-raised whenever any watched property
        /// of the left instrument changes, so views bound to nested properties such as volumes read
        /// them again.
        /// </summary>
        public IHearingInstrument Left
        {
            get { return hiLeft; }
        }

        public IHearingInstrument Right
        {
            get { return hiRight; }
        }

        #region Connecting / Connected
        public Boolean AnyConnectedHIs
        {
            get { return hearingSystem.AnyConnectedHearingInstruments(); }
        }
        /// <summary>
        /// These read the hearing system's current instrument state on every call. They are
        /// refreshed only by the RaisePropertyChanged calls in HearingInstrumentPropertyChanged.
        /// </summary>
        public Boolean ConnectingLeft
        {
            get { return hearingSystem.HILeft.State == HearingInstrumentState.Connecting; }
        }
        public Boolean ConnectingRight
        {
            get { return hearingSystem.HIRight.State == HearingInstrumentState.Connecting; }
        }
        public Boolean ConnectedLeft
        {
            get { return hearingSystem.HILeft.State == HearingInstrumentState.Connected; }
        }
        public Boolean ConnectedRight
        {
            get { return hearingSystem.HIRight.State == HearingInstrumentState.Connected; }
        }
        #endregion

        #region Microphone Volume
        /// <summary>
        /// Compares both sides even when only one instrument is connected. Example: left at its
        /// default, right changed, left connected gives true; both at their defaults gives false
        /// whatever the connection state.
        /// </summary>
        public Boolean ResetMicrophoneVolumeAllowed
        {
            // Allow if any connected & if not both microphone volumes are at the default value
            get { return AnyConnectedHIs && (hiLeft.MicrophoneVolume != hiLeft.DefaultMicrophoneVolume || hiRight.MicrophoneVolume != hiRight.DefaultMicrophoneVolume); }
        }

        /// <summary>
        /// Adjustment needs the instrument in the Connected state and its microphone unmuted.
        /// Muting therefore disables the slider until the mute is toggled off again.
        /// </summary>
        private Boolean MicrophoneVolumeAdjustmentAllowed(IHearingInstrument hearingInstrument)
        {
            return hearingInstrument.State == HearingInstrumentState.Connected && !hearingInstrument.MicrophoneVolume.Muted;
        }

        public Boolean MicrophoneVolumeAdjustmentAllowedLeft
        {
            get { return MicrophoneVolumeAdjustmentAllowed(Left); }
        }

        public Boolean MicrophoneVolumeAdjustmentAllowedRight
        {
            get { return MicrophoneVolumeAdjustmentAllowed(Right); }
        }
        #endregion

        #region Device Volume Stuff
        public Boolean AnyConnectedDevices
        {
            get { return hearingSystem.AnyConnectedDevices(); }
        }
        /// <summary>
        /// Built like ResetMicrophoneVolumeAllowed, but it compares device volumes. It still
        /// requires a connected instrument rather than a connected device.
        /// </summary>
        public Boolean ResetDeviceVolumeAllowed
        {
            // Allow if any connected & if not both device volumes are at the default value
            get { return AnyConnectedHIs && (hiLeft.DeviceVolume != hiLeft.DefaultDeviceVolume || hiRight.DeviceVolume != hiRight.DefaultDeviceVolume); }
        }

        /// <summary>
        /// Unlike the microphone check, this uses IsDeviceConnected instead of the instrument's own
        /// state. It also returns false while the device volume is muted.
        /// </summary>
        private Boolean DeviceVolumeAdjustmentAllowed(IHearingInstrument hearingInstrument)
        {
            return hearingInstrument.IsDeviceConnected && !hearingInstrument.DeviceVolume.Muted;
        }

        public Boolean DeviceVolumeAdjustmentAllowedLeft
        {
            get { return DeviceVolumeAdjustmentAllowed(Left); }
        }

        public Boolean DeviceVolumeAdjustmentAllowedRight
        {
            get { return DeviceVolumeAdjustmentAllowed(Right); }
        }
        #endregion

        /// <summary>
        /// Returns true only when all three hold: the system is fully connected, the two binaural
        /// sides share a selected program, and at least one connected instrument differs from its
        /// defaults or fitted values.
        /// </summary>
        public Boolean ResetToFittedValuesAllowed
        {
            get
            {
                // Indicate if it's possible to reset to fitted values so long as there's something to reset
                // and there's no obvious reason why it cannot be done:
                // - For binaural, must be fully connected and if restoring program for one, the restoration
                // must be possible because selected programs are the same.

                // First test for fully connected
                if (!hearingSystem.HearingSystemFullyConnected())
                    return false;

                // Test for restoration allowed if fully connected binaural
                if (hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural)
                {
                    // Note, if it's binaural, then fully connected so both sides will be included
                    if (hiLeft.SelectedProgramIndex != hiRight.SelectedProgramIndex)
                        return false;
                }

                // Inspect whether anything to reset; cause we can still reset even if left/right selected programs did not match
                Boolean reset = true;
                // The reset flag starts as "nothing to reset". It is cleared by any connected
                // instrument whose microphone or device volume differs from its default, or whose
                // selected program is away from its fitted values. Example: both instruments at
                // their defaults and fitted gives reset true and a result of false; one moved
                // microphone volume gives a result of true.
                foreach (IHearingInstrument hi in hearingSystem.GetConnectedHearingInstruments())
                {
                    if (hi.MicrophoneVolume != hi.DefaultMicrophoneVolume || hi.DeviceVolume != hi.DefaultDeviceVolume)
                        reset = false;
                    if (!hi.IsSelectedProgramAtFittedValues())
                        reset = false;
                }

                // And finally whether allowed to perform restoration
                return !reset;
            }
        }

        public Boolean ProgramSelectionAllowed
        {
            // Allow if any connected
            get { return AnyConnectedHIs; }
        }

        /// <summary>
        /// Maps the paired instruments' shared selected program to a picker index that leaves out
        /// the auto slots. It returns -1 when no single non-auto program can be shown.
        /// </summary>
        public Int32 SelectedProgramIndexUnified
        {
            get
            {
                // If there are any paired HIs, then process accordingly based on configuration
                if (hearingSystem.AnyPairedHearingInstruments())
                {
                    // Get the number of paired HIs
                    IReadOnlyList<IHearingInstrument> pairedHearingInstruments = hearingSystem.GetPairedHearingInstruments();
                    // When both paired instruments have different selections, no single picker
                    // entry fits, so nothing is shown as selected.
                    if (pairedHearingInstruments.Count == 2)
                    {
                        // Although both are paired, the program selected might be different; for the case where
                        // paired different program select indexes apply, for the purposes here, nothing is to be indicated
                        // as selected
                        if (hiLeft.SelectedProgramIndex != hiRight.SelectedProgramIndex)
                        {
                            return -1;
                        }
                    }

                    // Simply pick the first and work from there, knowing the rule that if more than one, then
                    // the selected index is the same regardless
                    IHearingInstrument pairedHearingInstrument = hearingSystem.GetPairedHearingInstrument();
                    // Either paired instrument gives the same answer here, because different
                    // selections have already returned -1. Example of the mapping below: index 3
                    // stays 3, index 6 becomes 4 and index 7 becomes 5. This is the inverse of the
                    // mapping in OnSelectedProgramChanged.
                    ProgramIndex selectedProgramIndex = pairedHearingInstrument.SelectedProgramIndex;

                    // If it was auto program, then for all for the purposes here, nothing is to be indicated as selected
                    if (pairedHearingInstrument.GetSelectedProgram().IsAutoProgram)
                    {
                        // The picker has no entry for an auto program, so -1 leaves it without a
                        // selection.
                        return -1;
                    }

                    // Concerning return value, need to ensure index of selected program does not include auto, which occurs at 4, which must
                    // be subtracted by 2 (two auto at index 4 & 5) if above 4

                    return (Int32)selectedProgramIndex < 4 ? (Int32)selectedProgramIndex : (Int32)selectedProgramIndex - 2;
                }

                // If anything else, then for the purposes here, nothing is to be indicated as selected
                return -1;
            }
        }

        /// <summary>
        /// Looks up the instrument's currently selected program on every read.
        /// ProgramPropertyChanged re-raises both sides, because any program change might belong to
        /// the selected one.
        /// </summary>
        private static UInt32 ProgramEnvironmentId(IHearingInstrument hearingInstrument)
        {
            return hearingInstrument.GetProgramForIndex(hearingInstrument.SelectedProgramIndex).UnifiedEnvironmentId;
        }

        public UInt32 ProgramEnvironmentIdLeft
        {
            get { return ProgramEnvironmentId(Left); }
        }

        public UInt32 ProgramEnvironmentIdRight
        {
            get { return ProgramEnvironmentId(Right); }
        }

        /// <summary>
        /// Converts the selected program's input mode to its byte value for binding, and does the
        /// lookup again on each read like the other program getters.
        /// </summary>
        public Byte ProgramInputMode(IHearingInstrument hearingInstrument)
        {
            return (Byte)hearingInstrument.GetProgramForIndex(hearingInstrument.SelectedProgramIndex).InputMode;
        }

        public Byte ProgramInputModeLeft
        {
            get { return ProgramInputMode(Left); }
        }

        public Byte ProgramInputModeRight
        {
            get { return ProgramInputMode(Right); }
        }

        /// <summary>
        /// Returns the selected program's name. It is re-raised when the selected index changes or
        /// when any program reports a name change.
        /// </summary>
        private static String ProgramName(IHearingInstrument hearingInstrument)
        {
            return hearingInstrument.GetProgramForIndex(hearingInstrument.SelectedProgramIndex).Name;
        }

        public String ProgramNameLeft
        {
            get { return ProgramName(Left); }
        }

        public String ProgramNameRight
        {
            get { return ProgramName(Right); }
        }

        /// <summary>
        /// Converts the selected program's category to its byte value. It is refreshed on the same
        /// events as the name and input mode.
        /// </summary>
        private static Byte ProgramCategory(IHearingInstrument hearingInstrument)
        {
            return (Byte)hearingInstrument.GetProgramForIndex(hearingInstrument.SelectedProgramIndex).Category;
        }

        public Byte ProgramCategoryLeft
        {
            get { return ProgramCategory(Left); }
        }

        public Byte ProgramCategoryRight
        {
            get { return ProgramCategory(Right); }
        }

        /// <summary>
        /// UpdateFirmware checks the same conditions again before it starts, because the command is
        /// created without a can-execute check and can run whatever this flag says.
        /// </summary>
        public Boolean FirmwareUpdateAllowed
        {
            get
            {
                // Allowed only when not in demo mode, and for:
                // - Mono, with left or right hearing instrument paired (and connected)
                // - Binaural, with both left and right hearing instruments paired (and connected) 
                // and no ongoing firmware update
                if (hearingModel.DemoMode)
                    return false;

                // Must be configured appropriately and not have an ongoing firmware update
                if (hearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.Binaural && hearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.MonauralLeft && hearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.MonauralRight)
                    return false;

                // Only the left instrument's state is tested, so the left instrument must be
                // Connected. The update itself is applied to the left instrument's HIID.
                if ((hearingSystem.HILeft.State != HearingInstrumentState.Connected && hearingSystem.HILeft.State != HearingInstrumentState.Connected) || OngoingFirmwareUpdate)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Asks the manager on every read. FirmwareUpdateProgressObserverPropertyChanged re-raises
        /// it as progress arrives, so bound views see the update start and finish.
        /// </summary>
        public Boolean OngoingFirmwareUpdate
        {
            get { return firmwareUpdateManager.OngoingFirmwareUpdate (); }
        }

        #endregion

        #region Lifecycle
        /// <summary>
        /// Starts RSSI forwarding and re-raises ResetToFittedValuesAllowed so the view evaluates it
        /// again when it becomes active. Each call must be paired with BecomeInactive: two calls
        /// without one in between add OnRSSIUpdate twice, and every RSSI event is then handled
        /// twice.
        /// </summary>
        public void BecomeActive()
        {
            StartSubscriptions();

            RaisePropertyChanged(() => ResetToFittedValuesAllowed);
        }

        /// <summary>
        /// Stops only the RSSI forwarding. Instrument and program property handlers stay attached
        /// until Dispose or until the hearing system changes.
        /// </summary>
        public void BecomeInactive()
        {
            StopSubscriptions();
        }
        #endregion

        #region Constructor & deconstructor
        /// <summary>
        /// Binds each command to its private handler, subscribes to the hearing model and attaches
        /// to its current system. RSSI forwarding is not started here; BecomeActive starts it.
        /// </summary>
        public TestVolumeViewModel(IHearingModel hearingModel, IPersistenceManager persistenceManager, IFirmwareUpdateManager firmwareUpdateManager)  
        {
            this.hearingModel = hearingModel;
            this.persistenceManager = persistenceManager;
            this.firmwareUpdateManager = firmwareUpdateManager;

            this.OnDemoModeSwitchToggleCommand = new MvxCommand(() => OnDemoModeSwitchToggle());
            this.OnResetMicrophoneVolumeCommand = new MvxCommand(() => OnResetMicrophoneVolume());
            this.OnResetDeviceVolumeCommand = new MvxCommand(() => OnResetDeviceVolume());
            this.OnToggleMuteMicrophoneVolumeCommand = new MvxCommand<HearingInstrumentSide>((hearingSide) => OnToggleMuteMicrophoneVolume(hearingSide));
            this.OnToggleMuteDeviceVolumeCommand = new MvxCommand<HearingInstrumentSide>((hearingSide) => OnToggleMuteDeviceVolume(hearingSide));
            this.OnCurrentMicrophoneLeftVolumeSliderChangedCommand = new MvxCommand<float>((value) => OnCurrentMicrophoneLeftVolumeSliderChanged(value));
            this.OnCurrentMicrophoneRightVolumeSliderChangedCommand = new MvxCommand<float>((value) => OnCurrentMicrophoneRightVolumeSliderChanged(value));
            this.OnCurrentDeviceLeftVolumeSliderChangedCommand = new MvxCommand<float>((value) => OnCurrentDeviceLeftVolumeSliderChanged(value));
            this.OnCurrentDeviceRightVolumeSliderChangedCommand = new MvxCommand<float>((value) => OnCurrentDeviceRightVolumeSliderChanged(value));
            this.OnResetToFittedValuesCommand = new MvxCommand(() => OnResetToFittedValues());
            this.OnSelectedProgramChangedCommand = new MvxCommand<Int32>((value) => OnSelectedProgramChanged(value));
            // The async lambda has no caller that awaits it, so OnFirmwareUpdate catches every
            // exception inside itself.
            this.OnFirmwareUpdateCommand = new MvxCommand(async () => await OnFirmwareUpdate ());
            // This handler is removed only in Dispose.
            hearingModel.PropertyChanged += HearingModelPropertyChanged;

            // To address a case of:  What happens if we are paired to two HIs, and the dongle is replaced?
            hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem) =>
                {
                    // The order matters. StopSubscriptions runs while hiLeft and hiRight still
                    // refer to the old instruments, so the RSSI handlers are removed from them
                    // before AttachToHearingSystem overwrites the fields. StartSubscriptions then
                    // adds the handlers to the new pair.
                    StopSubscriptions();
                    DetachFromHearingSystem(oldHearingSystem);
                    AttachToHearingSystem(newHearingSystem);
                    StartSubscriptions();
                };
            // Attaches to the system that is current at construction. This also raises every
            // property once.
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization. It
        /// removes the RSSI, instrument and program handlers from the current system.
        /// </summary>
        ~TestVolumeViewModel()
        {
            StopSubscriptions();
            DetachFromHearingSystem(hearingSystem);
        }

        /// <summary>
        /// Holds the exact delegate added in the constructor so Dispose can remove it. A newly
        /// written lambda would not match it and would remove nothing.
        /// </summary>
        CurrentHearingSystemChanged hearingSystemChanged;

        /// <summary>
        /// The page's view disposes it when the page is closed: the model's and the instruments'
        /// handlers are released then, as they keep the finalizer from ever running.
        /// </summary>
        public void Dispose()
        {
            // Removes the model-level handlers first, then the RSSI, instrument and program
            // handlers of whichever system is current.
            hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
            hearingModel.PropertyChanged -= HearingModelPropertyChanged;
            StopSubscriptions();
            DetachFromHearingSystem(hearingSystem);
            // All handlers are already released, so the finalizer would only repeat that work.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Subscriptions
        /// <summary>
        /// Replaces the cached system and both instruments, then subscribes to each instrument and
        /// to every program listed in its AllPrograms at this moment.
        /// </summary>
        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            hiLeft = hearingSystem.HILeft;
            hiRight = hearingSystem.HIRight;

            hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
            foreach (IProgram program in hiLeft.AllPrograms)
            {
                program.PropertyChanged += ProgramPropertyChanged;
            }
            hiRight.PropertyChanged += HearingInstrumentPropertyChanged;
            foreach (IProgram program in hiRight.AllPrograms)
            {
                program.PropertyChanged += ProgramPropertyChanged;
            }

            // Signals a change to all properties at once. Every getter now reads a different
            // system, so bindings must evaluate all of them again.
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Works from the passed system's own HILeft and HIRight rather than the cached fields. It
        /// mirrors AttachToHearingSystem handler for handler.
        /// </summary>
        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
            foreach (IProgram program in oldHearingSystem.HILeft.AllPrograms)
            {
                program.PropertyChanged -= ProgramPropertyChanged;
            }
            oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
            foreach (IProgram program in oldHearingSystem.HIRight.AllPrograms)
            {
                program.PropertyChanged -= ProgramPropertyChanged;
            }
        }

        /// <summary>
        /// RSSI events are kept apart from the property handlers so that they can follow the view's
        /// active state.
        /// </summary>
        private void StartSubscriptions()
        {
            hiLeft.RSSIUpdated += OnRSSIUpdate;
            hiRight.RSSIUpdated += OnRSSIUpdate;
        }

        /// <summary>
        /// Removing a handler that was never added has no effect on a C# event, so calling this
        /// while already stopped changes nothing.
        /// </summary>
        private void StopSubscriptions()
        {
            hiLeft.RSSIUpdated -= OnRSSIUpdate;
            hiRight.RSSIUpdated -= OnRSSIUpdate;
        }

        /// <summary>
        /// FirmwareUpdateAllowed is raised along with DemoMode because demo mode alone makes an
        /// update disallowed.
        /// </summary>
        private void HearingModelPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingModel.DemoMode))
            {
                RaisePropertyChanged(() => DemoMode);
                RaisePropertyChanged(() => FirmwareUpdateAllowed);
            }
        }

        /// <summary>
        /// Passes through only the instrument properties that feed this class's getters. For each
        /// one, it re-raises every derived property of the sender's side, including the shared ones
        /// such as ResetToFittedValuesAllowed and SelectedProgramIndexUnified. A sender whose Side
        /// is not Left is treated as the right instrument.
        /// </summary>
        private void HearingInstrumentPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // The sender is usually the instrument raising the event, but OnSelectedProgramChanged
            // also calls this method directly with an instrument.
            IHearingInstrument hi = sender as IHearingInstrument;
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.ConnectingProgress) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.BatteryLevel) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.MicrophoneVolume) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.DeviceVolume) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsDeviceConnected) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.GainInfo) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.SelectedProgramIndex))
            {
                // Whatever changes, RaisePropertyChanged for left or right as appropriate

                if (hi.Side == HearingInstrumentSide.Left)
                {
                    RaisePropertyChanged(() => Left);
                    RaisePropertyChanged(() => AnyConnectedHIs);
                    RaisePropertyChanged(() => ConnectingLeft);
                    RaisePropertyChanged(() => ConnectedLeft);
                    RaisePropertyChanged(() => AnyConnectedHIs);
                    RaisePropertyChanged(() => ResetMicrophoneVolumeAllowed);
                    RaisePropertyChanged(() => MicrophoneVolumeAdjustmentAllowedLeft);
                    RaisePropertyChanged(() => AnyConnectedDevices);
                    RaisePropertyChanged(() => ResetDeviceVolumeAllowed);
                    RaisePropertyChanged(() => DeviceVolumeAdjustmentAllowedLeft);
                    RaisePropertyChanged(() => ResetToFittedValuesAllowed);
                    RaisePropertyChanged(() => ProgramSelectionAllowed);
                    RaisePropertyChanged(() => SelectedProgramIndexUnified);
                    RaisePropertyChanged(() => ProgramEnvironmentIdLeft);
                    RaisePropertyChanged(() => ProgramInputModeLeft);
                    RaisePropertyChanged(() => ProgramNameLeft);
                    RaisePropertyChanged(() => ProgramCategoryLeft);
                    RaisePropertyChanged(() => FirmwareUpdateAllowed);
                }
                else
                {
                    RaisePropertyChanged(() => Right);
                    RaisePropertyChanged(() => AnyConnectedHIs);
                    RaisePropertyChanged(() => ConnectingRight);
                    RaisePropertyChanged(() => ConnectedRight);
                    RaisePropertyChanged(() => ResetMicrophoneVolumeAllowed);
                    RaisePropertyChanged(() => MicrophoneVolumeAdjustmentAllowedRight);
                    RaisePropertyChanged(() => AnyConnectedDevices);
                    RaisePropertyChanged(() => ResetDeviceVolumeAllowed);
                    RaisePropertyChanged(() => DeviceVolumeAdjustmentAllowedRight);
                    RaisePropertyChanged(() => ResetToFittedValuesAllowed);
                    RaisePropertyChanged(() => ProgramSelectionAllowed);
                    RaisePropertyChanged(() => SelectedProgramIndexUnified);
                    RaisePropertyChanged(() => ProgramEnvironmentIdRight);
                    RaisePropertyChanged(() => ProgramInputModeRight);
                    RaisePropertyChanged(() => ProgramNameRight);
                    RaisePropertyChanged(() => ProgramCategoryRight);
                    RaisePropertyChanged(() => FirmwareUpdateAllowed);
                }
            }
        }

        /// <summary>
        /// A program does not expose a side here, so each watched change re-raises both sides'
        /// properties. A change to a program that is not selected only causes a read that returns
        /// the same value.
        /// </summary>
        private void ProgramPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            IProgram program = sender as IProgram;
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => program.UnifiedEnvironmentId))
            {
                RaisePropertyChanged(() => ProgramEnvironmentIdLeft);
                RaisePropertyChanged(() => ProgramEnvironmentIdRight);
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => program.InputMode))
            {
                RaisePropertyChanged(() => ProgramInputModeLeft);
                RaisePropertyChanged(() => ProgramInputModeRight);
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => program.Name))
            {
                RaisePropertyChanged(() => ProgramNameLeft);
                RaisePropertyChanged(() => ProgramNameRight);
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => program.Category))
            {
                RaisePropertyChanged(() => ProgramCategoryLeft);
                RaisePropertyChanged(() => ProgramCategoryRight);
            }
        }

        /// <summary>
        /// Holds the latest RSSI reading per side. Only OnRSSIUpdate writes them, and they stay at
        /// their default until the first event for that side arrives.
        /// </summary>
        public RSSIInfo RSSILeft{ get; set; }
        public RSSIInfo RSSIRight{ get; set; }

        /// <summary>
        /// Stores the reading under the sender's side and raises only that side's property. Any
        /// side other than Left is stored as Right.
        /// </summary>
        private void OnRSSIUpdate(object sender, RSSIUpdatedEventArgs e)
        {
            var hi = sender as IHearingInstrument;

            if (hi.Side == HearingInstrumentSide.Left)
            {
                RSSILeft = e.RSSIInfo;
                RaisePropertyChanged(() => RSSILeft);
            }
            else
            {
                RSSIRight = e.RSSIInfo;
                RaisePropertyChanged(() => RSSIRight);
            }
        }
        #endregion

        #region Command Implementations
        /// <summary>
        /// Only flips the model's flag. The model's PropertyChanged then reaches
        /// HearingModelPropertyChanged, which refreshes DemoMode and FirmwareUpdateAllowed.
        /// </summary>
        private void OnDemoModeSwitchToggle()
        {
            hearingModel.DemoMode = !hearingModel.DemoMode;
        }

        /// <summary>
        /// Resets only paired instruments. It assigns the whole default Volume, so the mute state
        /// also becomes whatever the default holds.
        /// </summary>
        private void OnResetMicrophoneVolume()
        {
            foreach (IHearingInstrument hearingInstrument in hearingSystem.GetPairedHearingInstruments())
                hearingInstrument.MicrophoneVolume = hearingInstrument.DefaultMicrophoneVolume;
        }

        /// <summary>
        /// Same as the microphone reset, but for device volume, and likewise limited to paired
        /// instruments.
        /// </summary>
        private void OnResetDeviceVolume()
        {
            foreach (IHearingInstrument hearingInstrument in hearingSystem.GetPairedHearingInstruments())
                hearingInstrument.DeviceVolume = hearingInstrument.DefaultDeviceVolume;
        }

        /// <summary>
        /// Reads the side's Volume, flips Muted and assigns the whole Volume back through the
        /// setter. The instrument takes the change there, and HearingInstrumentPropertyChanged
        /// refreshes the adjustment flags when the instrument reports MicrophoneVolume.
        /// </summary>
        private void OnToggleMuteMicrophoneVolume(HearingInstrumentSide hearingSide)
        {
            IHearingInstrument hearingInstrument = hearingSide == HearingInstrumentSide.Left ? hiLeft : hiRight;
            Volume volume = hearingInstrument.MicrophoneVolume;
            volume.Muted = !volume.Muted;
            hearingInstrument.MicrophoneVolume = volume;
        }

        /// <summary>
        /// Same read, flip and write-back as the microphone toggle, applied to the device volume of
        /// the chosen side.
        /// </summary>
        private void OnToggleMuteDeviceVolume(HearingInstrumentSide hearingSide)
        {
            IHearingInstrument hearingInstrument = hearingSide == HearingInstrumentSide.Left ? hiLeft : hiRight;
            Volume volume = hearingInstrument.DeviceVolume;
            volume.Muted = !volume.Muted;
            hearingInstrument.DeviceVolume = volume;
        }

        /// <summary>
        /// Casting the float slider value to byte drops any fraction, so 127.9 becomes 127. The
        /// mute flag carried in the Volume is written back unchanged.
        /// </summary>
        private void OnCurrentMicrophoneLeftVolumeSliderChanged(float value)
        {
            Volume volume = hiLeft.MicrophoneVolume;
            volume.CurrentVolume = (byte)value;
            hiLeft.MicrophoneVolume = volume;
        }

        private void OnCurrentMicrophoneRightVolumeSliderChanged(float value)
        {
            Volume volume = hiRight.MicrophoneVolume;
            volume.CurrentVolume = (byte)value;
            hiRight.MicrophoneVolume = volume;
        }

        /// <summary>
        /// Same pattern as the microphone sliders, but writes the device volume. Only CurrentVolume
        /// changes and the mute flag is kept.
        /// </summary>
        private void OnCurrentDeviceLeftVolumeSliderChanged(float value)
        {
            Volume volume = hiLeft.DeviceVolume;
            volume.CurrentVolume = (byte)value;
            hiLeft.DeviceVolume = volume;
        }

        private void OnCurrentDeviceRightVolumeSliderChanged(float value)
        {
            Volume volume = hiRight.DeviceVolume;
            volume.CurrentVolume = (byte)value;
            hiRight.DeviceVolume = volume;
        }

        /// <summary>
        /// Writes a volume only where it differs from its default, which skips writes that would
        /// change nothing. It then resets the selected program of every connected instrument and
        /// raises ResetToFittedValuesAllowed explicitly afterwards.
        /// </summary>
        private void OnResetToFittedValues()
        {
            foreach (IHearingInstrument hearingInstrument in hearingSystem.GetConnectedHearingInstruments())
            {
                if (hearingInstrument.MicrophoneVolume != hearingInstrument.DefaultMicrophoneVolume)
                {
                    hearingInstrument.MicrophoneVolume = hearingInstrument.DefaultMicrophoneVolume;
                }
                if (hearingInstrument.DeviceVolume != hearingInstrument.DefaultDeviceVolume)
                {
                    hearingInstrument.DeviceVolume = hearingInstrument.DefaultDeviceVolume;
                }

                hearingInstrument.ResetSelectedProgramToFittedValues(true);
            }

            RaisePropertyChanged(() => ResetToFittedValuesAllowed);
        }

        /// <summary>
        /// Maps the picker value back to a program index that steps over the two auto slots: value
        /// 3 stays 3 and value 4 becomes 6. The same index is then applied to every paired
        /// instrument.
        /// </summary>
        private void OnSelectedProgramChanged(Int32 value)
        {
            foreach (IHearingInstrument hearingInstrument in hearingSystem.GetPairedHearingInstruments())
            {
                ProgramIndex controlIndex;

                // - Need to ensure index of control index (e.g. pickval) does not include auto, which occurs at 4; so, if above 4, then + 2
                controlIndex = (ProgramIndex)(value < 4 ? value : value + 2);

                // AllPrograms is indexed directly by the program index, so it must have an entry
                // at that position. If the program is unavailable, the selection stays as it was,
                // and the handler is called by hand so bound views read
                // SelectedProgramIndexUnified again and the picker returns to the real selection.
                if (hearingInstrument.AllPrograms[(int)controlIndex].IsAvailable)
                {
                    hearingInstrument.SelectedProgramIndex = controlIndex;
                }
                else
                {
                    // Actually raise the event, in consideration of respond only when changed
                    HearingInstrumentPropertyChanged(hearingInstrument, new PropertyChangedEventArgs(PropertyUtility.GetPropertyName(() => hearingInstrument.SelectedProgramIndex)));
                }
            }
        }

        /// <summary>
        /// Any observer change refreshes all three progress values, together with
        /// OngoingFirmwareUpdate and FirmwareUpdateAllowed, which depend on whether an update is
        /// running.
        /// </summary>
        private void FirmwareUpdateProgressObserverPropertyChanged (Object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(() => FirmwareUpdatePhase);
            RaisePropertyChanged(() => OngoingFirmwareUpdate);
            RaisePropertyChanged(() => FirmwareUpdateAllowed);
            RaisePropertyChanged(() => FirmwareUpdatePercentageCompleted);
            RaisePropertyChanged(() => FirmwareUpdateEstimatedTimeToComplete);
        }

        /// <summary>
        /// Builds the cloud description of one instrument. The local variable is named for the left
        /// side, but it serves either side: EarSide is taken from hi.Side.
        /// </summary>
        private HearingInstrumentDataModel CreateHIDataModel(IHearingInstrument hi)
        {
            HearingInstrumentDataModel leftHIDataModel = new HearingInstrumentDataModel();
            // BitConverter.GetBytes uses the platform's byte order. The resize below keeps only
            // the first six bytes of the result.
            Byte[] btAddress = BitConverter.GetBytes(hi.Info.BluetoothAddress);
            //We need to adjust the array, so that it only contains six bytes, because the bluetooth address 
            Array.Resize(ref btAddress, 6);
            // Both the address bytes and the HIID bytes are sent to the cloud as Base64 strings.
            String btAddressAsBase64String = ConversionHelpers.GetBase64StringFromBytes(btAddress);
            String hiIdAsBase64String = ConversionHelpers.GetBase64StringFromBytes(hi.Info.HIID);

            leftHIDataModel.EarSide = hi.Side == HearingInstrumentSide.Left ? EarSide.Left : EarSide.Right;
            leftHIDataModel.BTAddress = btAddressAsBase64String;
            leftHIDataModel.HIID = hiIdAsBase64String;
            // The cloud brand id is 0x01 for Welnedor and 0x02 for any other brand.
            leftHIDataModel.BrandId = (Int16)(hi.Info.ProductInfo.Brand == ProductInformationBrand.Welnedor ? 0x01 : 0x02);
            leftHIDataModel.CustomerCode = 0;
            leftHIDataModel.DeviceName = "";
            leftHIDataModel.FirmwareVersion = hi.Info.FirmwareRevision;
            leftHIDataModel.IsRFUEnabled = hi.IsRFUEnabled;
            leftHIDataModel.IsRFTEnabled = hi.IsRFTEnabled;
            // The cloud model carries only the timestamp extracted from the last-fitted ID, not
            // the whole ID.
            leftHIDataModel.LastFittedID = LastFittedIDUtility.ExtractTimestampFromLastFittedID(hi.LastFittedId);

            return leftHIDataModel;
        }

        /// <summary>
        /// Registers this device with the instruments' models and a fixed device description. Null
        /// models are left out, so a one-sided call registers one instrument; the right model is
        /// added before the left. The returned ID replaces deviceID, and the caller persists it.
        /// </summary>
        private async Task RegisterMobileDevice(HearingInstrumentDataModel leftHIDataModel, HearingInstrumentDataModel rightHIDataModel)
        {
            MobileDeviceWithHearingInstruments deviceInfo = new MobileDeviceWithHearingInstruments
            {
                DeviceID = deviceID,
                Language = language,
                Manufacturer = "Samsung",
                OSVersion = "Android45",
                Platform = Platform.Android,
                PNSHandle = "12345678923456789",
                Model = "S5",
                DeviceType = "Phone",
            };

            deviceInfo.HearingInstruments = new List<HearingInstrumentDataModel>();
            if (rightHIDataModel != null)
                deviceInfo.HearingInstruments.Add(rightHIDataModel);
            if (leftHIDataModel != null)
                deviceInfo.HearingInstruments.Add(leftHIDataModel);

            deviceID = await CloudAgent.RegisterMobileDeviceAsync(deviceInfo);
        }

        /// <summary>
        /// Fetches the latest consent for this device and its instruments. If its status is neither
        /// Generated nor Given, it submits the consent as Generated, so a later call sees Generated
        /// and submits nothing.
        /// </summary>
        private async Task HandleConsent(HearingInstrumentDataModel leftHIDataModel, HearingInstrumentDataModel rightHIDataModel)
        {
            var consentModel = await CloudAgent.GetLatestConsentAsync(language, rightHIDataModel, leftHIDataModel, deviceID);

            if (consentModel.Status != ConsentStatus.Generated && consentModel.Status != ConsentStatus.Given)
            {
                await CloudAgent.SubmitPatientConsent("", consentModel.ConsentID, ConsentStatus.Generated, rightHIDataModel, leftHIDataModel, deviceID, language, "");
            }
        }

        /// <summary>
        /// Places the model on its own ear side and leaves the other side null. It then asks the
        /// cloud for this instrument's remote update statuses.
        /// </summary>
        private async Task<FirmwareUpdateData> GetFirmwareUpdateData(HearingInstrumentDataModel hiDataModel)
        {
            HearingInstrumentDataModel leftHIDataModel = null;
            HearingInstrumentDataModel rightHIDataModel = null;

            if (hiDataModel.EarSide == EarSide.Left)
                leftHIDataModel = hiDataModel;
            else
                rightHIDataModel = hiDataModel;

            IReadOnlyList<RemoteFirmwareUpdateDataModel> rfuHIStatus = await CloudAgent.GetRFUHIStatusAsync(rightHIDataModel, leftHIDataModel, deviceID);

            // The first firmware-update status is used. Its ID goes into rfuId and is persisted so
            // UpdateRfuStatusAsync can report against it, and its package is downloaded and
            // unpacked.
            foreach (var rfuHIStatusDataModel in rfuHIStatus)
            {
                if (rfuHIStatusDataModel.RFUType == RemotePackageDataTypeRFU.FirmwareUpdate)
                {
                    rfuId = rfuHIStatusDataModel.RFUID;
                    persistenceManager.SetUserSetting(RFUIdSettingKey, rfuId);

                    RemoteFirmwareUpdateDataModel rfuDataModel = await CloudAgent.DownloadRFUAsync(rfuId, rightHIDataModel, leftHIDataModel);

                    RemoteFirmwareUpdatePackage rfuPackage = new RemoteFirmwareUpdatePackage();
                    rfuPackage.DeSerializeData(rfuDataModel.PackageData);

                    // Returns the firmware data of the first content entry that both passes
                    // validation and has the firmware-update type. If no entry qualifies, the
                    // outer loop continues with the next status, and the method returns null when
                    // no status yields any data.
                    foreach (RemoteFirmwareUpdatePackageData rfuPackageData in rfuPackage.PackageContents)
                    {
                        FirmwareUpdatePackageData fuPackageData = Serializer.Deserialize<FirmwareUpdatePackageData>(rfuPackageData.PayLoadContent);

                        if (fuPackageData.IsRFUPackageDataValid())
                        {
                            if (rfuPackageData.RfuType == RemotePackageDataTypeRFU.FirmwareUpdate)
                            {
                                return fuPackageData.FirmwareData;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reports a status against the current rfuId, which GetFirmwareUpdateData must already
        /// have set or UpdateFirmware must have loaded from settings.
        /// </summary>
        private async Task UpdateRfuStatusAsync(HearingInstrumentDataModel hiDataModel, RemotePackageDataTypeRFU type, RFUStatus status)
        {
            var rfuStatus = new RemoteFirmwareUpdateDataModel
            {
                HearingInstrument = hiDataModel,
                RFUID = rfuId,
                RFUType = type,
                Status = status,
                TargetedFirmwareVersion = "",
            };

            await CloudAgent.UpdateRFUHIStatusAsync(rfuStatus);
        }

        private async Task UpdateFirmware()
        {
            // Repeats the conditions of FirmwareUpdateAllowed because the command itself does not
            // check them. If any condition fails, the method returns without doing anything.
            if (!hearingModel.DemoMode &&
                (hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural || hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralLeft || hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralRight) &&
                (hearingSystem.HILeft.State == HearingInstrumentState.Connected || hearingSystem.HILeft.State == HearingInstrumentState.Connected) &&
                !OngoingFirmwareUpdate)
            {
                IHearingInstrument hearingInstrument = hearingSystem.HILeft;

                FirmwareUpdateData firmwareUpdateData;
                // Only an instrument whose serial number equals this fixed value takes the cloud
                // path. Any other instrument uses the embedded data in the else branch.
                if (hearingSystem.HILeft.Info.SerialNumber == "1600805240")
                {
                    HearingInstrumentDataModel leftHIDataModel = CreateHIDataModel(hearingSystem.HILeft);
                    // The stored IDs are loaded again on every run. When no device ID is stored,
                    // the device is registered first and the new ID is persisted, so later runs
                    // skip registration.
                    deviceID = persistenceManager.GetUserSettingAsString(DeviceIdSettingKey);
                    rfuId = persistenceManager.GetUserSettingAsString(RFUIdSettingKey);

                    if (deviceID == "")
                    {
                        await RegisterMobileDevice(leftHIDataModel, null);
                        persistenceManager.SetUserSetting(DeviceIdSettingKey, deviceID);
                    }

                    // Consent is settled before update data is requested for the same device and
                    // instrument.
                    await HandleConsent(leftHIDataModel, null);

                    firmwareUpdateData = await GetFirmwareUpdateData(leftHIDataModel);
                }
                else
                {
                    // Reads an embedded JSON resource from the assembly that contains Strings. It
                    // is deserialized into the same FirmwareUpdateData type that the cloud path
                    // returns.
                    using (StreamReader sr = new StreamReader(typeof(Strings).GetTypeInfo().Assembly.GetManifestResourceStream("Resources.L674P674C40_OK.json")))
                    {
                        string fileAsString = sr.ReadToEnd();
                        firmwareUpdateData = Newtonsoft.Json.JsonConvert.DeserializeObject<FirmwareUpdateData>(fileAsString);
                    }
                }

                // A null value means the cloud offered no valid package, and nothing is applied.
                if (firmwareUpdateData != null)
                {
                    // The observer is created and hooked before the update starts, so progress
                    // changes reach FirmwareUpdateProgressObserverPropertyChanged while the apply
                    // runs.
                    firmwareUpdateProgressObserver = new FirmwareUpdateProgressObserver();
                    firmwareUpdateProgressObserver.PropertyChanged += FirmwareUpdateProgressObserverPropertyChanged;

                    try
                    {
                        // The update is addressed to the left instrument by its HIID.
                        await firmwareUpdateManager.ApplyFirmwareUpdateAsync(hearingSystem.HILeft.Info.HIID, firmwareUpdateData, firmwareUpdateProgressObserver);
                    }
                    catch (FirmwareUpdateException)
                    {
                        // Handle cases of specific; general, already logged so nothing else required
                    }

                    // Unhooked and cleared after the apply, whether it completed or a
                    // FirmwareUpdateException was caught. With the field null, the progress
                    // getters return their fallback values.
                    firmwareUpdateProgressObserver.PropertyChanged -= FirmwareUpdateProgressObserverPropertyChanged;
                    firmwareUpdateProgressObserver = null;

                    if (hearingSystem.HILeft.Info.SerialNumber == "1600805240")
                    {
                        HearingInstrumentDataModel leftHIDataModel = CreateHIDataModel(hearingSystem.HILeft);
                    }
                }
            }
        }

        private async Task OnFirmwareUpdate()
        {
            try
            {
                // Cloud calls, resource reading and the apply all run inside this call, so an
                // exception from any of them ends here.
                await UpdateFirmware();
            }
            catch (Exception)
            {
                // A failed cloud call leaves no update started, so nothing else is required here
            }
        }

        /// <summary>
        /// Falls back to the WritingChunks phase when no update is running.
        /// </summary>
        public FirmwareUpdateManagerFirmwareUpdatePhase FirmwareUpdatePhase
        {
            get { return firmwareUpdateProgressObserver != null ? firmwareUpdateProgressObserver.FirmwareUpdateProgress.Phase : FirmwareUpdateManagerFirmwareUpdatePhase.WritingChunks; }
        }

        public Double FirmwareUpdatePercentageCompleted
        {
            // Falls back to 1.0 when no update is running, and otherwise reports the observer's
            // latest value.
            get { return firmwareUpdateProgressObserver != null ? firmwareUpdateProgressObserver.FirmwareUpdateProgress.PercentageCompleted : 1.0; }
        }

        public Int32 FirmwareUpdateEstimatedTimeToComplete
        {
            // Falls back to 0 when no update is running, and otherwise reports the observer's
            // latest estimate.
            get { return firmwareUpdateProgressObserver != null ? firmwareUpdateProgressObserver.FirmwareUpdateProgress.EstimatedTimeToComplete : 0; }
        }
        #endregion
    }
}
