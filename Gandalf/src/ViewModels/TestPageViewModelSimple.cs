/*
 * Backs a test page that shows the left and right hearing instruments of the current hearing
 * system. In demo mode, its switches can force an instrument's connection state, battery level,
 * streaming device and accessory pairing. The constructor fetches the hearing model singleton,
 * attaches PropertyChanged handlers to both instruments of the current system and builds three
 * setting sections; whenever the model reports a new system, it re-attaches to that system.
 * Boolean properties read the instruments live, and changes to five instrument properties re-raise
 * every property. RSSI readings arrive through a separate event, subscribed by BecomeActive and
 * again after each system change, and removed by BecomeInactive. Commands reach the instruments by
 * casting them to the concrete HearingInstrument and calling its setters.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

using Model;
using Common;


namespace Gandalf.ViewModels
{
    /// <summary>
    /// Caches the two instruments in hiLeft and hiRight, so every computed property follows
    /// whichever hearing system was attached last.
    /// </summary>
    public class TestPageViewModelSimple: MvxViewModel, IDisposable
    {
        /// <summary>
        /// Fetched once in the constructor; it supplies DemoMode and the system-changed event.
        /// </summary>
        private IHearingModel hearingModel;
        /// <summary>
        /// The attached system; commands look up instruments through it, and Dispose and the
        /// finalizer detach from it.
        /// </summary>
        private IHearingSystem hearingSystem;
        /// <summary>
        /// Cached from hearingSystem.HILeft on attach; all Left properties and the RSSI
        /// subscriptions use this reference, so it must only be replaced after the old instrument's
        /// handlers are removed.
        /// </summary>
        private IHearingInstrument hiLeft;
        private IHearingInstrument hiRight;
        /// <summary>
        /// Last RSSI reading per side, stored by OnRSSIUpdate; it holds its type's default until
        /// the first update for that side and is not cleared on a system change.
        /// </summary>
        private RSSIInfo rssiInfoLeft;
        private RSSIInfo rssiInfoRight;

        /// <summary>
        /// These flags are computed on every read rather than stored, so RaiseAllPropertiesChanged
        /// is enough to make bindings pick up any instrument change.
        /// </summary>
        public bool DemoMode { get { return hearingModel.DemoMode; } }
        public bool HIStateNotUsedLeft { get { return hiLeft.State == HearingInstrumentState.NotUsed; } }
        public bool HIStateNotUsedRight { get { return hiRight.State == HearingInstrumentState.NotUsed; } }
        public bool HIStatePairedLeft { get { return hiLeft.State == HearingInstrumentState.Paired; } }
        public bool HIStatePairedRight { get { return hiRight.State == HearingInstrumentState.Paired; } }
        public bool HIStateConnectingLeft { get { return hiLeft.State == HearingInstrumentState.Connecting; } }
        public bool HIStateConnectingRight { get { return hiRight.State == HearingInstrumentState.Connecting; } }
        public bool HIStateConnectedLeft { get { return hiLeft.State == HearingInstrumentState.Connected; } }
        public bool HIStateConnectedRight { get { return hiRight.State == HearingInstrumentState.Connected; } }

        /// <summary>
        /// Demo mode together with a connected instrument enables the battery switch.
        /// </summary>
        public bool DemoModeHIConnectedLeft { get { return DemoMode && HIStateConnectedLeft; } }
        public bool DemoModeHIConnectedRight { get { return DemoMode && HIStateConnectedRight; } }

        /// <summary>
        /// A level of exactly 10 counts as full; ToggleBatteryStatus switches between 10 and a
        /// lower value.
        /// </summary>
        public bool BatteryLevelMaxLeft { get { return hiLeft.BatteryLevel == 10; } }
        public bool BatteryLevelMaxRight { get { return hiRight.BatteryLevel == 10; } }
        /// <summary>
        /// RSSI counts as available only outside demo mode and while the instrument is Connecting
        /// or Connected; otherwise GetRSSICurrentValuedB returns N/A.
        /// </summary>
        public bool RSSIAvailableLeft { get { return !DemoMode && (HIStateConnectingLeft || HIStateConnectedLeft); } }
        public bool RSSIAvailableRight { get { return !DemoMode && (HIStateConnectingRight || HIStateConnectedRight); } }
        public string RSSICurrentValuedBLeft { get { return GetRSSICurrentValuedB(HearingInstrumentSide.Left); } }
        public string RSSICurrentValuedBRight { get { return GetRSSICurrentValuedB(HearingInstrumentSide.Right); } }

        /// <summary>
        /// Adjusting the device needs demo mode, a connected instrument and a selected program of
        /// index First, Second or Third.
        /// </summary>
        public bool HasDeviceAdjustmentAllowedLeft { get { return DemoModeHIConnectedLeft && IsProgramWithConfigurableDevice(hiLeft.SelectedProgramIndex); } }
        public bool HasDeviceAdjustmentAllowedRight { get { return DemoModeHIConnectedRight && IsProgramWithConfigurableDevice(hiRight.SelectedProgramIndex); } }
        public bool HasDeviceLeft { get { return hiLeft.HasDevice; } }
        public bool HasDeviceRight { get { return hiRight.HasDevice; } }

        /// <summary>
        /// The device connection switch is enabled only for a connected demo instrument whose
        /// selected program is in the DeviceStreamer category.
        /// </summary>
        public bool DemoModeHIConnectedHasStreamerDeviceLeft { get { return DemoModeHIConnectedLeft && hiLeft.GetSelectedProgram().Category == ProgramCategory.DeviceStreamer; } }
        /// <summary>
        /// Reads the selected program's category on each access, so its value follows the category
        /// switched by ToggleHasDevice.
        /// </summary>
        public bool DemoModeHIConnectedHasStreamerDeviceRight { get { return DemoModeHIConnectedRight && hiRight.GetSelectedProgram().Category == ProgramCategory.DeviceStreamer; } }
        public bool IsDeviceConnectedLeft { get { return hiLeft.IsDeviceConnected; } }
        public bool IsDeviceConnectedRight { get { return hiRight.IsDeviceConnected; } }

        /// <summary>
        /// IsRemoteControlPaired and IsBTBPaired are among the names watched by
        /// HearingInstrumentPropertyChanged, which is how their toggles reach the view without an
        /// explicit raise here.
        /// </summary>
        public bool IsRemoteControlPairedLeft { get { return hiLeft.IsRemoteControlPaired; } }
        public bool IsRemoteControlPairedRight { get { return hiRight.IsRemoteControlPaired; } }
        public bool IsBTBPairedLeft { get { return hiLeft.IsBTBPaired; } }
        public bool IsBTBPairedRight { get { return hiRight.IsBTBPaired; } }

        /// <summary>
        /// Each command acts on one side only; the constructor creates all of them before
        /// ReCreateHISettingLists stores them in the setting items.
        /// </summary>
        public MvxCommand OnNotUsedHISwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnNotUsedHISwitchRightToggleCommand { get; private set; }

        public MvxCommand OnPairedHISwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnPairedHISwitchRightToggleCommand { get; private set; }

        public MvxCommand OnConnectingHISwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnConnectingHISwitchRightToggleCommand { get; private set; }

        public MvxCommand OnConnectedHISwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnConnectedHISwitchRightToggleCommand { get; private set; }

        public MvxCommand OnBatterySwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnBatterySwitchRightToggleCommand { get; private set; }

        public MvxCommand OnHasDeviceSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnHasDeviceSwitchRightToggleCommand { get; private set; }
        public MvxCommand OnIsDeviceConnectedSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnIsDeviceConnectedSwitchRightToggleCommand { get; private set; }

        public MvxCommand OnIsRemoteControlPairedSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnIsRemoteControlPairedSwitchRightToggleCommand { get; private set; }
        public MvxCommand OnIsBTBPairedSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnIsBTBPairedSwitchRightToggleCommand { get; private set; }

        /// <summary>
        /// Moves the cached instrument fields to the new system and subscribes to their
        /// PropertyChanged. RSSI handlers are not added here, so callers start them separately. The
        /// full raise makes bindings re-read every computed property against the new instruments.
        /// </summary>
        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            hiLeft = hearingSystem.HILeft;
            hiRight = hearingSystem.HIRight;
            hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
            hiRight.PropertyChanged += HearingInstrumentPropertyChanged;
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Unsubscribes from the instruments as the given system reports them through HILeft and
        /// HIRight, not from the cached fields.
        /// </summary>
        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
        }

        /// <summary>
        /// Adds RSSI handlers to the cached instruments; it is called from BecomeActive and after
        /// each system change. For an ordinary event, calling it twice without a stop in between
        /// subscribes twice and delivers each reading twice.
        /// </summary>
        private void StartSubscriptions()
        {
            hiLeft.RSSIUpdated += OnRSSIUpdate;
            hiRight.RSSIUpdated += OnRSSIUpdate;
        }

        /// <summary>
        /// Removes the handlers from hiLeft and hiRight, so it has to run before those fields are
        /// replaced; otherwise the old instruments keep the handler.
        /// </summary>
        private void StopSubscriptions()
        {
            hiLeft.RSSIUpdated -= OnRSSIUpdate;
            hiRight.RSSIUpdated -= OnRSSIUpdate;
        }

        /// <summary>
        /// RSSI updates flow only while the page is active, whereas the instruments'
        /// PropertyChanged handlers stay attached from construction until Dispose.
        /// </summary>
        public void BecomeActive()
        {
            StartSubscriptions();
        }

        public void BecomeInactive()
        {
            StopSubscriptions();
        }

        /// <summary>
        /// Order matters: the commands must exist before ReCreateHISettingLists stores them. The
        /// hearing model and the instrument fields must also be set before any property is read,
        /// because they are dereferenced without checks.
        /// </summary>
        public TestPageViewModelSimple()
        {
            OnNotUsedHISwitchLeftToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.NotUsed));
            OnNotUsedHISwitchRightToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.NotUsed));
            OnPairedHISwitchLeftToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.Paired));
            OnPairedHISwitchRightToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.Paired));
            // The Connecting buttons also set the connecting progress to 0.5 after the state
            // change.
            OnConnectingHISwitchLeftToggleCommand = new MvxCommand(() => { SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.Connecting); SetHearingInstrumentConnectingProgress(HearingInstrumentSide.Left, 0.5); });
            OnConnectingHISwitchRightToggleCommand = new MvxCommand(() => { SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.Connecting); SetHearingInstrumentConnectingProgress(HearingInstrumentSide.Right, 0.5); });
            OnConnectedHISwitchLeftToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.Connected));
            OnConnectedHISwitchRightToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.Connected));
            OnBatterySwitchLeftToggleCommand = new MvxCommand(() => ToggleBatteryStatus(HearingInstrumentSide.Left));
            OnBatterySwitchRightToggleCommand = new MvxCommand(() => ToggleBatteryStatus(HearingInstrumentSide.Right));
            OnHasDeviceSwitchLeftToggleCommand = new MvxCommand(() => ToggleHasDevice(HearingInstrumentSide.Left));
            OnHasDeviceSwitchRightToggleCommand = new MvxCommand(() => ToggleHasDevice(HearingInstrumentSide.Right));
            OnIsDeviceConnectedSwitchLeftToggleCommand = new MvxCommand(() => ToggleIsDeviceConnected(HearingInstrumentSide.Left));
            OnIsDeviceConnectedSwitchRightToggleCommand = new MvxCommand(() => ToggleIsDeviceConnected(HearingInstrumentSide.Right));
            OnIsRemoteControlPairedSwitchLeftToggleCommand = new MvxCommand(() => ToggleIsRemoteControlPaired(HearingInstrumentSide.Left));
            OnIsRemoteControlPairedSwitchRightToggleCommand = new MvxCommand(() => ToggleIsRemoteControlPaired(HearingInstrumentSide.Right));
            OnIsBTBPairedSwitchLeftToggleCommand = new MvxCommand(() => ToggleIsBTBPaired(HearingInstrumentSide.Left));
            OnIsBTBPairedSwitchRightToggleCommand = new MvxCommand(() => ToggleIsBTBPaired(HearingInstrumentSide.Right));
            // Resolved from the MvvmCross container as a singleton.
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            // The lambda is kept in hearingSystemChanged so Dispose can remove this exact delegate
            // instance. On a change, RSSI handlers first come off the old instruments while the
            // fields still reference them. The PropertyChanged handlers then move to the new
            // instruments, and RSSI handlers are added to the new ones.
            hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem) =>
            {
                StopSubscriptions();
                DetachFromHearingSystem(oldHearingSystem);
                AttachToHearingSystem(newHearingSystem);
                StartSubscriptions();
            };
            // Initial attach to the system current at construction; RSSI handlers wait for
            // BecomeActive.
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
            // Built once here. Each item copies the boolean values current at this moment, and a
            // later RaiseAllPropertiesChanged does not rebuild the items.
            ReCreateHISettingLists();
        }

        /// <summary>
        /// Runs only if Dispose was not called, since Dispose suppresses finalization; unlike
        /// Dispose, it leaves the hearing model handler in place.
        /// </summary>
        ~TestPageViewModelSimple()
        {
            StopSubscriptions();
            DetachFromHearingSystem(hearingSystem);
        }

        /// <summary>
        /// Holds the delegate subscribed in the constructor, so the same instance can be
        /// unsubscribed.
        /// </summary>
        CurrentHearingSystemChanged hearingSystemChanged;

        /// <summary>
        /// The page's view disposes it when the page is closed: the model's and the instruments'
        /// handlers are released then, as they keep the finalizer from ever running.
        /// </summary>
        public void Dispose()
        {
            hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
            StopSubscriptions();
            DetachFromHearingSystem(hearingSystem);
            // Keeps the finalizer from detaching a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reacts to five instrument properties by re-raising every property of this view model,
        /// since many of them combine both sides and demo mode; other property names are ignored.
        /// </summary>
        private void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // hi is used only inside the expressions that yield the property names compared with
            // e.PropertyName.
            IHearingInstrument hi = sender as IHearingInstrument;
            if ((e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State)) ||
                (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.BatteryLevel)) ||
                (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsDeviceConnected)) ||
                (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsRemoteControlPaired)) ||
                (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsBTBPaired)))
            {
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// Any side other than Left is treated as Right. Only that side's RSSI string is raised,
        /// not all properties.
        /// </summary>
        private void OnRSSIUpdate(object sender, RSSIUpdatedEventArgs e)
        {
            IHearingInstrument hi = sender as IHearingInstrument;
            if (hi.Side == HearingInstrumentSide.Left)
            {
                rssiInfoLeft = e.RSSIInfo;
                RaisePropertyChanged(() => RSSICurrentValuedBLeft);
            }
            else
            {
                rssiInfoRight = e.RSSIInfo;
                RaisePropertyChanged(() => RSSICurrentValuedBRight);
            }
        }

        /// <summary>
        /// First, Second and Third return true, and every other index returns false, which disables
        /// the Has Device switch for that side.
        /// </summary>
        private static bool IsProgramWithConfigurableDevice(ProgramIndex programIndex)
        {
            return programIndex == ProgramIndex.First
                || programIndex == ProgramIndex.Third
                || programIndex == ProgramIndex.Second;
        }

        /// <summary>
        /// The instrument must be a concrete HearingInstrument, since SetState is called on that
        /// type. When the state already matches, nothing is set and every property is raised
        /// instead, so bindings re-read the unchanged value.
        /// </summary>
        private void SetHearingInstrumentState(HearingInstrumentSide side, HearingInstrumentState state)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            if (hi.State != state)
            {
                hi.SetState(state);
            }
            else
            {
                RaiseAllPropertiesChanged();
            }
        }

        private void SetHearingInstrumentConnectingProgress(HearingInstrumentSide side, double progress)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            hi.SetConnectingProgress(progress);
        }

        /// <summary>
        /// Switches between full (10) and a side-specific low level. For example, Left at 10
        /// becomes 2, Right at 10 becomes 1, and either side at any other level, say 4, becomes 10.
        /// </summary>
        private void ToggleBatteryStatus(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            byte min = 1;
            if (hi.Side == HearingInstrumentSide.Left)
                min++;
            byte batteryLevel = (hi.BatteryLevel == 10) ? min : (byte)10;
            hi.SetBatteryLevel(batteryLevel);
        }

        /// <summary>
        /// Returns N/A whenever RSSI is unavailable for the side, whatever reading is stored;
        /// otherwise it formats CurrentValuedB from the last stored reading.
        /// </summary>
        private string GetRSSICurrentValuedB(HearingInstrumentSide side)
        {
            bool rssiAvailable = (side == HearingInstrumentSide.Left)? RSSIAvailableLeft: RSSIAvailableRight;
            RSSIInfo rssiInfo = (side == HearingInstrumentSide.Left) ? rssiInfoLeft : rssiInfoRight;
            return (!rssiAvailable) ? "N/A" : rssiInfo.CurrentValuedB.ToString();
        }

        /// <summary>
        /// The selected program must be a concrete Program to have its category set. For an index
        /// other than First, Second or Third, no category changes, HasDevice stays the same and the
        /// fallback full raise runs.
        /// </summary>
        private void ToggleHasDevice(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            var hasDeviceBeforeSet = hi.HasDevice;
            var program = hi.GetSelectedProgram() as Program;
            // First and Second toggle between NoDevice and DeviceStreamer, while Third toggles between
            // NoDevice and DeviceAudioInput; HasDevice is derived from the selected program's category.
            if (program.Index == ProgramIndex.First || program.Index == ProgramIndex.Second)
            {
                program.SetCategory((program.Category == ProgramCategory.NoDevice) ? ProgramCategory.DeviceStreamer : ProgramCategory.NoDevice);

                // IsDeviceConnected is raised for both sides, whichever side was toggled.
                RaisePropertyChanged(() => IsDeviceConnectedLeft);
                RaisePropertyChanged(() => IsDeviceConnectedRight);
            }
            else if (program.Index == ProgramIndex.Third)
            {
                program.SetCategory((program.Category == ProgramCategory.NoDevice) ? ProgramCategory.DeviceAudioInput : ProgramCategory.NoDevice);

                RaisePropertyChanged(() => IsDeviceConnectedLeft);
                RaisePropertyChanged(() => IsDeviceConnectedRight);
            }
            // If the category change did not alter HasDevice, every property is re-raised so
            // bindings show the actual value.
            if (hi.HasDevice == hasDeviceBeforeSet)
                RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Flips IsDeviceConnected. If the setter leaves the value unchanged, a full raise makes
        /// bindings re-read it. An actual change depends on the instrument raising PropertyChanged
        /// for IsDeviceConnected, which HearingInstrumentPropertyChanged watches.
        /// </summary>
        private void ToggleIsDeviceConnected(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            var beforeSet = hi.IsDeviceConnected;
            hi.SetIsDeviceConnected(!hi.IsDeviceConnected);
            if (hi.IsDeviceConnected == beforeSet)
                RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Has no fallback raise: the view updates only through the IsRemoteControlPaired change
        /// watched by HearingInstrumentPropertyChanged.
        /// </summary>
        private void ToggleIsRemoteControlPaired(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            hi.SetIsRemoteControlPaired(!hi.IsRemoteControlPaired);
        }

        /// <summary>
        /// Like the remote control toggle, this relies on the IsBTBPaired change notification to
        /// refresh the view.
        /// </summary>
        private void ToggleIsBTBPaired(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            hi.SetIsBTBPaired(!hi.IsBTBPaired);
        }

        /// <summary>
        /// Three sections, each wrapping one of the setting collections declared below, by
        /// reference.
        /// </summary>
        public ObservableCollection<ViewModels.TestPage.HISettingSectionViewModel> HISettingSections { get; set; } = new ObservableCollection<ViewModels.TestPage.HISettingSectionViewModel>();
        private void ReCreateHISettingLists()
        {
            // The sections are cleared first and then each list, so the method rebuilds from
            // scratch while reusing the same collection instances that bindings hold.
            HISettingSections.Clear();
            HISettings.Clear();
                HISettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Not Used", 
                        LeftButtonSelected = HIStateNotUsedLeft,
                        RightButtonSelected = HIStateNotUsedRight,
                        LeftButtonEnabled = DemoMode,
                        RightButtonEnabled = DemoMode,
                        LeftButtonSelectCommand = OnNotUsedHISwitchLeftToggleCommand,
                        RightButtonSelectCommand = OnNotUsedHISwitchRightToggleCommand
                    });
                HISettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Paired", 
                        LeftButtonSelected = HIStatePairedLeft,
                        RightButtonSelected = HIStatePairedRight,
                        LeftButtonEnabled = DemoMode,
                        RightButtonEnabled = DemoMode,
                        LeftButtonSelectCommand = OnPairedHISwitchLeftToggleCommand,
                        RightButtonSelectCommand = OnPairedHISwitchRightToggleCommand
                    });
                HISettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Connecting", 
                        LeftButtonSelected = HIStateConnectingLeft,
                        RightButtonSelected = HIStateConnectingRight,
                        LeftButtonEnabled = DemoMode,
                        RightButtonEnabled = DemoMode,
                        LeftButtonSelectCommand = OnConnectingHISwitchLeftToggleCommand,
                        RightButtonSelectCommand = OnConnectingHISwitchRightToggleCommand
                    });
                HISettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Connected", 
                        LeftButtonSelected = HIStateConnectedLeft,
                        RightButtonSelected = HIStateConnectedRight,
                        LeftButtonEnabled = DemoMode,
                        RightButtonEnabled = DemoMode,
                        LeftButtonSelectCommand = OnConnectedHISwitchLeftToggleCommand,
                        RightButtonSelectCommand = OnConnectedHISwitchRightToggleCommand
                    });
                HISettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Battery", 
                        LeftButtonSelected = BatteryLevelMaxLeft,
                        RightButtonSelected = BatteryLevelMaxRight,
                        LeftButtonEnabled = DemoModeHIConnectedLeft,
                        RightButtonEnabled = DemoModeHIConnectedRight,
                        LeftButtonSelectCommand = OnBatterySwitchLeftToggleCommand,
                        RightButtonSelectCommand = OnBatterySwitchRightToggleCommand
                    });
                // The RSSI row has no selection or command; its enabled flags only follow RSSI
                // availability.
                HISettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "RSSI (dB)", 
                        LeftButtonEnabled = RSSIAvailableLeft, 
                        RightButtonEnabled = RSSIAvailableRight 
                    });
            HIDeviceSettings.Clear();
                // Enabled only for a connected demo instrument whose selected program is First,
                // Second or Third; the toggle switches that program's category.
                HIDeviceSettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Has Device", 
                        LeftButtonSelected = HasDeviceLeft, 
                        RightButtonSelected = HasDeviceRight, 
                        LeftButtonEnabled = HasDeviceAdjustmentAllowedLeft, 
                        RightButtonEnabled = HasDeviceAdjustmentAllowedRight, 
                        LeftButtonSelectCommand = OnHasDeviceSwitchLeftToggleCommand, 
                        RightButtonSelectCommand = OnHasDeviceSwitchRightToggleCommand 
                    });
                // The device Connected switch uses the streamer rule, so the DeviceAudioInput
                // category set for the Third program leaves it disabled.
                HIDeviceSettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Connected", 
                        LeftButtonSelected = IsDeviceConnectedLeft, 
                        RightButtonSelected = IsDeviceConnectedRight, 
                        LeftButtonEnabled = DemoModeHIConnectedHasStreamerDeviceLeft, 
                        RightButtonEnabled = DemoModeHIConnectedHasStreamerDeviceRight, 
                        LeftButtonSelectCommand = OnIsDeviceConnectedSwitchLeftToggleCommand, 
                        RightButtonSelectCommand = OnIsDeviceConnectedSwitchRightToggleCommand 
                    });
            HIAccessorySettings.Clear();
                // Accessory switches need only demo mode, not a connected instrument.
                HIAccessorySettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "Remote Ctrl", 
                        LeftButtonSelected = IsRemoteControlPairedLeft, 
                        RightButtonSelected = IsRemoteControlPairedRight, 
                        LeftButtonEnabled = DemoMode, 
                        RightButtonEnabled = DemoMode, 
                        LeftButtonSelectCommand = OnIsRemoteControlPairedSwitchLeftToggleCommand, 
                        RightButtonSelectCommand = OnIsRemoteControlPairedSwitchRightToggleCommand 
                    });
                HIAccessorySettings.Add(new ViewModels.TestPage.HISettingItemViewModel { 
                        Name = "BTB", 
                        LeftButtonSelected = IsBTBPairedLeft, 
                        RightButtonSelected = IsBTBPairedRight, 
                        LeftButtonEnabled = DemoMode, 
                        RightButtonEnabled = DemoMode, 
                        LeftButtonSelectCommand = OnIsBTBPairedSwitchLeftToggleCommand, 
                        RightButtonSelectCommand = OnIsBTBPairedSwitchRightToggleCommand 
                    });
            // Sections hold the same collection objects, so later changes to HISettings,
            // HIDeviceSettings or HIAccessorySettings appear inside them.
            HISettingSections.Add(new ViewModels.TestPage.HISettingSectionViewModel { Name = "Hearing Instruments", Settings = HISettings } );
            HISettingSections.Add(new ViewModels.TestPage.HISettingSectionViewModel { Name = "Devices", Settings = HIDeviceSettings } );
            HISettingSections.Add(new ViewModels.TestPage.HISettingSectionViewModel { Name = "Accessoires", Settings = HIAccessorySettings } );
        }

        /// <summary>
        /// Created by field initializers, which run before the constructor body, so
        /// ReCreateHISettingLists can use them even though they are declared after it.
        /// </summary>
        public ObservableCollection<ViewModels.TestPage.HISettingItemViewModel> HISettings { get; set; } = new ObservableCollection<ViewModels.TestPage.HISettingItemViewModel>();
        public ObservableCollection<ViewModels.TestPage.HISettingItemViewModel> HIDeviceSettings { get; set; } = new ObservableCollection<ViewModels.TestPage.HISettingItemViewModel>();
        public ObservableCollection<ViewModels.TestPage.HISettingItemViewModel> HIAccessorySettings { get; set; } = new ObservableCollection<ViewModels.TestPage.HISettingItemViewModel>();
    }
}
