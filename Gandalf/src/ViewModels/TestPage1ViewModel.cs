/*
 * Drives a test page that shows and edits the simulated state of a left and a right hearing
 * instrument from the hearing model's current hearing system. The constructor builds one command
 * per switch and side, hooks PropertyChanged on both instruments, then fills fixed rows of setting
 * items that the page binds to section by section. Each command looks up the instrument for its
 * side, casts it to the concrete HearingInstrument and calls one of its setters. When an
 * instrument reports a change to one of a listed set of properties,
 * HearingInstrumentPropertyChanged rewrites every row and raises all properties. RSSI updates
 * arrive only between BecomeActive and BecomeInactive, and Dispose releases every handler when the
 * page closes.
 */
using System;
using System.Collections.ObjectModel;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Model;
using Plugin.Connectivity;
using MvvmCross.Localization;
using Gandalf.ViewModels.TestPage;
using System.ComponentModel;
using Common;

namespace Gandalf.ViewModels
{
    public class TestPage1ViewModel : MvxViewModel, IDisposable
    {
        #region Private fields
        /// <summary>
        /// Resolved from the MvvmCross container in the constructor. DemoMode and RunningOnDroid
        /// are read from it on every property get, and it raises CurrentHearingSystemChanged.
        /// </summary>
        private IHearingModel hearingModel;
        /// <summary>
        /// Source of the two instruments below. It is replaced when the model's current system
        /// changes, and every command uses it to look up the instrument for a side.
        /// </summary>
        private IHearingSystem hearingSystem;
        /// <summary>
        /// Every Left property reads this instrument live, so it must be reassigned together with
        /// hearingSystem, as AttachToHearingSystem does, or the page keeps showing the old system.
        /// </summary>
        private IHearingInstrument hiLeft;
        private IHearingInstrument hiRight;
        /// <summary>
        /// Latest RSSI reading per side, stored by OnRSSIUpdate and read by GetRSSICurrentValuedB.
        /// It is not reset when the system changes, so it keeps the last reading until a new update
        /// arrives.
        /// </summary>
        private RSSIInfo rssiInfoLeft;
        private RSSIInfo rssiInfoRight;
        #endregion

        #region Information properties
        /// <summary>
        /// These getters store nothing and read the model or the instruments on each access. A
        /// bound view therefore sees a new value only after a PropertyChanged for it, which
        /// RaiseAllPropertiesChanged provides in bulk.
        /// </summary>
        public bool DemoMode => hearingModel.DemoMode;
        public bool HIStateNotUsedLeft => hiLeft.State == HearingInstrumentState.NotUsed;
        public bool HIStateNotUsedRight => hiRight.State == HearingInstrumentState.NotUsed;
        public bool HIStatePairedLeft => hiLeft.State == HearingInstrumentState.Paired;
        public bool HIStatePairedRight => hiRight.State == HearingInstrumentState.Paired;
        public bool HIStateConnectingLeft => hiLeft.State == HearingInstrumentState.Connecting;
        public bool HIStateConnectingRight => hiRight.State == HearingInstrumentState.Connecting;
        public bool HIStateConnectedLeft => hiLeft.State == HearingInstrumentState.Connected;
        public bool HIStateConnectedRight => hiRight.State == HearingInstrumentState.Connected;
        /// <summary>
        /// Most demo switches need both demo mode and the Connected state, so in the Connecting or
        /// Paired state these are false even in demo mode.
        /// </summary>
        public bool DemoModeHIConnectedLeft => DemoMode && HIStateConnectedLeft;
        public bool DemoModeHIConnectedRight => DemoMode && HIStateConnectedRight;
        /// <summary>
        /// 10 is the top of the 1 to 10 range offered in TestBatteryLevels and is the value
        /// ToggleBatteryStatus flips from.
        /// </summary>
        public bool BatteryLevelMaxLeft => hiLeft.BatteryLevel == 10;
        public bool BatteryLevelMaxRight => hiRight.BatteryLevel == 10;
                
        public bool IsRechargeableLeft => hiLeft.BatteryChargingSupported;
        public bool IsRechargeableRight => hiRight.BatteryChargingSupported;

        public int BatteryLevelLeft => hiLeft.BatteryLevel;
        public int BatteryLevelRight => hiRight.BatteryLevel;

        public bool IsChargingLeft => hiLeft.BatteryChargerState == HIBatteryChargerState.Charging;
        public bool IsChargingRight => hiRight.BatteryChargerState == HIBatteryChargerState.Charging;
        /// <summary>
        /// Charging can be set only in demo mode and only on an instrument that supports charging.
        /// ToggleRechargeable changes that support.
        /// </summary>
        public bool IsChargingLeftEnabled => DemoMode && hiLeft.BatteryChargingSupported;
        public bool IsChargingRightEnabled => DemoMode && hiRight.BatteryChargingSupported;

        /// <summary>
        /// RSSI is shown only for live instruments outside demo mode. For example, a Connecting
        /// instrument with DemoMode false gives true, and the same instrument in demo mode gives
        /// false.
        /// </summary>
        public bool RSSIAvailableLeft => !DemoMode && (HIStateConnectingLeft || HIStateConnectedLeft);
        public bool RSSIAvailableRight => !DemoMode && (HIStateConnectingRight || HIStateConnectedRight);
        public string RSSICurrentValuedBLeft => GetRSSICurrentValuedB(HearingInstrumentSide.Left);
        public string RSSICurrentValuedBRight => GetRSSICurrentValuedB(HearingInstrumentSide.Right);

        /// <summary>
        /// Allowed only in demo mode, on a Connected instrument whose selected program index is
        /// First, Second or Third, which are the indices ToggleHasDevice can change.
        /// </summary>
        public bool HasDeviceAdjustmentAllowedLeft => DemoModeHIConnectedLeft && IsProgramWithConfigurableDevice(hiLeft.SelectedProgramIndex);

        public bool HasDeviceAdjustmentAllowedRight => DemoModeHIConnectedRight && IsProgramWithConfigurableDevice(hiRight.SelectedProgramIndex);
        public bool HasDeviceLeft => hiLeft.HasDevice;

        public bool HasDeviceRight => hiRight.HasDevice;
        /// <summary>
        /// &amp;&amp; short-circuits, so GetSelectedProgram is called only when the instrument is
        /// in demo mode and Connected. The result is true only when the selected program streams
        /// from a device.
        /// </summary>
        public bool DemoModeHIConnectedHasStreamerDeviceLeft => DemoModeHIConnectedLeft && hiLeft.GetSelectedProgram().Category == Model.ProgramCategory.DeviceStreamer;

        public bool DemoModeHIConnectedHasStreamerDeviceRight => DemoModeHIConnectedRight && hiRight.GetSelectedProgram().Category == Model.ProgramCategory.DeviceStreamer;
        public bool IsDeviceConnectedLeft => hiLeft.IsDeviceConnected;

        public bool IsDeviceConnectedRight => hiRight.IsDeviceConnected;
        public bool IsiPhoneMixInLeft => hiLeft.MixInState == HIMixInState.IPhoneMixIn;

        public bool IsiPhoneMixInRight => hiRight.MixInState == HIMixInState.IPhoneMixIn;
        /// <summary>
        /// On Android the iPhone mix-in switch is always disabled, whatever the demo mode or mix-in
        /// support. Elsewhere it follows the same rule as BTB mix-in.
        /// </summary>
        public bool IsiPhoneMixInLeftEnabled => hearingModel.RunningOnDroid ? false : DemoMode && hiLeft.MixInSupported;
        public bool IsiPhoneMixInRightEnabled => hearingModel.RunningOnDroid ? false : DemoMode && hiRight.MixInSupported;

        /// <summary>
        /// Battery level as a string for the spinner row. The setter parses it with Convert.ToByte:
        /// "7" sets level 7, a null string sets 0, non-numeric text throws FormatException and a
        /// number above 255 throws OverflowException.
        /// </summary>
        public string SelectedRightBatteryLevel
        {
            get { return hiRight.BatteryLevel.ToString(); }
            set
            {
                // The level is stored on the instrument before the change is raised, so the getter
                // already returns the new value when the view re-reads it.
                SetBatteryStatus(HearingInstrumentSide.Right, Convert.ToByte(value));
                RaisePropertyChanged(() => SelectedRightBatteryLevel);
            }
        }
        /// <summary>
        /// Same parsing and order as the right-side property.
        /// </summary>
        public string SelectedLeftBatteryLevel
        {
            get { return hiLeft.BatteryLevel.ToString(); }
            set
            {
                SetBatteryStatus(HearingInstrumentSide.Left, Convert.ToByte(value));
                RaisePropertyChanged(() => SelectedLeftBatteryLevel);
            }
        }
        /// <summary>
        /// MixInState holds one mode at a time, so at most one of the iPhone and BTB switches is on
        /// for each side.
        /// </summary>
        public bool IsBTBMixInLeft => hiLeft.MixInState == HIMixInState.BTBMixIn;
        public bool IsBTBMixInRight => hiRight.MixInState == HIMixInState.BTBMixIn;
        public bool IsBTBMixInLeftEnabled => DemoMode && hiLeft.MixInSupported;
        public bool IsBTBMixInRightEnabled => DemoMode && hiRight.MixInSupported;

        public bool IsRemoteControlPairedLeft => hiLeft.IsRemoteControlPaired;
        public bool IsRemoteControlPairedRight => hiRight.IsRemoteControlPaired;

        public bool IsBTBPairedLeft => hiLeft.IsBTBPaired;
        public bool IsBTBPairedRight => hiRight.IsBTBPaired;
        #endregion

        #region Command properties
        /// <summary>
        /// Only assigned in the constructor. ReCreateHISettingLists hands these same objects to the
        /// setting items, so the items' references stay valid for the life of the view model.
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
        /// <summary>
        /// Receive the level picked in the spinner as a string taken from TestBatteryLevels.
        /// </summary>
        public MvxCommand<string> OnBatteryLevelSelectLeftCommand { get; private set; }
        public MvxCommand<string> OnBatteryLevelSelectRightCommand { get; private set; }
        public MvxCommand OnSetBatterySwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnSetBatterySwitchRightToggleCommand { get; private set; }
        public MvxCommand OnChargingLeftToggleCommand { get; private set; }
        public MvxCommand OnChargingRightToggleCommand { get; private set; }
        public MvxCommand OnHasDeviceSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnHasDeviceSwitchRightToggleCommand { get; private set; }
        public MvxCommand OnIsDeviceConnectedSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnIsDeviceConnectedSwitchRightToggleCommand { get; private set; }
        public MvxCommand OniPhoneMixInLeftToggleCommand { get; private set; }
        public MvxCommand OniPhoneMixInRightToggleCommand { get; private set; }
        public MvxCommand OnBTBMixInLeftToggleCommand { get; private set; }
        public MvxCommand OnBTBMixInRightToggleCommand { get; private set; }
        public MvxCommand OnIsRemoteControlPairedSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnIsRemoteControlPairedSwitchRightToggleCommand { get; private set; }
        public MvxCommand OnIsBTBPairedSwitchLeftToggleCommand { get; private set; }
        public MvxCommand OnIsBTBPairedSwitchRightToggleCommand { get; private set; }
        public MvxCommand OnIsRechargeableLeftSwitchToggleCommand { get; private set; }
        public MvxCommand OnIsRechargeableRightSwitchToggleCommand { get; private set; }
        #endregion

        #region Common methods
        /// <summary>
        /// Caches both instruments of the new system, hooks their PropertyChanged and raises all
        /// properties, so every bound value switches to the new instruments at once. RSSI
        /// subscriptions are not touched here; callers start them separately after attaching.
        /// </summary>
        void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;

            hiLeft = hearingSystem.HILeft;
            hiRight = hearingSystem.HIRight;

            hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
            hiRight.PropertyChanged += HearingInstrumentPropertyChanged;
            
            this.RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Unhooks through the system passed in rather than the cached fields, so it reaches the
        /// old system's instruments whatever the fields currently hold.
        /// </summary>
        void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
        }

        /// <summary>
        /// C# events keep duplicate handlers, so calling this twice makes OnRSSIUpdate run twice
        /// per reading; each start needs exactly one matching stop. Stopping when nothing is
        /// subscribed does nothing.
        /// </summary>
        void StartSubscriptions()
        {
            hiLeft.RSSIUpdated += OnRSSIUpdate;
            hiRight.RSSIUpdated += OnRSSIUpdate;
        }
        void StopSubscriptions()
        {
            hiLeft.RSSIUpdated -= OnRSSIUpdate;
            hiRight.RSSIUpdated -= OnRSSIUpdate;
        }

        /// <summary>
        /// Only RSSI updates depend on activity. The settings rows stay live from construction
        /// until Dispose either way.
        /// </summary>
        public void BecomeActive()
        {
            StartSubscriptions();
        }

        public void BecomeInactive()
        {
            StopSubscriptions();
        }
        #endregion


        #region View model common stuff
        /// <summary>
        /// Holds "1" to "10". SetupLists fills it once, and both sides of the battery level spinner
        /// share it.
        /// </summary>
        public ObservableCollection<string> TestBatteryLevels { get; private set; } = new ObservableCollection<string>();
        /// <summary>
        /// Sections in display order, each wrapping one of the item lists below.
        /// ReCreateHISettingLists edits the items in place and never replaces the lists, so the
        /// section wiring SetupLists makes once stays valid.
        /// </summary>
        public ObservableCollection<HISettingSectionViewModel> HISettingSections { get; set; } = new ObservableCollection<HISettingSectionViewModel>();
        public ObservableCollection<HISettingItemViewModel> HISettings { get; set; } = new ObservableCollection<HISettingItemViewModel>();
        public ObservableCollection<HISettingItemViewModel> HIBatterySettings { get; set; } = new ObservableCollection<HISettingItemViewModel>();
        public ObservableCollection<HISettingItemViewModel> HIDeviceSettings { get; set; } = new ObservableCollection<HISettingItemViewModel>();
        public ObservableCollection<HISettingItemViewModel> HIMixInSettings { get; set; } = new ObservableCollection<HISettingItemViewModel>();
        public ObservableCollection<HISettingItemViewModel> HIAccessorySettings { get; set; } = new ObservableCollection<HISettingItemViewModel>();
        /// <summary>
        /// Order matters. The commands exist before ReCreateHISettingLists copies them into the
        /// items, the instruments are attached before any property reads them, and SetupLists
        /// creates the item slots before ReCreateHISettingLists indexes into them.
        /// </summary>
        public TestPage1ViewModel()
        {
            #region HI settings actions
            OnNotUsedHISwitchLeftToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.NotUsed));
            OnNotUsedHISwitchRightToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.NotUsed));
            OnPairedHISwitchLeftToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.Paired));
            OnPairedHISwitchRightToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.Paired));
            // Entering Connecting also sets the connecting progress to 0.5. The progress is set
            // even when the instrument is already Connecting, so pressing the switch again resets
            // it to 0.5.
            OnConnectingHISwitchLeftToggleCommand = new MvxCommand(() =>
            {
                SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.Connecting);
                SetHearingInstrumentConnectingProgress(HearingInstrumentSide.Left, 0.5);
            });
            OnConnectingHISwitchRightToggleCommand = new MvxCommand(() =>
            {
                SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.Connecting);
                SetHearingInstrumentConnectingProgress(HearingInstrumentSide.Right, 0.5);
            });

            OnConnectedHISwitchLeftToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Left, HearingInstrumentState.Connected));
            OnConnectedHISwitchRightToggleCommand = new MvxCommand(() => SetHearingInstrumentState(HearingInstrumentSide.Right, HearingInstrumentState.Connected));
            #endregion

            #region HIBattery settings actions
            OnBatterySwitchLeftToggleCommand = new MvxCommand(() => ToggleBatteryStatus(HearingInstrumentSide.Left));
            OnBatterySwitchRightToggleCommand = new MvxCommand(() => ToggleBatteryStatus(HearingInstrumentSide.Right));

            OnBatteryLevelSelectLeftCommand = new MvxCommand<string>(i => SelectedBatteryLevel(HearingInstrumentSide.Left, i));
            OnBatteryLevelSelectRightCommand = new MvxCommand<string>(i => SelectedBatteryLevel(HearingInstrumentSide.Right, i));

            OnChargingLeftToggleCommand = new MvxCommand(() => ToggleChargingState(HearingInstrumentSide.Left));
            OnChargingRightToggleCommand = new MvxCommand(() => ToggleChargingState(HearingInstrumentSide.Right));
            #endregion

            #region HIDevices settings actions
            OnHasDeviceSwitchLeftToggleCommand = new MvxCommand(() => ToggleHasDevice(HearingInstrumentSide.Left));
            OnHasDeviceSwitchRightToggleCommand = new MvxCommand(() => ToggleHasDevice(HearingInstrumentSide.Right));
            OnIsDeviceConnectedSwitchLeftToggleCommand = new MvxCommand(() => ToggleIsDeviceConnected(HearingInstrumentSide.Left));
            OnIsDeviceConnectedSwitchRightToggleCommand = new MvxCommand(() => ToggleIsDeviceConnected(HearingInstrumentSide.Right));
            #endregion

            #region HIMixIn settings actions
            OniPhoneMixInLeftToggleCommand = new MvxCommand(() => ToggleiPhoneMixInState(HearingInstrumentSide.Left));
            OniPhoneMixInRightToggleCommand = new MvxCommand(() => ToggleiPhoneMixInState(HearingInstrumentSide.Right));
            OnBTBMixInLeftToggleCommand = new MvxCommand(() => ToggleBTBMixInState(HearingInstrumentSide.Left));
            OnBTBMixInRightToggleCommand = new MvxCommand(() => ToggleBTBMixInState(HearingInstrumentSide.Right));
            #endregion

            #region HIAccessories settings actions
            OnIsRemoteControlPairedSwitchLeftToggleCommand = new MvxCommand(() => ToggleIsRemoteControlPaired(HearingInstrumentSide.Left));
            OnIsRemoteControlPairedSwitchRightToggleCommand = new MvxCommand(() => ToggleIsRemoteControlPaired(HearingInstrumentSide.Right));
            OnIsBTBPairedSwitchLeftToggleCommand = new MvxCommand(() => ToggleIsBTBPaired(HearingInstrumentSide.Left));
            OnIsBTBPairedSwitchRightToggleCommand = new MvxCommand(() => ToggleIsBTBPaired(HearingInstrumentSide.Right));
            #endregion

            OnIsRechargeableLeftSwitchToggleCommand = new MvxCommand(() => ToggleRechargeable(HearingInstrumentSide.Left));
            OnIsRechargeableRightSwitchToggleCommand = new MvxCommand(() => ToggleRechargeable(HearingInstrumentSide.Right));

            // Resolved as a singleton, so every consumer sees the same model and the same current
            // system.
            hearingModel = Mvx.GetSingleton<IHearingModel>();

            // Receives the old and new systems together and moves both the RSSI and the
            // PropertyChanged subscriptions from the old instruments to the new ones.
            hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem) =>
            {
                // Must run before AttachToHearingSystem replaces hiLeft and hiRight, because
                // StopSubscriptions unhooks through those fields. Run afterwards, it would leave
                // the old instruments still calling OnRSSIUpdate.
                StopSubscriptions();

                DetachFromHearingSystem(oldHearingSystem);
                AttachToHearingSystem(newHearingSystem);

                StartSubscriptions();
            };

            // The first attach needs no detach, because no earlier system was hooked.
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);

            SetupLists();
            ReCreateHISettingLists();
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization. The
        /// model's event is not removed here.
        /// </summary>
        ~TestPage1ViewModel()
        {
            StopSubscriptions();
            DetachFromHearingSystem(hearingSystem);
        }

        /// <summary>
        /// Holds the handler added in the constructor. Dispose passes it back to -=, which removes
        /// only a delegate equal to the one that was added.
        /// </summary>
        CurrentHearingSystemChanged hearingSystemChanged;

        /// <summary>
        /// The page's view disposes it when the page is closed: the model's and the instruments'
        /// handlers are released then, as they keep the finalizer from ever running.
        /// </summary>
        public void Dispose()
        {
            // Removed first, so that no later system change can attach this view model to new
            // instruments.
            hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
            StopSubscriptions();
            DetachFromHearingSystem(hearingSystem);
            // Suppressing finalization keeps the finalizer from unhooking the same handlers a
            // second time.
            GC.SuppressFinalize(this);
        }

        void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each candidate name is built from a property expression on hi and compared with
            // e.PropertyName. A change to any property not listed skips the rebuild.
            var hi = sender as IHearingInstrument;
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State)
                || e.PropertyName == PropertyUtility.GetPropertyName(() => hi.BatteryLevel)
                || e.PropertyName == PropertyUtility.GetPropertyName(() => hi.BatteryChargerState)
                || e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsDeviceConnected)
                || e.PropertyName == PropertyUtility.GetPropertyName(() => hi.MixInState)
                || e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsRemoteControlPaired)
                || e.PropertyName == PropertyUtility.GetPropertyName(() => hi.Info)
                || e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsBTBPaired))
            {
                // Rewrites every row for both sides, whichever instrument changed, then raises all
                // properties so the direct bindings refresh as well.
                ReCreateHISettingLists();
                this.RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// Routes each reading by the sender's side; any side that is not Left is stored as Right.
        /// Only the matching RSSI text property is raised, and the rows are not rebuilt.
        /// </summary>
        void OnRSSIUpdate(object sender, RSSIUpdatedEventArgs e)
        {
            var hi = sender as IHearingInstrument;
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
        /// Returns true for First and Second through the shared case and for Third through the
        /// default comparison; every other index gives false.
        /// </summary>
        static bool IsProgramWithConfigurableDevice(ProgramIndex programIndex)
        {
            switch (programIndex)
            {
                case ProgramIndex.Second:
                case ProgramIndex.First:
                    return true;
                default:
                    return programIndex == ProgramIndex.Third;
            }
        }

        /// <summary>
        /// If the instrument is already in the requested state, nothing changes on it, so all
        /// properties are raised to make the view re-read every bound value, including the switch
        /// just pressed. Otherwise the change is reported through the instrument's own
        /// notification.
        /// </summary>
        void SetHearingInstrumentState(HearingInstrumentSide side, HearingInstrumentState state)
        {
            // Requires the concrete HearingInstrument, whose setters are used. With any other
            // implementation, as yields null and the next member access throws
            // NullReferenceException; every command below has the same requirement.
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;

            if (hi.State == state)
                this.RaiseAllPropertiesChanged();
            else
                hi.SetState(state);
        }
        void SetHearingInstrumentConnectingProgress(HearingInstrumentSide side, double progress)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            hi.SetConnectingProgress(progress);
        }

        void SetBatteryStatus(HearingInstrumentSide side, byte level)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            hi.SetBatteryLevel(level);
        }

        /// <summary>
        /// Goes through the public property setters, so the level is both stored and announced
        /// through the matching PropertyChanged.
        /// </summary>
        void SelectedBatteryLevel(HearingInstrumentSide side, string level)
        {
            if (side == HearingInstrumentSide.Left)
                SelectedLeftBatteryLevel = level;
            else
                SelectedRightBatteryLevel = level;
        }

        /// <summary>
        /// Flips between the extremes: level 10 becomes 1, and any other level, for example 4,
        /// becomes 10.
        /// </summary>
        void ToggleBatteryStatus(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;

            byte batteryLevel;
            if (hi.BatteryLevel == 10)
            {
                batteryLevel = 1;
            }
            else
            {
                batteryLevel = 10;
            }

            hi.SetBatteryLevel(batteryLevel);

            // Also passes the level through the property setter, which stores it again and raises
            // the string property so the spinner shows the new value.
            SelectedBatteryLevel(side, batteryLevel.ToString());
        }

        void ToggleChargingState(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;

            // Only NotCharging turns into Charging. Charging, or any other charger state, becomes
            // NotCharging.
            HIBatteryChargerState batteryChargerState = hi.BatteryChargerState == HIBatteryChargerState.NotCharging ? HIBatteryChargerState.Charging : HIBatteryChargerState.NotCharging;

            hi.SetBatteryChargerState(batteryChargerState);
        }

        /// <summary>
        /// Returns "N/A" unless RSSI is available for that side; otherwise it formats
        /// CurrentValuedB of the last stored reading.
        /// </summary>
        string GetRSSICurrentValuedB(HearingInstrumentSide side)
        {
            var available = side == HearingInstrumentSide.Left ? RSSIAvailableLeft : RSSIAvailableRight;
            var rssiInfo = side == HearingInstrumentSide.Left ? rssiInfoLeft : rssiInfoRight;
            return available ? rssiInfo.CurrentValuedB.ToString() : "N/A";
        }

        /// <summary>
        /// Having a device is expressed through the selected program's category. For First and
        /// Second it flips between NoDevice and DeviceStreamer, for Third between NoDevice and
        /// DeviceAudioInput, and any other index leaves it unchanged.
        /// </summary>
        void ToggleHasDevice(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            bool wasBefore = hi.HasDevice;
            // The selected program must be the concrete Model.Program, since SetCategory is called
            // on it.
            var p = hi.GetSelectedProgram() as Model.Program;

            if (p.Index == ProgramIndex.Second || p.Index == ProgramIndex.First)
            {
                p.SetCategory(p.Category == ProgramCategory.NoDevice ? ProgramCategory.DeviceStreamer : ProgramCategory.NoDevice);
                RaisePropertyChanged(() => IsDeviceConnectedLeft);
                RaisePropertyChanged(() => IsDeviceConnectedRight);
            }
            else if (p.Index == ProgramIndex.Third)
            {
                p.SetCategory(p.Category == ProgramCategory.NoDevice ? ProgramCategory.DeviceAudioInput : ProgramCategory.NoDevice);
                RaisePropertyChanged(() => IsDeviceConnectedLeft);
                RaisePropertyChanged(() => IsDeviceConnectedRight);
            }
            // When HasDevice did not change, for example with a program index outside First to
            // Third, all properties are raised so the view re-reads the switch that was pressed.
            if (hi.HasDevice == wasBefore)
                this.RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Flips the connected flag. If the instrument keeps its old value, all properties are
        /// raised so the pressed switch shows the actual state.
        /// </summary>
        void ToggleIsDeviceConnected(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            bool wasBefore = hi.IsDeviceConnected;
            hi.SetIsDeviceConnected(!hi.IsDeviceConnected);
            if (hi.IsDeviceConnected == wasBefore)
                this.RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Turns iPhone mix-in off when it is on, and otherwise switches to it from any state, so a
        /// side in BTB mix-in goes straight to iPhone mix-in.
        /// </summary>
        void ToggleiPhoneMixInState(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            var mixInState = hi.MixInState == HIMixInState.IPhoneMixIn ? HIMixInState.NoMixIn : HIMixInState.IPhoneMixIn;
            hi.SetMixInState(mixInState);
        }

        /// <summary>
        /// Same toggle for BTB: from IPhoneMixIn it goes straight to BTBMixIn, and only BTBMixIn
        /// turns into NoMixIn.
        /// </summary>
        void ToggleBTBMixInState(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            var mixInState = hi.MixInState == HIMixInState.BTBMixIn ? HIMixInState.NoMixIn : HIMixInState.BTBMixIn;
            hi.SetMixInState(mixInState);
        }

        /// <summary>
        /// The row refreshes through HearingInstrumentPropertyChanged when the instrument reports
        /// IsRemoteControlPaired as changed.
        /// </summary>
        void ToggleIsRemoteControlPaired(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            hi.SetIsRemoteControlPaired(!hi.IsRemoteControlPaired);
        }

        void ToggleIsBTBPaired(HearingInstrumentSide side)
        {
            var hi = hearingSystem.GetHearingInstrumentForSide(side) as HearingInstrument;
            hi.SetIsBTBPaired(!hi.IsBTBPaired);
        }

        /// <summary>
        /// Flips charging support for one side and always resets that side's charger state to
        /// NotCharging, so a side that loses support is not left shown as charging. The locals are
        /// looked up from the current system like in the other commands and shadow the fields of
        /// the same name.
        /// </summary>
        void ToggleRechargeable(HearingInstrumentSide side)
        {
            if (side == HearingInstrumentSide.Right)
            {
                var hiRight = hearingSystem.GetHearingInstrumentForSide(Model.HearingInstrumentSide.Right) as HearingInstrument;
                hiRight.SetRechargeableStatus(!hiRight.BatteryChargingSupported);
                hiRight.SetBatteryChargerState(HIBatteryChargerState.NotCharging);
                RaisePropertyChanged(() => IsChargingRight);
            }
            else
            {
                var hiLeft = hearingSystem.GetHearingInstrumentForSide(Model.HearingInstrumentSide.Left) as HearingInstrument;
                hiLeft.SetRechargeableStatus(!hiLeft.BatteryChargingSupported);
                hiLeft.SetBatteryChargerState(HIBatteryChargerState.NotCharging);
                RaisePropertyChanged(() => IsChargingLeft);
            }
            // The rows are rebuilt here directly because the enable flags of the charging and
            // battery level rows depend on BatteryChargingSupported.
            ReCreateHISettingLists();
            this.RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Creates fixed item slots. Each Add runs once per pass of the two-pass loop, giving four
        /// state rows, six battery rows, two device rows, two mix-in rows and two accessory rows.
        /// ReCreateHISettingLists fills them by index, so a new row there needs a slot here.
        /// </summary>
        void SetupLists()
        {
            for (var i = 0; i < 2; i++)
            {
                HISettings.Add(new HISettingItemViewModel());
                HISettings.Add(new HISettingItemViewModel());
                HIBatterySettings.Add(new HISettingItemViewModel());
                HIBatterySettings.Add(new HISettingItemViewModel());
                HIBatterySettings.Add(new HISettingItemViewModel());

                HIDeviceSettings.Add(new HISettingItemViewModel());
                HIMixInSettings.Add(new HISettingItemViewModel());

                HIAccessorySettings.Add(new HISettingItemViewModel());
            }

            // Each section holds the same collection instance as the matching list property, so
            // edits to the items show through both.
            HISettingSections.Add(new HISettingSectionViewModel { Name = "Hearing Instruments", Settings = HISettings });
            HISettingSections.Add(new HISettingSectionViewModel { Name = "BatteryLevels", Settings = HIBatterySettings });
            HISettingSections.Add(new HISettingSectionViewModel { Name = "Devices", Settings = HIDeviceSettings });
            HISettingSections.Add(new HISettingSectionViewModel { Name = "Mix-In state", Settings = HIMixInSettings });
            HISettingSections.Add(new HISettingSectionViewModel { Name = "Accessoires", Settings = HIAccessorySettings });
            // Produces the strings "1" through "10", all of which Convert.ToByte in the battery
            // level setters accepts.
            for (byte i = 1; i <= 10; i++)
            {
                TestBatteryLevels.Add(i.ToString());
            }
        }

        /// <summary>
        /// Overwrites the name, selection, enable flags and commands of each slot from the current
        /// instrument state. It adds and removes no items, and it indexes fixed positions that
        /// SetupLists must already have created.
        /// </summary>
        void ReCreateHISettingLists()
        {
            var notUsed = HISettings[0];
            notUsed.Name = "Not Used";
            notUsed.LeftButtonSelected = HIStateNotUsedLeft;
            notUsed.RightButtonSelected = HIStateNotUsedRight;
            notUsed.LeftButtonEnabled = DemoMode;
            notUsed.RightButtonEnabled = DemoMode;
            notUsed.LeftButtonSelectCommand = OnNotUsedHISwitchLeftToggleCommand;
            notUsed.RightButtonSelectCommand = OnNotUsedHISwitchRightToggleCommand;

            var paired = HISettings[1];
            paired.Name = "Paired";
            paired.LeftButtonSelected = HIStatePairedLeft;
            paired.RightButtonSelected = HIStatePairedRight;
            paired.LeftButtonEnabled = DemoMode;
            paired.RightButtonEnabled = DemoMode;
            paired.LeftButtonSelectCommand = OnPairedHISwitchLeftToggleCommand;
            paired.RightButtonSelectCommand = OnPairedHISwitchRightToggleCommand;

            var connecting = HISettings[2];
            connecting.Name = "Connecting";
            connecting.LeftButtonSelected = HIStateConnectingLeft;
            connecting.RightButtonSelected = HIStateConnectingRight;
            connecting.LeftButtonEnabled = DemoMode;
            connecting.RightButtonEnabled = DemoMode;
            connecting.LeftButtonSelectCommand = OnConnectingHISwitchLeftToggleCommand;
            connecting.RightButtonSelectCommand = OnConnectingHISwitchRightToggleCommand;

            var connected = HISettings[3];
            connected.Name = "Connected";
            connected.LeftButtonSelected = HIStateConnectedLeft;
            connected.RightButtonSelected = HIStateConnectedRight;
            connected.LeftButtonEnabled = DemoMode;
            connected.RightButtonEnabled = DemoMode;
            connected.LeftButtonSelectCommand = OnConnectedHISwitchLeftToggleCommand;
            connected.RightButtonSelectCommand = OnConnectedHISwitchRightToggleCommand;

            // Spinner row. It is enabled like the charging switch, in demo mode for rechargeable
            // instruments, and shows each side's current level.
            var set = HIBatterySettings[0];
            set.Name = "BatteryLevel";
            set.LeftButtonEnabled = IsChargingLeftEnabled;
            set.RightButtonEnabled = IsChargingRightEnabled;
            set.LeftSideValue = SelectedLeftBatteryLevel;
            set.RightSideValue = SelectedRightBatteryLevel;
            set.LeftSpinnerSelectCommand = OnBatteryLevelSelectLeftCommand;
            set.RightSpinnerSelectCommand = OnBatteryLevelSelectRightCommand;
            // Both sides point at the same TestBatteryLevels instance.
            set.RightSideValues = set.LeftSideValues = TestBatteryLevels;

            // Selected while the level is 10. Pressing it runs ToggleBatteryStatus, which goes
            // from 10 to 1 and back, and it is enabled only in demo mode on a Connected
            // instrument.
            var hiSetSB1 = HIBatterySettings[1];
            hiSetSB1.Name = "BatteryLow";
            hiSetSB1.LeftButtonSelected = BatteryLevelMaxLeft;
            hiSetSB1.RightButtonSelected = BatteryLevelMaxRight;
            hiSetSB1.LeftButtonEnabled = DemoModeHIConnectedLeft;
            hiSetSB1.RightButtonEnabled = DemoModeHIConnectedRight;
            hiSetSB1.LeftButtonSelectCommand = OnBatterySwitchLeftToggleCommand;
            hiSetSB1.RightButtonSelectCommand = OnBatterySwitchRightToggleCommand;

            var hiSetSB2 = HIBatterySettings[2];
            hiSetSB2.Name = "Charging";
            hiSetSB2.LeftButtonSelected = IsChargingLeft;
            hiSetSB2.RightButtonSelected = IsChargingRight;
            hiSetSB2.LeftButtonEnabled = IsChargingLeftEnabled;
            hiSetSB2.RightButtonEnabled = IsChargingRightEnabled;
            hiSetSB2.LeftButtonSelectCommand = OnChargingLeftToggleCommand;
            hiSetSB2.RightButtonSelectCommand = OnChargingRightToggleCommand;

            var hiSetSB3 = HIBatterySettings[3];
            hiSetSB3.Name = "Rechargeable";
            hiSetSB3.LeftButtonSelected = IsRechargeableLeft;
            hiSetSB3.RightButtonSelected = IsRechargeableRight;
            hiSetSB3.LeftButtonEnabled = DemoMode;
            hiSetSB3.RightButtonEnabled = DemoMode;
            hiSetSB3.LeftButtonSelectCommand = OnIsRechargeableLeftSwitchToggleCommand;
            hiSetSB3.RightButtonSelectCommand = OnIsRechargeableRightSwitchToggleCommand;

            // This row sets only its enable flags, from RSSI availability, and has no commands.
            var hiSetSB4 = HIBatterySettings[4];
            hiSetSB4.Name = "RSSI (dB)";
            hiSetSB4.LeftButtonEnabled = RSSIAvailableLeft;
            hiSetSB4.RightButtonEnabled = RSSIAvailableRight;

            // Adjustable only in demo mode on a Connected instrument with a program index from
            // First to Third.
            var devHasDevice = HIDeviceSettings[0];
            devHasDevice.Name = "Has Device";
            devHasDevice.LeftButtonSelected = HasDeviceLeft;
            devHasDevice.RightButtonSelected = HasDeviceRight;
            devHasDevice.LeftButtonEnabled = HasDeviceAdjustmentAllowedLeft;
            devHasDevice.RightButtonEnabled = HasDeviceAdjustmentAllowedRight;
            devHasDevice.LeftButtonSelectCommand = OnHasDeviceSwitchLeftToggleCommand;
            devHasDevice.RightButtonSelectCommand = OnHasDeviceSwitchRightToggleCommand;

            // Enabled only when the selected program's category is DeviceStreamer, so a Third
            // program set to DeviceAudioInput leaves this switch disabled.
            var devIsDeviceConnected = HIDeviceSettings[1];
            devIsDeviceConnected.Name = "Connected";
            devIsDeviceConnected.LeftButtonSelected = IsDeviceConnectedLeft;
            devIsDeviceConnected.RightButtonSelected = IsDeviceConnectedRight;
            devIsDeviceConnected.LeftButtonEnabled = DemoModeHIConnectedHasStreamerDeviceLeft;
            devIsDeviceConnected.RightButtonEnabled = DemoModeHIConnectedHasStreamerDeviceRight;
            devIsDeviceConnected.LeftButtonSelectCommand = OnIsDeviceConnectedSwitchLeftToggleCommand;
            devIsDeviceConnected.RightButtonSelectCommand = OnIsDeviceConnectedSwitchRightToggleCommand;

            // On Android both sides stay disabled through IsiPhoneMixInEnabled.
            var mixInIphone = HIMixInSettings[0];
            mixInIphone.Name = "iPhone";
            mixInIphone.LeftButtonSelected = IsiPhoneMixInLeft;
            mixInIphone.RightButtonSelected = IsiPhoneMixInRight;
            mixInIphone.LeftButtonEnabled = IsiPhoneMixInLeftEnabled;
            mixInIphone.RightButtonEnabled = IsiPhoneMixInRightEnabled;
            mixInIphone.LeftButtonSelectCommand = OniPhoneMixInLeftToggleCommand;
            mixInIphone.RightButtonSelectCommand = OniPhoneMixInRightToggleCommand;

            var mixInBtb = HIMixInSettings[1];
            mixInBtb.Name = "BTB";
            mixInBtb.LeftButtonSelected = IsBTBMixInLeft;
            mixInBtb.RightButtonSelected = IsBTBMixInRight;
            mixInBtb.LeftButtonEnabled = IsBTBMixInLeftEnabled;
            mixInBtb.RightButtonEnabled = IsBTBMixInRightEnabled;
            mixInBtb.LeftButtonSelectCommand = OnBTBMixInLeftToggleCommand;
            mixInBtb.RightButtonSelectCommand = OnBTBMixInRightToggleCommand;

            // The accessory pairing switches need only demo mode, not a connected instrument.
            var rc = HIAccessorySettings[0];
            rc.Name = "Remote Ctrl";
            rc.LeftButtonSelected = IsRemoteControlPairedLeft;
            rc.RightButtonSelected = IsRemoteControlPairedRight;
            rc.LeftButtonEnabled = DemoMode;
            rc.RightButtonEnabled = DemoMode;
            rc.LeftButtonSelectCommand = OnIsRemoteControlPairedSwitchLeftToggleCommand;
            rc.RightButtonSelectCommand = OnIsRemoteControlPairedSwitchRightToggleCommand;
            var btb = HIAccessorySettings[1];
            btb.Name = "BTB";
            btb.LeftButtonSelected = IsBTBPairedLeft;
            btb.RightButtonSelected = IsBTBPairedRight;
            btb.LeftButtonEnabled = DemoMode;
            btb.RightButtonEnabled = DemoMode;
            btb.LeftButtonSelectCommand = OnIsBTBPairedSwitchLeftToggleCommand;
            btb.RightButtonSelectCommand = OnIsBTBPairedSwitchRightToggleCommand;
        }
        #endregion
    }
}
