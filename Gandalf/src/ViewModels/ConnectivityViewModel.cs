/*
 * Drives the connectivity status screen for a pair of hearing instruments by funnelling instrument
 * property changes, Bluetooth state changes and hearing system switches into AnalyzeConnectivity.
 * That method resets the issue flags, works out per-side connection, streaming and mix-in
 * conditions, and decides whether zero, one or two streamer slots are shown. It then writes the
 * bound visibility, image and label properties and raises ConnectivityUpdated. The same flags feed
 * SetHomeDisableState, whose result is written into the home screen singleton, and the dialog
 * commands, which pick their text from the current issue and battery state. The constructor must
 * create the managers and animated view models before its first analysis. Swapping the current
 * hearing system detaches the old instruments, attaches the new ones and reruns the analysis.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BLE;
using Common;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.Helpers;
using Gandalf.Managers.BondManager;
using Gandalf.Managers.CallManager;
using Gandalf.Managers.NotificationPermission;
using Model;
using Gandalf.NotificationPermission;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Help;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.ViewModels
{
    /// <summary>
    /// Bindable state is exposed in two ways. Properties set through SetProperty raise
    /// PropertyChanged only when the value changes. Most hand-written setters below raise it on
    /// every assignment, so a view bound to them gets a notice on each AnalyzeConnectivity pass
    /// even when nothing moved.
    /// </summary>
    public class ConnectivityViewModel : MvxViewModel
    {
        #region ImageConstants
        /// <summary>
        /// Image names handed to the view through CenterStreamerImage, LeftStreamerImage and
        /// RightStreamerImage, all chosen by GetStreamerImage.
        /// </summary>
        private const string BTBImage = "con_phoneclip_m";
        private const string DAIImage = "con_dai_m";
        private const string CoilImage = "con_coil_m";
        private const string MiniMicImage = "con_minimic_m";
        private const string StreamerImage = "con_streamer_m";
        private const string PhoneIconImage = "con_phone_m";
        /// <summary>
        /// Per-side icon names for the hearing instruments; the charging variant is picked only
        /// while that side charges with no connection issue, see EvaluateLeftIconViewModel.
        /// </summary>
        private const string _rightHiNormalImage = "con_hearingaid_right_m";
        private const string _rightHiChargingImage = "con_battery_charge_right_m";
        private const string _leftHiNormalImage = "con_hearingaid_left_m";
        private const string _leftHiChargingImage = "con_battery_charge_left_m";
        #endregion

        #region Members
        /// <summary>
        /// Identifier handed to CreateSimpleNotification for the battery-low notification; it is a
        /// public constant, so it is readable outside this class.
        /// </summary>
        public const string BatteryLowMelodyPlayedIdentifer = "GNBatteryLowMelodyPlayed";
        /// <summary>
        /// Asked by CheckBluetoothBonded whether the bond alert should appear; assigned once in the
        /// constructor.
        /// </summary>
        private readonly IShowBondAlertUseCase ShowBondUseCase;
        /// <summary>
        /// True while the bond alert is on screen; both of its buttons set it back to false, which
        /// lets a later CheckBluetoothBonded call show it again.
        /// </summary>
        private bool bondDialogShown;
        private bool leftSingleStreamerConnectionIssue;
        private bool rightSingleStreamerConnectionIssue;
        private IconViewModel rightHIImage;
        private IconViewModel leftHIImage;
        private string centerStreamerImage;
        private string centerStreamerLabel;
        private bool centerStreamerIssue;
        private string leftStreamerLabel;
        private string rightStreamerLabel;
        private string leftStreamerImage;
        private string rightStreamerImage;
        private bool leftDoubleStreamerConnectionIssue;
        private bool rightDoubleStreamerConnectionIssue;
        /// <summary>
        /// Backing value for NumberOfStreamers: 0, 1 or 2, chosen in AnalyzeConnectivity and used
        /// there to pick the streamer layout.
        /// </summary>
        private int numberOfStreamers;
        private bool leftSideChargingVisible;
        private bool rightSideChargingVisible;
        private bool leftSideLabelVisible;
        private bool rightSideLabelVisible;
        private bool leftSideVisible;
        private bool rightSideVisible;
        private bool leftHIConnectionPulseVisible;
        private bool rightHIConnectionPulseVisible;
        private bool leftBatteryImageVisible;
        private bool rightBatteryImageVisible;
        private bool leftStreamerItemsVisible;
        private bool rightStreamerItemsVisible;
        private bool oneStreamerItemsVisible;
        private bool rightStreamerConnectionImageVisible;
        private bool leftStreamerConnectionImageVisible;
        private bool leftStreamerConnectionPulseVisible;
        private bool rightStreamerConnectionPulseVisible;
        private bool noHearingAidsPairedImageVisible;
        private bool noHearingAidsPairedLabelVisible;
        private bool blueToothElementsVisible;
        /// <summary>
        /// Cached copies of ChargingManager's per-side charging flags, refreshed only in
        /// AnalyzeConnectivity; UpdateChargingStatus, the icons and the dialogs read these copies,
        /// not the manager.
        /// </summary>
        private bool leftSideIsCharging;
        private bool rightSideIsCharging;
        private LabelViewModel turnOnBluetoothHeaderLabelModel;
        private LabelViewModel turnOnBluetoothLabelModel;
        private string blueToothImageName;
        private string showMeHowTitle;

        /// <summary>
        /// Animated view models created once in the constructor; their setters ignore any
        /// assignment after the first, so each slot keeps a single instance for the life of this
        /// object.
        /// </summary>
        private AnimatedChargingViewModel _leftHIAnimatedCharging;
        private AnimatedChargingViewModel _rightHIAnimatedCharging;
        private AnimatedAlertViewModel _leftHIConnectionPulse;
        private AnimatedAlertViewModel _rightHIConnectionPulse;
        private AnimatedAlertViewModel _leftStreamerConnectionPulse;
        private AnimatedAlertViewModel _rightStreamerConnectionPulse;
        private AnimatedAlertViewModel _watchConnectionPulse;

        /// <summary>
        /// Source of the current hearing system, demo mode and RunningInDevice; IsInDemoMode treats
        /// a null model as demo mode.
        /// </summary>
        private IHearingModel hearingModel;
        /// <summary>
        /// The hearing system whose instruments are currently subscribed; replaced by
        /// AttachToHearingSystem whenever the model's current system changes.
        /// </summary>
        internal IHearingSystem hearingSystem;

        /// <summary>
        /// Instruments of the attached hearing system, reassigned on each attach; the command
        /// lambdas read these fields when they run, so they act on whatever instruments are
        /// attached at that moment.
        /// </summary>
        public IHearingInstrument HiLeft;
        public IHearingInstrument HiRight;

        /// <summary>
        /// Light-theme font styles used only by the help page built in ShowMeHowDialog.
        /// </summary>
        private FontStyle HeaderFonstyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft;
        private FontStyle TitleFonstyle = SharedThemeManager.LightTheme.FontStyles.Title;
        private FontStyle BodyFonstyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonInactive;

        /// <summary>
        /// Dialog buttons built once in the constructor; DoShowBatteryDialog passes
        /// BatteryDialogLearnMoreButton as its only button.
        /// </summary>
        public DialogButtonViewModel DeviceOrHearingInstrumentIssueDialogOkButton;
        public DialogButtonViewModel BatteryDialogLearnMoreButton;
        public DialogButtonViewModel BatteryDialogCancelButton;

        /// <summary>
        /// Backing field for MainViewModel; assigning the property also re-evaluates the home
        /// disable state.
        /// </summary>
        private MainViewModel mainViewModel;
        #endregion

        #region Properties

        /// <summary>
        /// Bluetooth manager; its OnStateChanged event reruns the analysis, and its State decides
        /// BlueToothEnabled when running on a device.
        /// </summary>
        protected IBLEManager BleManager { get; private set; }

        /// <summary>
        /// Source of per-side battery levels, charging flags, charging support and the charging
        /// part of the home disable state.
        /// </summary>
        protected IChargingManager ChargingManager { get; private set; }

        /// <summary>
        /// Set in OnBLEStateChanged and again in every AnalyzeConnectivity pass, where it is forced
        /// to true when not running on a device.
        /// </summary>
        public bool BlueToothEnabled { get; private set; }

        /// <summary>
        /// Computed on each read: true when no paired instrument reports NotCharging, so with no
        /// paired instruments at all it is also true.
        /// </summary>
        public bool SystemChargingState
        {
            get { return GetSystemChargingState(); }
        }

        /// <summary>
        /// Derived, with no backing field: false whenever the no-pairing image or the Bluetooth
        /// prompt is showing. The setters of those two flags, and of the no-pairing label, raise
        /// its change notice themselves.
        /// </summary>
        public bool NormalUIActive
        {
            get { return !NoHearingAidsPairedImageVisible && !BlueToothElementsVisible; }
        }

        /// <summary>
        /// True only when the charging manager supports charging, at least one cached side flag is
        /// charging and IsThereSomethingWrong finds nothing; a single connection issue, or an empty
        /// battery on a side that is not charging, hides it.
        /// </summary>
        public bool ShowCharging
        {
            get { return ChargingManager.BatteryChargingSupported == true && (LeftSideIsCharging || RightSideIsCharging) && IsThereSomethingWrong() == false; }
        }

        /// <summary>
        /// Single-streamer issue flags, set only in the one-streamer branch of AnalyzeConnectivity
        /// and combined there into CenterStreamerIssue.
        /// </summary>
        public bool LeftSingleStreamerConnectionIssue
        {
            get { return leftSingleStreamerConnectionIssue; }
            set { SetProperty(ref leftSingleStreamerConnectionIssue, value); }
        }

        public bool RightSingleStreamerConnectionIssue
        {
            get { return rightSingleStreamerConnectionIssue; }
            set { SetProperty(ref rightSingleStreamerConnectionIssue, value); }
        }

        /// <summary>
        /// Replaced by a new IconViewModel from EvaluateRightIconViewModel on each analysis pass.
        /// </summary>
        public IconViewModel RightHIImage
        {
            get { return rightHIImage; }
            private set { SetProperty(ref rightHIImage, value); }
        }

        public IconViewModel LeftHIImage
        {
            get { return leftHIImage; }
            private set { SetProperty(ref leftHIImage, value); }
        }

        /// <summary>
        /// Center slot image and label, filled only when NumberOfStreamers is 1; ResetIssues clears
        /// them to empty strings at the start of every pass.
        /// </summary>
        public string CenterStreamerImage
        {
            get { return centerStreamerImage; }
            set { SetProperty(ref centerStreamerImage, value); }
        }

        public string CenterStreamerLabel
        {
            get { return centerStreamerLabel; }
            set { SetProperty(ref centerStreamerLabel, value); }
        }

        public bool CenterStreamerIssue
        {
            get { return centerStreamerIssue; }
            set { SetProperty(ref centerStreamerIssue, value); }
        }

        /// <summary>
        /// Per-side streamer labels, filled when NumberOfStreamers is 2 and cleared by ResetIssues
        /// on every pass.
        /// </summary>
        public string LeftStreamerLabel
        {
            get { return leftStreamerLabel; }
            set { SetProperty(ref leftStreamerLabel, value); }
        }

        public string RightStreamerLabel
        {
            get { return rightStreamerLabel; }
            set { SetProperty(ref rightStreamerLabel, value); }
        }

        /// <summary>
        /// Per-side streamer images are filled with the two-streamer layout but are not cleared by
        /// ResetIssues, so they keep their last value while that layout is hidden.
        /// </summary>
        public string LeftStreamerImage
        {
            get { return leftStreamerImage; }
            set { SetProperty(ref leftStreamerImage, value); }
        }

        public string RightStreamerImage
        {
            get { return rightStreamerImage; }
            set { SetProperty(ref rightStreamerImage, value); }
        }

        /// <summary>
        /// Double-streamer issue flags, set in the two-streamer branches when a side is streaming
        /// or in a qualifying program but its device is not connected.
        /// </summary>
        public bool LeftDoubleStreamerConnectionIssue
        {
            get { return leftDoubleStreamerConnectionIssue; }
            set { SetProperty(ref leftDoubleStreamerConnectionIssue, value); }
        }

        public bool RightDoubleStreamerConnectionIssue
        {
            get { return rightDoubleStreamerConnectionIssue; }
            set { SetProperty(ref rightDoubleStreamerConnectionIssue, value); }
        }

        /// <summary>
        /// Per-side streamer issue, raised in any streamer branch; it drives the device dialog,
        /// IsThereSomethingWrong and the home disable state.
        /// </summary>
        public bool LeftStreamerConnectionIssue { get; private set; }

        public bool RightStreamerConnectionIssue { get; private set; }

        /// <summary>
        /// Per-side hearing instrument issue: true when that instrument's State is Paired, as
        /// decided by CheckConnectivityForHi.
        /// </summary>
        public bool LeftConnectionIssue { get; private set; }

        public bool RightConnectionIssue { get; private set; }

        /// <summary>
        /// Either of these shows the no-pairing image and label and counts as something wrong; both
        /// are reset to false at the start of each pass.
        /// </summary>
        public bool UnsupportedButConnectedHearingAids { get; private set; }

        public bool NoPairedHearingAids { get; private set; }

        public WatchConnectivity WatchConnectionState { get; private set; }

        /// <summary>
        /// Private setter through SetProperty, so PropertyChanged fires only when the count
        /// actually changes.
        /// </summary>
        public int NumberOfStreamers
        {
            get { return numberOfStreamers; }
            private set { SetProperty(ref numberOfStreamers, value); }
        }

        /// <summary>
        /// The charging indicator and the plain label of a side never show together:
        /// AnalyzeConnectivity shows the charging one when the instrument supports battery charging
        /// and the label otherwise, both only while the side is visible.
        /// </summary>
        public bool LeftSideChargingVisible
        {
            get { return leftSideChargingVisible; }
            set
            {
                leftSideChargingVisible = value;
                RaisePropertyChanged(() => LeftSideChargingVisible);
            }
        }

        public bool RightSideChargingVisible
        {
            get { return rightSideChargingVisible; }
            set
            {
                rightSideChargingVisible = value;
                RaisePropertyChanged(() => RightSideChargingVisible);
            }
        }

        public bool LeftSideLabelVisible
        {
            get { return leftSideLabelVisible; }
            set
            {
                leftSideLabelVisible = value;
                RaisePropertyChanged(() => LeftSideLabelVisible);
            }
        }

        public bool RightSideLabelVisible
        {
            get { return rightSideLabelVisible; }
            set
            {
                rightSideLabelVisible = value;
                RaisePropertyChanged(() => RightSideLabelVisible);
            }
        }

        /// <summary>
        /// Per-side visibility: true when that instrument's State is not NotUsed and the normal UI
        /// is active.
        /// </summary>
        public bool LeftSideVisible
        {
            get { return leftSideVisible; }
            set
            {
                leftSideVisible = value;
                RaisePropertyChanged(() => LeftSideVisible);
            }
        }

        public bool RightSideVisible
        {
            get { return rightSideVisible; }
            set
            {
                rightSideVisible = value;
                RaisePropertyChanged(() => RightSideVisible);
            }
        }

        /// <summary>
        /// HI connection pulse: shown when the side is visible and has a connection issue.
        /// </summary>
        public bool LeftHIConnectionPulseVisible
        {
            get { return leftHIConnectionPulseVisible; }
            set
            {
                leftHIConnectionPulseVisible = value;
                RaisePropertyChanged(() => LeftHIConnectionPulseVisible);
            }
        }

        public bool RightHIConnectionPulseVisible
        {
            get { return rightHIConnectionPulseVisible; }
            set
            {
                rightHIConnectionPulseVisible = value;
                RaisePropertyChanged(() => RightHIConnectionPulseVisible);
            }
        }

        /// <summary>
        /// Battery image flags are written only when the side is visible without a connection
        /// issue; in every other case they keep the value from an earlier pass.
        /// </summary>
        public bool LeftBatteryImageVisible
        {
            get { return leftBatteryImageVisible; }
            set
            {
                leftBatteryImageVisible = value;
                RaisePropertyChanged(() => LeftBatteryImageVisible);
            }
        }

        public bool RightBatteryImageVisible
        {
            get { return rightBatteryImageVisible; }
            set
            {
                rightBatteryImageVisible = value;
                RaisePropertyChanged(() => RightBatteryImageVisible);
            }
        }

        /// <summary>
        /// Streamer slot visibility: two side slots for two streamers, one center slot for one
        /// streamer; the mix-in overrides at the end of AnalyzeConnectivity can still hide them.
        /// </summary>
        public bool LeftStreamerItemsVisible
        {
            get { return leftStreamerItemsVisible; }
            set
            {
                leftStreamerItemsVisible = value;
                RaisePropertyChanged(() => LeftStreamerItemsVisible);
            }
        }

        public bool RightStreamerItemsVisible
        {
            get { return rightStreamerItemsVisible; }
            set
            {
                rightStreamerItemsVisible = value;
                RaisePropertyChanged(() => RightStreamerItemsVisible);
            }
        }

        public bool OneStreamerItemsVisible
        {
            get { return oneStreamerItemsVisible; }
            set
            {
                oneStreamerItemsVisible = value;
                RaisePropertyChanged(() => OneStreamerItemsVisible);
            }
        }

        /// <summary>
        /// Per-side streamer connection image, only ever true inside the one-streamer layout.
        /// </summary>
        public bool RightStreamerConnectionImageVisible
        {
            get { return rightStreamerConnectionImageVisible; }
            set
            {
                rightStreamerConnectionImageVisible = value;
                RaisePropertyChanged(() => RightStreamerConnectionImageVisible);
            }
        }

        public bool LeftStreamerConnectionImageVisible
        {
            get { return leftStreamerConnectionImageVisible; }
            set
            {
                leftStreamerConnectionImageVisible = value;
                RaisePropertyChanged(() => LeftStreamerConnectionImageVisible);
            }
        }

        /// <summary>
        /// Streamer pulse flags; ResetIssues sets both false, then the streamer branches and the
        /// mix-in overrides decide them.
        /// </summary>
        public bool LeftStreamerConnectionPulseVisible
        {
            get { return leftStreamerConnectionPulseVisible; }
            set
            {
                leftStreamerConnectionPulseVisible = value;
                RaisePropertyChanged(() => LeftStreamerConnectionPulseVisible);
            }
        }

        public bool RightStreamerConnectionPulseVisible
        {
            get { return rightStreamerConnectionPulseVisible; }
            set
            {
                rightStreamerConnectionPulseVisible = value;
                RaisePropertyChanged(() => RightStreamerConnectionPulseVisible);
            }
        }

        /// <summary>
        /// Besides its own notice this setter raises NormalUIActive, which reads this value; the
        /// label and Bluetooth setters below do the same.
        /// </summary>
        public bool NoHearingAidsPairedImageVisible
        {
            get { return noHearingAidsPairedImageVisible; }
            set
            {
                noHearingAidsPairedImageVisible = value;
                RaisePropertyChanged(() => NoHearingAidsPairedImageVisible);
                RaisePropertyChanged(() => NormalUIActive);
            }
        }

        public bool NoHearingAidsPairedLabelVisible
        {
            get { return noHearingAidsPairedLabelVisible; }
            set
            {
                noHearingAidsPairedLabelVisible = value;
                RaisePropertyChanged(() => NoHearingAidsPairedLabelVisible);
                RaisePropertyChanged(() => NormalUIActive);
            }
        }

        /// <summary>
        /// True when not in demo mode and Bluetooth is off; it turns NormalUIActive false and so
        /// hides both sides and every streamer slot.
        /// </summary>
        public bool BlueToothElementsVisible
        {
            get { return blueToothElementsVisible; }
            set
            {
                blueToothElementsVisible = value;
                RaisePropertyChanged(() => BlueToothElementsVisible);
                RaisePropertyChanged(() => NormalUIActive);
            }
        }

        /// <summary>
        /// Unlike the other hand-written setters these skip the notice when the value is unchanged;
        /// the setter is private, so only AnalyzeConnectivity updates them from ChargingManager.
        /// </summary>
        public bool LeftSideIsCharging
        {
            get { return leftSideIsCharging; }
            private set
            {
                if (leftSideIsCharging == value)
                    return;
                leftSideIsCharging = value;
                RaisePropertyChanged(() => LeftSideIsCharging);
            }
        }

        public bool RightSideIsCharging
        {
            get { return rightSideIsCharging; }
            private set
            {
                if (rightSideIsCharging == value)
                    return;
                rightSideIsCharging = value;
                RaisePropertyChanged(() => RightSideIsCharging);
            }
        }

        /// <summary>
        /// Battery levels copied from ChargingManager; AnalyzeConnectivity keeps the previous pair
        /// just long enough to detect a drop to Empty.
        /// </summary>
        public BatteryLevel LeftBatteryLevel { get; private set; }

        public BatteryLevel RightBatteryLevel { get; private set; }

        /// <summary>
        /// Per side: connected, and the selected program is a streaming program that is available.
        /// </summary>
        public bool LeftSideConnectedAndStreamerPaired { get; private set; }

        public bool RightSideConnectedAndStreamerPaired { get; private set; }

        /// <summary>
        /// Per side: connected, and the selected program is an auto program with BTB selected, a
        /// DeviceAudioInput program whose TSGEnabled is false, or a DeviceTelecoil program.
        /// </summary>
        public bool LeftSideConnectedAndInLegalAutoprogram { get; private set; }

        public bool RightSideConnectedAndInLegalAutoprogram { get; private set; }

        /// <summary>
        /// Per side: platform at or above Dooku1, mix-in supported, mix-in state BTBMixIn, and the
        /// side connected.
        /// </summary>
        public bool DookuSpecialBtbCaseLeft { get; private set; }

        public bool DookuSpecialBtbCaseRight { get; private set; }

        /// <summary>
        /// Per side: the same platform and support test with state IPhoneMixIn, true only while no
        /// call is in progress.
        /// </summary>
        public bool DookuMixInCaseIphoneLeft { get; private set; }

        public bool DookuMixInCaseIphoneRight { get; private set; }

        /// <summary>
        /// Per side: the same platform and support test with any mix-in state other than NoMixIn,
        /// true only during a call.
        /// </summary>
        public bool DookuMixInCaseInCallLeft { get; private set; }

        public bool DookuMixInCaseInCallRight { get; private set; }

        /// <summary>
        /// Theme colors handed to the icon models: TextFontColor for the idle state,
        /// DeviceFailureTintColor for an issue and DeviceSuccessTintColor while charging.
        /// </summary>
        public PelnoDor TextFontColor
        {
            get
            {
                return SharedThemeManager.DarkTheme.Background3;
            }
        }

        public PelnoDor DeviceFailureTintColor
        {
            get
            {
                return SharedThemeManager.DarkTheme.Alert;
            }
        }

        public PelnoDor DeviceSuccessTintColor
        {
            get
            {
                return SharedThemeManager.DarkTheme.Success;
            }
        }

        public PelnoDor ShowMeHowTitleNormalColor
        {
            get
            {
                return SharedThemeManager.DarkTheme.Element;
            }
        }

        public PelnoDor ShowMeHowTitleHighlightColor
        {
            get { return PelnoDor.WhiteColor; }
        }

        /// <summary>
        /// Bluetooth prompt labels, built once in the constructor with their text and font styles.
        /// </summary>
        public LabelViewModel TurnOnBluetoothHeaderLabelModel
        {
            get { return turnOnBluetoothHeaderLabelModel; }
            set
            {
                turnOnBluetoothHeaderLabelModel = value;
                RaisePropertyChanged(() => TurnOnBluetoothHeaderLabelModel);
            }
        }

        public LabelViewModel TurnOnBluetoothLabelModel
        {
            get { return turnOnBluetoothLabelModel; }
            set
            {
                turnOnBluetoothLabelModel = value;
                RaisePropertyChanged(() => TurnOnBluetoothLabelModel);
            }
        }

        /// <summary>
        /// Raises its notice only when the name actually changes, as ShowMeHowTitle does below.
        /// </summary>
        public string BlueToothImageName
        {
            get { return blueToothImageName; }
            set
            {
                if (blueToothImageName != value)
                {
                    blueToothImageName = value;
                    RaisePropertyChanged(() => BlueToothImageName);
                }
            }
        }

        public string ShowMeHowTitle
        {
            get { return showMeHowTitle; }
            set
            {
                if (showMeHowTitle != value)
                {
                    showMeHowTitle = value;
                    RaisePropertyChanged(() => ShowMeHowTitle);
                }
            }
        }

        public FontStyle ShowMeHowFontStyle
        {
            get { return SharedThemeManager.DarkTheme.FontStyles.Button1; }
        }

        /// <summary>
        /// With no model it reports true, which in AnalyzeConnectivity suppresses the Bluetooth-off
        /// prompt and the Bluetooth part of the no-pairing image.
        /// </summary>
        public bool IsInDemoMode
        {
            get
            {
                if (hearingModel != null)
                {
                    return hearingModel.DemoMode;
                }

                return true;
            }
        }

        /// <summary>
        /// Set-once: when a value is already stored the setter does nothing, so later assignments
        /// are dropped without any notice.
        /// </summary>
        public AnimatedChargingViewModel LeftHIAnimatedCharging
        {
            get { return _leftHIAnimatedCharging; }
            set
            {
                if (_leftHIAnimatedCharging == null)
                {
                    _leftHIAnimatedCharging = value;
                    RaisePropertyChanged(() => LeftHIAnimatedCharging);
                }
            }
        }

        public AnimatedChargingViewModel RightHIAnimatedCharging
        {
            get { return _rightHIAnimatedCharging; }
            set
            {
                if (_rightHIAnimatedCharging == null)
                {
                    _rightHIAnimatedCharging = value;
                    RaisePropertyChanged(() => RightHIAnimatedCharging);
                }
            }
        }

        public AnimatedAlertViewModel LeftHIConnectionPulse
        {
            get { return _leftHIConnectionPulse; }
            set
            {
                if (_leftHIConnectionPulse == null)
                {
                    _leftHIConnectionPulse = value;
                    RaisePropertyChanged(() => LeftHIConnectionPulse);
                }
            }
        }

        public AnimatedAlertViewModel RightHIConnectionPulse
        {
            get { return _rightHIConnectionPulse; }
            set
            {
                if (_rightHIConnectionPulse == null)
                {
                    _rightHIConnectionPulse = value;
                    RaisePropertyChanged(() => RightHIConnectionPulse);
                }
            }
        }

        public AnimatedAlertViewModel LeftStreamerConnectionPulse
        {
            get { return _leftStreamerConnectionPulse; }
            set
            {
                if (_leftStreamerConnectionPulse == null)
                {
                    _leftStreamerConnectionPulse = value;
                    RaisePropertyChanged(() => LeftStreamerConnectionPulse);
                }
            }
        }

        public AnimatedAlertViewModel RightStreamerConnectionPulse
        {
            get { return _rightStreamerConnectionPulse; }
            set
            {
                if (_rightStreamerConnectionPulse == null)
                {
                    _rightStreamerConnectionPulse = value;
                    RaisePropertyChanged(() => RightStreamerConnectionPulse);
                }
            }
        }

        public AnimatedAlertViewModel WatchConnectionPulse
        {
            get { return _watchConnectionPulse; }
            set
            {
                if (_watchConnectionPulse == null)
                {
                    _watchConnectionPulse = value;
                    RaisePropertyChanged(() => WatchConnectionPulse);
                }
            }
        }

        /// <summary>
        /// Header for the status tab, created in the constructor with its demo mode part forced
        /// hidden.
        /// </summary>
        public HeaderViewModel HeaderViewModel { get; set; }

        /// <summary>
        /// Each assignment reruns EvaluateHomeDisableState; UpdateChargingStatus does nothing until
        /// this value and its Home are set.
        /// </summary>
        public MainViewModel MainViewModel
        {
            get { return mainViewModel; }
            set
            {
                mainViewModel = value;
                EvaluateHomeDisableState();
            }
        }

        #endregion

		#region Methods for Events


		/// <summary>
		/// Raised at the end of every AnalyzeConnectivity pass, once all bound properties are
		/// final, and by OnConnectivityCharging.
		/// </summary>
		public event EventHandler ConnectivityUpdated;
		/// <summary>
		/// Raised after a hearing system switch has been attached and analysed.
		/// </summary>
		public event EventHandler DemoModeUpdated;

        /// <summary>
        /// Called when the screen gains focus; may show the Bluetooth bond alert if it is not
        /// already on screen.
        /// </summary>
        public void OnFocused()
        {
            CheckBluetoothBonded();
        }

		public void OnConnectivityUpdated()
		{
			ConnectivityUpdated.Raise(this, EventArgs.Empty);
		}

		/// <summary>
		/// Raises the same ConnectivityUpdated event as OnConnectivityUpdated, so listeners cannot
		/// tell the two callers apart.
		/// </summary>
		public void OnConnectivityCharging()
		{
			ConnectivityUpdated.Raise(this, EventArgs.Empty);
		}

		public void OnDemoModeUpdated()
		{
			DemoModeUpdated.Raise(this, EventArgs.Empty);
		}

		#endregion

        #region MvxCommands

        public IMvxCommand ShowDeviceDialogCommand { get; set; }

        public IMvxCommand ShowHiDialogCommand { get; set; }

		public IMvxCommand ShowLeftBatteryDialogCommand { get; set; }

		public IMvxCommand ShowRightBatteryDialogCommand { get; set; }

		public IMvxCommand ShowMeHowCommand { get; private set; }

        public IMvxCommand ShowLeftRechargeableBatteryDialogCommand { get; private set; }

        public IMvxCommand ShowRightRechargeableBatteryDialogCommand { get; private set; }

        #endregion

		#region Constructor

		/// <summary>
		/// Order matters here: pulse view models, buttons and labels come first, ResetIssues clears
		/// the flags, and the hearing system is attached. Only after the managers and the animated
		/// charging view models exist does the first AnalyzeConnectivity run, since that pass reads
		/// ChargingManager and BleManager and writes into LeftHIAnimatedCharging and
		/// RightHIAnimatedCharging.
		/// </summary>
		public ConnectivityViewModel(IHearingModel model, IBLEManager bleManager, IChargingManager chargingManager, IShowBondAlertUseCase showBondUseCase)
        {

            // These go through the set-once setters, so they are the instances the view keeps for
            // the lifetime of this object.
            LeftHIConnectionPulse = new AnimatedAlertViewModel();
            RightHIConnectionPulse = new AnimatedAlertViewModel();
            LeftStreamerConnectionPulse = new AnimatedAlertViewModel();
            RightStreamerConnectionPulse = new AnimatedAlertViewModel();
            WatchConnectionPulse = new AnimatedAlertViewModel();

            DeviceOrHearingInstrumentIssueDialogOkButton = DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConnectivityButtonOK);
            BatteryDialogLearnMoreButton = DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConnectivityBatteryStatusInfoButtonLearnMore, new MvxCommand(BatteryAlerthandleLearnMore));
            BatteryDialogCancelButton = DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConnectivityBatteryStatusInfoButtonCancel, new MvxCommand(BatteryAlertHandleCancel));

            HeaderViewModel = HeaderViewModelFactory.CreateHeader(Strings.TabBarStatusTitle, ColorStyles.Dark);
            HeaderViewModel.DemoModeViewModel.ForceHidden();

            ShowDeviceDialogCommand = new MvxCommand(DoShowDeviceDialog);
            ShowHiDialogCommand = new MvxCommand(DoShowHiDialog);

            // The lambdas read HiLeft and HiRight when the command runs, not at construction, so
            // after a hearing system switch they target the new instruments.
            ShowLeftBatteryDialogCommand = new MvxCommand(() => DoShowBatteryDialog(HiLeft));
            ShowRightBatteryDialogCommand = new MvxCommand(() => DoShowBatteryDialog(HiRight));
            ShowMeHowCommand = new MvxCommand(ShowMeHowDialog);

            ShowLeftRechargeableBatteryDialogCommand = new MvxCommand(() => DoShowRechargeableBatteriesDialog(HiLeft));

            ShowRightRechargeableBatteryDialogCommand = new MvxCommand(() => DoShowRechargeableBatteriesDialog(HiRight));

            var turnOnBluetoothHeaderFontStyle = SharedThemeManager.DarkTheme.FontStyles.ToolbarItemActiveCenter;
            turnOnBluetoothHeaderFontStyle.TextColor = PelnoDor.WhiteColor;

            TurnOnBluetoothHeaderLabelModel = new LabelViewModel
            {
                Text = Strings.ErrorBluetoothHeader,
                FontStyle = turnOnBluetoothHeaderFontStyle
            };

            var turnOnBluetoothFontStyle = SharedThemeManager.DarkTheme.FontStyles.TabActive;
            turnOnBluetoothFontStyle.TextColor = turnOnBluetoothFontStyle.SelectedColor;
            TurnOnBluetoothLabelModel = new LabelViewModel
            {
                Text = Strings.ErrorBluetoothConnectionBody,
                FontStyle = turnOnBluetoothFontStyle
            };

            // Initial Bluetooth prompt image and Show me how button text.
            BlueToothImageName = "icon_bluetooth_s";
            ShowMeHowTitle = Strings.BluetoothShowHowToEnableButtonText;

            // Puts every issue flag and streamer label into its neutral state before any
            // instrument is attached.
            ResetIssues();

            hearingModel = model;

			// On a system switch the old instruments are detached before the new ones are
			// attached; then connectivity and the home state are recomputed and DemoModeUpdated is
			// raised.
			hearingModel.CurrentHearingSystemChanged += (oldHearingSystem, newHearingSystem) =>
			{
				DetachFromHearingSystem(oldHearingSystem);
				AttachToHearingSystem(newHearingSystem);

				AnalyzeConnectivity();
                EvaluateHomeDisableState();
				OnDemoModeUpdated();
			};

			// The current system must already exist, because AttachToHearingSystem reads its
			// HILeft and HIRight straight away.
			AttachToHearingSystem(hearingModel.CurrentHearingSystem);

			BleManager = bleManager;
            ChargingManager = chargingManager;
            ShowBondUseCase = showBondUseCase;

            // Starting levels seed the animated charging view models; AnalyzeConnectivity
            // overwrites them on every pass.
            LeftBatteryLevel = ChargingManager.LeftBatteryLevel;
            RightBatteryLevel = ChargingManager.RightBatteryLevel;

            LeftHIAnimatedCharging = new AnimatedChargingViewModel(LeftBatteryLevel);
            RightHIAnimatedCharging = new AnimatedChargingViewModel(RightBatteryLevel);

            // First full analysis and home state evaluation, now that every dependency is in
            // place.
            AnalyzeConnectivity();
            EvaluateHomeDisableState();

            // Subscribed last, so no Bluetooth or charging event reaches this object before the
            // first analysis has run.
            BleManager.OnStateChanged += OnBLEStateChanged;
            ChargingManager.UpdateChargingStatusChanged += UpdateChargingStatus;

        }

        /// <summary>
        /// Finalizer removes the manager subscriptions and the PropertyChanged handlers of the
        /// attached system's instruments.
        /// </summary>
        ~ConnectivityViewModel()
        {
            BleManager.OnStateChanged -= OnBLEStateChanged;
            ChargingManager.UpdateChargingStatusChanged -= UpdateChargingStatus;

			DetachFromHearingSystem(hearingSystem);
        }

        /// <summary>
        /// The state argument is not read; BleManager.State is queried directly, and
        /// AnalyzeConnectivity then sets BlueToothEnabled again, forcing it true when not running
        /// on a device.
        /// </summary>
        private void OnBLEStateChanged(BLEState state)
        {
            BlueToothEnabled = BleManager.State == BLEState.PoweredOn;

            AnalyzeConnectivity();
        }


		#endregion

		/// <summary>
		/// Stores the system, caches its two instruments and subscribes to their property changes
		/// and battery-low melody events. Each melody event starts DoShowBatteryLowNotification and
		/// discards the returned task, so the handler returns without waiting for the permission
		/// check.
		/// </summary>
		private void AttachToHearingSystem(IHearingSystem newHearingSystem)
		{
			hearingSystem = newHearingSystem;

			HiLeft = hearingSystem.HILeft;
			HiRight = hearingSystem.HIRight;

			HiLeft.PropertyChanged += HiPropertyChanged;
			HiRight.PropertyChanged += HiPropertyChanged;

            HiLeft.BatteryLowMelodyPlayed += () => { var notificationTask = DoShowBatteryLowNotification(); };
            HiRight.BatteryLowMelodyPlayed += () => { var notificationTask = DoShowBatteryLowNotification(); };
		}

		/// <summary>
		/// Removes the PropertyChanged handlers from the old system's instruments so their changes
		/// no longer trigger analysis.
		/// </summary>
		private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
		{
			oldHearingSystem.HILeft.PropertyChanged -= HiPropertyChanged;
			oldHearingSystem.HIRight.PropertyChanged -= HiPropertyChanged;
		}

        /// <summary>
        /// Called first in every AnalyzeConnectivity pass so flags from an earlier pass never carry
        /// over; side visibility, battery image and HI pulse flags are not reset here and are
        /// rewritten later in that method.
        /// </summary>
        private void ResetIssues()
        {
            LeftStreamerConnectionIssue = false;
            LeftDoubleStreamerConnectionIssue = false;
            RightStreamerConnectionIssue = false;
            RightDoubleStreamerConnectionIssue = false;
            LeftSingleStreamerConnectionIssue = false;
            RightSingleStreamerConnectionIssue = false;
            LeftConnectionIssue = false;
            RightConnectionIssue = false;
            UnsupportedButConnectedHearingAids = false;
            NoPairedHearingAids = false;
            WatchConnectionState = WatchConnectivity.NotUsed;
            NumberOfStreamers = 0;
            LeftSideConnectedAndStreamerPaired = false;
            RightSideConnectedAndStreamerPaired = false;
            LeftSideConnectedAndInLegalAutoprogram = false;
            RightSideConnectedAndInLegalAutoprogram = false;
            DookuSpecialBtbCaseLeft = false;
            DookuSpecialBtbCaseRight = false;

            DookuMixInCaseIphoneLeft = false;
            DookuMixInCaseIphoneRight = false;
            CenterStreamerImage = string.Empty;
            CenterStreamerLabel = string.Empty;
            CenterStreamerIssue = false;
            LeftStreamerLabel = string.Empty;
            RightStreamerLabel = string.Empty;
            DookuMixInCaseInCallLeft = false;
            DookuMixInCaseInCallRight = false;
            RightStreamerConnectionPulseVisible = false;
            LeftStreamerConnectionPulseVisible = false;

        }

        /// <summary>
        /// Recomputes the screen from scratch: issue flags, streamer count, charging and battery
        /// state, icons, then visibility and labels. The order matters because later steps read
        /// values that earlier ones set. It ends by checking the Bluetooth bond alert and raising
        /// ConnectivityUpdated.
        /// </summary>
        private void AnalyzeConnectivity()
        {
            ResetIssues();
            var bothSideConnected = false;
            var leftSideConnected = false;
            var rightSideConnected = false;
            var oneSingleStreamerLeft = false;
            var oneSingleStreamerRight = false;

            // With no paired instruments only NoPairedHearingAids is set; every side flag stays
            // false and NumberOfStreamers stays 0.
            if (!hearingSystem.AnyPairedHearingInstruments())
            {
                NoPairedHearingAids = true;
            }
            else
            {
                // A side counts as a connection issue only while its State is Paired.
                if (CheckConnectivityForHi(HiLeft))
                    LeftConnectionIssue = true;
                if (CheckConnectivityForHi(HiRight))
                    RightConnectionIssue = true;

                var currentLeftProgram = HiLeft.GetSelectedProgram();
                var currentRightProgram = HiRight.GetSelectedProgram();

                // Relies on the declaration order of HearingInstrumentState: Connected and every
                // value declared after it count as connected.
                leftSideConnected = (HiLeft.State >= HearingInstrumentState.Connected);
                rightSideConnected = (HiRight.State >= HearingInstrumentState.Connected);
                bothSideConnected = leftSideConnected && rightSideConnected;

                LeftSideConnectedAndStreamerPaired = leftSideConnected && (currentLeftProgram.IsStreamingProgram) && (currentLeftProgram.IsAvailable);
                RightSideConnectedAndStreamerPaired = rightSideConnected && (currentRightProgram.IsStreamingProgram) && (currentRightProgram.IsAvailable);
                // Example: left connected with a DeviceTelecoil program gives true whatever the
                // auto program or TSGEnabled values are, while a DeviceAudioInput program gives
                // true only when TSGEnabled is false.
                LeftSideConnectedAndInLegalAutoprogram = leftSideConnected && ((currentLeftProgram.IsAutoProgram && HiLeft.SelectedProgramIndex == ProgramIndex.BTB) || (!((IAdvancedFeatures)currentLeftProgram).TSGEnabled && currentLeftProgram.Category == ProgramCategory.DeviceAudioInput) || currentLeftProgram.Category == ProgramCategory.DeviceTelecoil);
                RightSideConnectedAndInLegalAutoprogram = rightSideConnected && ((currentRightProgram.IsAutoProgram && HiRight.SelectedProgramIndex == ProgramIndex.BTB) || (!((IAdvancedFeatures)currentRightProgram).TSGEnabled && currentRightProgram.Category == ProgramCategory.DeviceAudioInput) || currentRightProgram.Category == ProgramCategory.DeviceTelecoil);

                // Mix-in support on either side disables the single-streamer fallback below for
                // both sides.
                var support = HiLeft.MixInSupported || HiRight.MixInSupported;
                var connected = (HiLeft.MixInState == HIMixInState.BTBMixIn) || (HiRight.MixInState == HIMixInState.BTBMixIn);
                var isDooku = (int)HiLeft.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 || (int)HiRight.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1;

                // A side in a qualifying program counts as a single streamer only when neither
                // instrument supports mix-in.
                oneSingleStreamerLeft = LeftSideConnectedAndInLegalAutoprogram && !support;
                oneSingleStreamerRight = RightSideConnectedAndInLegalAutoprogram && !support;

                // The platform test compares enum values as integers, so Dooku1 and every platform
                // value declared above it pass.
                DookuSpecialBtbCaseLeft = ((int)HiLeft.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 && HiLeft.MixInSupported && HiLeft.MixInState == HIMixInState.BTBMixIn) && leftSideConnected;
                DookuSpecialBtbCaseRight = ((int)HiRight.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 && HiRight.MixInSupported && HiRight.MixInState == HIMixInState.BTBMixIn) && rightSideConnected;

                // The iPhone case needs no call in progress and the in-call case below needs one,
                // each read through GetInCallState.
                DookuMixInCaseIphoneLeft = ((int)HiLeft.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 && HiLeft.MixInSupported && HiLeft.MixInState == HIMixInState.IPhoneMixIn) && leftSideConnected && !GetInCallState();
                DookuMixInCaseIphoneRight = ((int)HiRight.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 && HiRight.MixInSupported && HiRight.MixInState == HIMixInState.IPhoneMixIn) && rightSideConnected && !GetInCallState();

                DookuMixInCaseInCallLeft = ((int)HiLeft.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 && HiLeft.MixInSupported && HiLeft.MixInState != HIMixInState.NoMixIn) && leftSideConnected && GetInCallState();
                DookuMixInCaseInCallRight = ((int)HiRight.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 && HiRight.MixInSupported && HiRight.MixInState != HIMixInState.NoMixIn) && rightSideConnected && GetInCallState();



                // Streamer analysis runs only when some side is streaming, in a qualifying
                // program, or in a BTB or iPhone mix-in case; the in-call mix-in flags alone do
                // not enter it.
                if (LeftSideConnectedAndStreamerPaired ||
                    RightSideConnectedAndStreamerPaired ||
                    LeftSideConnectedAndInLegalAutoprogram ||
                    RightSideConnectedAndInLegalAutoprogram ||
                    DookuSpecialBtbCaseLeft ||
                    DookuSpecialBtbCaseRight ||
                    DookuMixInCaseIphoneLeft ||
                    DookuMixInCaseIphoneRight)
                {

                    // Scenario: MIX-IN with Streaming on both sides
                    if (bothSideConnected &&
                        ((LeftSideConnectedAndStreamerPaired &&
                          (RightSideConnectedAndInLegalAutoprogram || DookuSpecialBtbCaseLeft != DookuSpecialBtbCaseRight))
                         ||
                         ((LeftSideConnectedAndInLegalAutoprogram || DookuSpecialBtbCaseLeft != DookuSpecialBtbCaseRight) &&
                          RightSideConnectedAndStreamerPaired)
                         ||
                         (LeftSideConnectedAndStreamerPaired &&
                          RightSideConnectedAndStreamerPaired &&
                          !IsSameProgram(currentLeftProgram, currentRightProgram))
                         ||
                         (LeftSideConnectedAndInLegalAutoprogram &&
                          RightSideConnectedAndInLegalAutoprogram &&
                          !IsSameProgram(currentLeftProgram, currentRightProgram))))
                    {
                        // Example: both sides connected, left streaming an available streaming
                        // program, right on a DeviceTelecoil program; the first alternative holds
                        // and two streamer slots are used. A side whose device is not connected
                        // then gets its streamer and double issue flags and its pulse.
                        NumberOfStreamers = 2;

                        if ((LeftSideConnectedAndStreamerPaired || LeftSideConnectedAndInLegalAutoprogram) && !HiLeft.IsDeviceConnected)
                        {
                            LeftStreamerConnectionIssue = true;
                            LeftDoubleStreamerConnectionIssue = true;
                            LeftStreamerConnectionPulseVisible = true;
                        }
                        else
                        {
                            LeftDoubleStreamerConnectionIssue = false;
                            LeftStreamerConnectionPulseVisible = false;
                        }

                        if ((RightSideConnectedAndStreamerPaired || RightSideConnectedAndInLegalAutoprogram) && !HiRight.IsDeviceConnected)
                        {
                            RightStreamerConnectionIssue = true;
                            RightDoubleStreamerConnectionIssue = true;
                            RightStreamerConnectionPulseVisible = true;
                        }
                        else
                        {
                            RightDoubleStreamerConnectionIssue = false;
                            RightStreamerConnectionPulseVisible = false;
                        }
                    }
                    // Scenario: MIX-IN in one side and another paired in the other side
                    else if (bothSideConnected && IsOneSideInMixInOtherRegularStreaming())
                    {
                        NumberOfStreamers = 2;
                        if ((LeftSideConnectedAndStreamerPaired || LeftSideConnectedAndInLegalAutoprogram) && !HiLeft.IsDeviceConnected)
                        {
                            LeftStreamerConnectionIssue = true;
                            LeftDoubleStreamerConnectionIssue = true;
                        }
                        else
                        {
                            LeftStreamerConnectionPulseVisible = false;
                        }

                        if ((RightSideConnectedAndStreamerPaired || RightSideConnectedAndInLegalAutoprogram) && !HiRight.IsDeviceConnected)
                        {
                            RightStreamerConnectionIssue = true;
                            RightDoubleStreamerConnectionIssue = true;
                        }
                        else
                        {
                            RightStreamerConnectionPulseVisible = false;
                        }
                    }
                    else
                    {
                        // One streamer slot by default. The next test drops it to 0 when a side is
                        // in an iPhone or in-call mix-in case and neither side is in the BTB
                        // mix-in case. Since && binds tighter than ||, each half of that condition
                        // carries its own BTB check.
                        NumberOfStreamers = 1;

                        if ((DookuMixInCaseIphoneLeft || DookuMixInCaseIphoneRight) && (!DookuSpecialBtbCaseLeft && !DookuSpecialBtbCaseRight)
                            || ((DookuMixInCaseInCallLeft || DookuMixInCaseInCallRight) && (!DookuSpecialBtbCaseLeft && !DookuSpecialBtbCaseRight)))
                        {
                            NumberOfStreamers = 0;
                        }

                        // Scenario: Streaming in the left side with single streaming
                        if (oneSingleStreamerLeft || LeftSideConnectedAndStreamerPaired)
                        {
                            // A side whose mix-in state is BTBMixIn never gets a single-streamer
                            // issue, even with its device disconnected.
                            if ((LeftSideConnectedAndStreamerPaired || oneSingleStreamerLeft) && (!HiLeft.IsDeviceConnected && HiLeft.MixInState != HIMixInState.BTBMixIn))
                            {
                                LeftStreamerConnectionIssue = true;
                                LeftSingleStreamerConnectionIssue = true;
                            }
                        }

                        // Scenario: Streaming in the right side with single streaming
                        if (oneSingleStreamerRight || RightSideConnectedAndStreamerPaired)
                        {
                            if ((RightSideConnectedAndStreamerPaired || oneSingleStreamerRight) && (!HiRight.IsDeviceConnected && HiRight.MixInState != HIMixInState.BTBMixIn))
                            {
                                RightStreamerConnectionIssue = true;
                                RightSingleStreamerConnectionIssue = true;
                            }
                        }

                        // The center slot stands for whichever side streams, so an issue on either
                        // side marks it.
                        CenterStreamerIssue = LeftSingleStreamerConnectionIssue || RightSingleStreamerConnectionIssue;

                        // The streamer pulse is suppressed on a side that already has a hearing
                        // instrument connection issue, which shows its own pulse instead.
                        if (LeftStreamerConnectionIssue && !LeftConnectionIssue)
                        {
                            LeftStreamerConnectionPulseVisible = true;
                        }
                        else
                        {
                            LeftStreamerConnectionPulseVisible = false;
                        }



                        if (RightStreamerConnectionIssue && !RightConnectionIssue)
                        {
                            RightStreamerConnectionPulseVisible = true;
                        }
                        else
                        {
                            RightStreamerConnectionPulseVisible = false;
                        }
                    }
                }
            }

            // Outside a real device Bluetooth counts as on, so the Bluetooth prompt never appears
            // there.
            BlueToothEnabled = hearingModel.RunningInDevice ? BleManager.State == BLEState.PoweredOn : true;

            // Charging

            RightSideIsCharging = ChargingManager.RightSideIsCharging;
            LeftSideIsCharging = ChargingManager.LeftSideIsCharging;
            // Keeps the previous levels before reading new ones;
            // ShowRechargeableBatteriesLevelDialog compares the pair to catch a drop to Empty.
            var oldLeft = LeftBatteryLevel;
            var oldRight = RightBatteryLevel;
            LeftBatteryLevel = ChargingManager.LeftBatteryLevel;
            RightBatteryLevel = ChargingManager.RightBatteryLevel;

            // Example: with charging supported, the left level moves from a value above Empty down
            // to Empty while the left side is not charging, and the low-battery dialog opens for
            // the left side. Only one side is reported per pass, left first.
            ShowRechargeableBatteriesLevelDialog(oldLeft, oldRight);

            // Hearing Instrument Components
            LeftHIImage = EvaluateLeftIconViewModel();
            // Icons are built after this pass's connection flags, battery levels and charging
            // flags are final, since all three feed the image and color choice.
            RightHIImage = EvaluateRightIconViewModel();
            // The animated charging models get this pass's level, connection and charging values
            // on every run.
            LeftHIAnimatedCharging.BatteryLevel = LeftBatteryLevel;
            RightHIAnimatedCharging.BatteryLevel = RightBatteryLevel;
            LeftHIAnimatedCharging.IsConnected = leftSideConnected;
            RightHIAnimatedCharging.IsConnected = rightSideConnected;
            LeftHIAnimatedCharging.IsCharging = LeftSideIsCharging;
            RightHIAnimatedCharging.IsCharging = RightSideIsCharging;

            // Not Paired

            if ((UnsupportedButConnectedHearingAids || NoPairedHearingAids) || (IsInDemoMode == false && BlueToothEnabled == false))
            {
                // The no-pairing image also covers the Bluetooth-off case outside demo mode, while
                // the label below appears only for pairing problems.
                NoHearingAidsPairedImageVisible = true;
            }
            else
            {
                NoHearingAidsPairedImageVisible = false;
            }

            if (UnsupportedButConnectedHearingAids || NoPairedHearingAids)
            {
                NoHearingAidsPairedLabelVisible = true;
            }
            else
            {
                NoHearingAidsPairedLabelVisible = false;
            }

            // Bluetooth
            if (IsInDemoMode == false && BlueToothEnabled == false)
            {
                BlueToothElementsVisible = true;
            }
            else
            {
                BlueToothElementsVisible = false;
            }

            // Left Side
            if (HiLeft.State != HearingInstrumentState.NotUsed && NormalUIActive)
            {
                // NormalUIActive is already final here, because the flags it reads were written
                // just above.
                LeftSideVisible = true;
                // A visible side shows exactly one of the charging indicator and the plain label,
                // chosen by BatteryChargingSupported.
                LeftSideChargingVisible = HiLeft.BatteryChargingSupported && LeftSideVisible;
                LeftSideLabelVisible = !HiLeft.BatteryChargingSupported && LeftSideVisible;
            }
            else
            {
                LeftSideVisible = false;
                LeftSideChargingVisible = false;
                LeftSideLabelVisible = false;
            }

            //Right side
            if (HiRight.State != HearingInstrumentState.NotUsed && NormalUIActive)
            {
                RightSideVisible = true;
                RightSideChargingVisible = HiRight.BatteryChargingSupported && RightSideVisible;
                RightSideLabelVisible = !HiRight.BatteryChargingSupported && RightSideVisible;
            }
            else
            {
                RightSideVisible = false;
                RightSideChargingVisible = false;
                RightSideLabelVisible = false;
            }

            // Connection Pulse

            if (HiLeft.State != HearingInstrumentState.NotUsed && NormalUIActive)
            {
                // A connection issue shows the pulse and leaves the battery image as it was;
                // otherwise the pulse is hidden and a low level tints the battery only for
                // instruments without charging support.
                if (LeftConnectionIssue)
                {
                    LeftHIConnectionPulseVisible = true;
                }
                else
                {
                    LeftHIConnectionPulseVisible = false;

                    // NotConnected and NotUsed never tint, per ShouldTintBatteriesDueToLevel, so
                    // an instrument in those levels never shows the low-battery image.
                    if (ShouldTintBatteriesDueToLevel(LeftBatteryLevel) && !HiLeft.BatteryChargingSupported)
                    {
                        LeftBatteryImageVisible = true;
                    }
                    else
                    {
                        LeftBatteryImageVisible = false;
                    }
                }
            }
            else
            {
                LeftHIConnectionPulseVisible = false;
            }

            if (HiRight.State != HearingInstrumentState.NotUsed && NormalUIActive)
            {
                if (RightConnectionIssue)
                {
                    RightHIConnectionPulseVisible = true;
                }
                else
                {
                    RightHIConnectionPulseVisible = false;

                    if (ShouldTintBatteriesDueToLevel(RightBatteryLevel) && !HiRight.BatteryChargingSupported)
                    {
                        RightBatteryImageVisible = true;
                    }
                    else
                    {
                        RightBatteryImageVisible = false;
                    }
                }
            }
            else
            {
                RightHIConnectionPulseVisible = false;
            }

            // Two-streamer layout: each side slot gets its label and image from its own instrument
            // and selected program.
            if (NumberOfStreamers == 2 && NormalUIActive)
            {
                LeftStreamerItemsVisible = true;
                RightStreamerItemsVisible = true;
                OneStreamerItemsVisible = false;

                LeftStreamerLabel = GetStreamerLabel(HiLeft);
                RightStreamerLabel = GetStreamerLabel(HiRight);

                LeftStreamerImage = GetStreamerImage(HiLeft, HiLeft.GetSelectedProgram());
                RightStreamerImage = GetStreamerImage(HiRight, HiRight.GetSelectedProgram());
            }
            else if (NumberOfStreamers == 1 && NormalUIActive)
            {
                LeftStreamerItemsVisible = false;
                RightStreamerItemsVisible = false;
                OneStreamerItemsVisible = true;

                // With both sides connected the center slot shows the left instrument when it is
                // in an in-call mix-in case, streaming, or in a qualifying program, and the right
                // otherwise. With one side connected it shows that side. NumberOfStreamers is 1
                // only when some side is connected, so the chosen instrument is a connected one.
                IHearingInstrument centerInstrument = null;
                if (leftSideConnected && rightSideConnected)
                {
                    centerInstrument = DookuMixInCaseInCallLeft || LeftSideConnectedAndStreamerPaired || LeftSideConnectedAndInLegalAutoprogram ? HiLeft : HiRight;
                }
                else
                {
                    centerInstrument = leftSideConnected ? HiLeft : HiRight;
                }

                CenterStreamerLabel = GetStreamerLabel(centerInstrument);
                CenterStreamerImage = GetStreamerImage(centerInstrument, centerInstrument.GetSelectedProgram());
            }
            else
            {
                LeftStreamerItemsVisible = false;
                RightStreamerItemsVisible = false;
                OneStreamerItemsVisible = false;
            }


            // Force to hide the pulse animations in MIXIN in call scenarios with Dooku + MIXIN nonBTB selected
            if ((DookuMixInCaseInCallLeft || DookuMixInCaseIphoneLeft) && !DookuSpecialBtbCaseLeft)
            {
                // Example: left in IPhoneMixIn with no call and not in the BTB case; the left slot
                // and pulse are hidden even if the two-streamer layout showed them.
                LeftStreamerItemsVisible = false;
                LeftStreamerConnectionPulseVisible = false;
            }

            if ((DookuMixInCaseInCallRight || DookuMixInCaseIphoneRight) && !DookuSpecialBtbCaseRight)
            {
                RightStreamerItemsVisible = false;
                RightStreamerConnectionPulseVisible = false;
            }

            // When both sides share the same in-call or iPhone mix-in case, every streamer slot
            // and pulse is hidden; each half of the test checks the BTB case on one side only.
            if ((DookuMixInCaseInCallLeft && DookuMixInCaseInCallRight && !DookuSpecialBtbCaseRight) ||
                (DookuMixInCaseIphoneLeft && DookuMixInCaseIphoneRight && !DookuSpecialBtbCaseLeft))
            {
                OneStreamerItemsVisible = false;
                LeftStreamerItemsVisible = false;
                RightStreamerItemsVisible = false;

                LeftStreamerConnectionPulseVisible = false;
                RightStreamerConnectionPulseVisible = false;
            }

            // Computed after the overrides above, so a hidden center slot also hides both
            // connection images.
            RightStreamerConnectionImageVisible = OneStreamerItemsVisible && !RightConnectionIssue && rightSideConnected && (DookuSpecialBtbCaseRight || (oneSingleStreamerRight || RightSideConnectedAndStreamerPaired));  // Monaural + BTB + Streaming with one side connected
            LeftStreamerConnectionImageVisible = OneStreamerItemsVisible && !LeftConnectionIssue && leftSideConnected && (DookuSpecialBtbCaseLeft || (oneSingleStreamerLeft || LeftSideConnectedAndStreamerPaired));    // Monaural + BTB + Streaming with one side connected

            // The bond check and ConnectivityUpdated come last so any listener sees the final
            // state of this pass.
            CheckBluetoothBonded();
            OnConnectivityUpdated();
        }

        /// <summary>
        /// Resolves the call manager on every call; a null result is reported as not in a call.
        /// </summary>
        private bool GetInCallState()
        {
            var callManager = Mvx.GetSingleton<ICallManager>();
            if (callManager != null)
            {
                return callManager.IsInCall;
            }

            return false;
        }

        private bool IsOneSideInMixInOtherRegularStreaming()
        {
            return IsOnlyOneSideInMixIn() && IsStreaming();
        }

        /// <summary>
        /// True when exactly one side is in the BTB mix-in case, an exclusive or of the two flags.
        /// </summary>
        private bool IsOnlyOneSideInMixIn()
        {
            return (!DookuSpecialBtbCaseLeft && DookuSpecialBtbCaseRight) || (DookuSpecialBtbCaseLeft && !DookuSpecialBtbCaseRight);
        }

        /// <summary>
        /// True when either side streams an available streaming program.
        /// </summary>
        private bool IsStreaming()
        {
            return LeftSideConnectedAndStreamerPaired || RightSideConnectedAndStreamerPaired;
        }

        /// <summary>
        /// Any streamer or instrument issue, a pairing problem, or a side at Empty that is not
        /// charging counts; ShowCharging stays hidden while this is true. Example: left at Empty
        /// but charging does not count on its own.
        /// </summary>
        public bool IsThereSomethingWrong()
        {
            if (LeftStreamerConnectionIssue || RightStreamerConnectionIssue || LeftConnectionIssue || RightConnectionIssue ||
                UnsupportedButConnectedHearingAids || NoPairedHearingAids ||
                (LeftBatteryLevel == BatteryLevel.Empty && !LeftSideIsCharging) || (RightBatteryLevel == BatteryLevel.Empty && !RightSideIsCharging))
            {
                return true;
            }
            else
                return false;
        }

		/// <summary>
		/// Dispatches on the changed property name. Every listed property reruns
		/// AnalyzeConnectivity. State, BatteryLevel and BatteryChargerState also re-evaluate the
		/// home state, and State also updates tracking. Any other property name is ignored.
		/// </summary>
		private void HiPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var hi = sender as IHearingInstrument;

            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State))
			{
				AnalyzeConnectivity();
                // The home state is evaluated after the analysis because SetHomeDisableState reads
                // the issue flags it has just set.
                EvaluateHomeDisableState();
                TrackingConnectionState();
			}
			else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.HasDevice))
			{
				AnalyzeConnectivity();
			}
			else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsDeviceConnected))
			{
				AnalyzeConnectivity();
			}
			else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.BatteryLevel))
            {
                AnalyzeConnectivity();
                EvaluateHomeDisableState();
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.SelectedProgramIndex))
            {
                AnalyzeConnectivity();
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.MixInState))
            {
                AnalyzeConnectivity();
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.BatteryChargingSupported))
            {
            	AnalyzeConnectivity();
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.BatteryChargerState))
            {
                AnalyzeConnectivity();
                EvaluateHomeDisableState();
            }
        }

        /// <summary>
        /// Reports connected only when some instrument is connected and the system is not charging;
        /// the value is sent as the bool's text.
        /// </summary>
        private void TrackingConnectionState()
		{
			bool connected = hearingSystem.AnyConnectedHearingInstruments() && !hearingSystem.IsHIsCharging();
			TrackHelper.SetUserProfile(connected.ToString(), "Hearing Aid Connected");
		}

		/// <summary>
		/// Returns false at the first paired instrument whose charger state is NotCharging; every
		/// other charger state counts as charging.
		/// </summary>
		private bool GetSystemChargingState()
		{
			foreach (var hi in hearingSystem.GetPairedHearingInstruments())
			{
				if (hi.BatteryChargerState == HIBatteryChargerState.NotCharging)
					return false;
			}
			return true;
		}

        /// <summary>
        /// Writes the result into the HomeViewModel singleton's disable state; it runs from the
        /// constructor, the MainViewModel setter, a system switch and some instrument property
        /// changes.
        /// </summary>
        private void EvaluateHomeDisableState()
        {
            var homeviewmodel = Mvx.GetSingleton<HomeViewModel>();

            homeviewmodel.DisableStateModel.HomeDisableState = SetHomeDisableState();
        }

        /// <summary>
        /// An empty battery on a charging-capable instrument counts as an issue even without a
        /// connection problem. Example: level Empty with charging supported gives the normal image
        /// in the failure tint, even while charging. Charging with no issue gives the charging
        /// image in the success tint, and anything else gives the normal image in the text color.
        /// </summary>
        private IconViewModel EvaluateRightIconViewModel()
        {
            var isConnectionIssue = RightConnectionIssue || (RightBatteryLevel == BatteryLevel.Empty && HiRight.BatteryChargingSupported);

            var isCharging = RightSideIsCharging;

            var imageName = isCharging && !isConnectionIssue ? _rightHiChargingImage : _rightHiNormalImage;

            PelnoDor color = isConnectionIssue ? DeviceFailureTintColor : isCharging ? DeviceSuccessTintColor : TextFontColor;

            return new IconViewModel { IconName = imageName, NormalColor = color };
        }

        /// <summary>
        /// Mirror of the right-side evaluation, reading the left flags, level and instrument.
        /// </summary>
        private IconViewModel EvaluateLeftIconViewModel()
        {
            var isConnectionIssue = LeftConnectionIssue || (LeftBatteryLevel == BatteryLevel.Empty && HiLeft.BatteryChargingSupported);

            var isCharging = LeftSideIsCharging;

            var imageName = isCharging && !isConnectionIssue ? _leftHiChargingImage : _leftHiNormalImage;

            PelnoDor color = isConnectionIssue ? DeviceFailureTintColor : isCharging ? DeviceSuccessTintColor : TextFontColor;

            return new IconViewModel { IconName = imageName, NormalColor = color };
        }

        /// <summary>
        /// Used by AnalyzeConnectivity only after it has confirmed there are paired instruments;
        /// every state other than Paired returns false.
        /// </summary>
        private bool CheckConnectivityForHi(IHearingInstrument hi)
        {
            var issue = false;
            // Only a paired instrument that is not connected counts as a connection issue.
            switch (hi.State)
            {
                case HearingInstrumentState.Paired:
                    issue = true;
                    break;
                default:
                    break;
            }
            return issue;
        }

        /// <summary>
        /// The same level test gates the battery image tint and the battery dialog text, so the two
        /// react to the same levels.
        /// </summary>
        public bool ShouldTintBatteriesDueToLevel(BatteryLevel level)
        {
            // Tinting depends on the enum order: anything at or above Half is fine. NotUsed
            // and NotConnected are explicitly excluded so they never look like a low battery.
            if (level >= BatteryLevel.Half || level == BatteryLevel.NotUsed || level == BatteryLevel.NotConnected)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// A null program on either side makes the programs different; otherwise both name and
        /// index must match. Example: two programs with the same name at different indexes are not
        /// the same.
        /// </summary>
        public bool IsSameProgram(IProgram p1, IProgram p2)
        {
            var same = false;
            if (p1 == null || p2 == null)
            {
                return same;
            }

            if (p1.Name.Equals(p2.Name) && p1.Index == p2.Index)
            {
                same = true;
            }
            return same;
        }

        /// <summary>
        /// Picks one text: both lost, then left, then right, each needing the instrument in use and
        /// its connection issue set; with no match no dialog opens.
        /// </summary>
        private void DoShowHiDialog()
        {
            var dialogText = string.Empty;

            if (HiLeft.IsInUse && LeftConnectionIssue && HiRight.IsInUse && RightConnectionIssue)
            {
                dialogText = Resources.Strings.ConnectivityInfoBothHILost;
            }
            else if (HiLeft.IsInUse && LeftConnectionIssue)
            {
                dialogText = Resources.Strings.ConnectivityInfoLeftHILost;
            }
            else if (HiRight.IsInUse && RightConnectionIssue)
            {
                dialogText = Resources.Strings.ConnectivityInfoRightHILost;
            }

            if (!string.IsNullOrEmpty(dialogText))
            {
                DialogViewModel.ShowDialog(Resources.Strings.ConnectivityInfoTitle, dialogText, 130, DialogPlacement.Top);
            }
        }

        /// <summary>
        /// Uses the streamer issue flags from the last analysis: both sides set gives the combined
        /// text, and with neither set no dialog opens.
        /// </summary>
        private void DoShowDeviceDialog()
        {
            var dialogText = string.Empty;

            if (RightStreamerConnectionIssue && LeftStreamerConnectionIssue)
            {
                dialogText = Resources.Strings.ConnectivityInfoStreamerLost;
            }
            else if (LeftStreamerConnectionIssue)
            {
                dialogText = Resources.Strings.ConnectivityInfoLeftStreamerChannelLost;
            }
            else if (RightStreamerConnectionIssue)
            {
                dialogText = Resources.Strings.ConnectivityInfoRightStreamerChannelLost;
            }

            if (!string.IsNullOrEmpty(dialogText))
            {
                DialogViewModel.ShowDialog(Resources.Strings.ConnectivityInfoTitle, dialogText, 296, DialogPlacement.Bottom);
            }
        }

        /// <summary>
        /// Only for charging-capable systems: fires when a side's level has dropped since the
        /// previous pass and is now Empty while not charging. Further passes at Empty do not reopen
        /// it, because the old level then equals the new one.
        /// </summary>
        private void ShowRechargeableBatteriesLevelDialog(BatteryLevel OldLeft, BatteryLevel OldRight)
        {
            if (ChargingManager.BatteryChargingSupported)
            {
                if (OldLeft > LeftBatteryLevel && LeftBatteryLevel == BatteryLevel.Empty && !LeftSideIsCharging)
                    DoShowRechargeableBatteriesDialog(HiLeft);
                else if (OldRight > RightBatteryLevel && RightBatteryLevel == BatteryLevel.Empty && !RightSideIsCharging)
                    DoShowRechargeableBatteriesDialog(HiRight);
            }
        }

        /// <summary>
        /// Charging-capable instruments get the low-battery dialog when Empty and not charging, or
        /// a fully charged notice when Full and still charging; other levels show nothing.
        /// Instruments without charging support fall back to DoShowBatteryDialog.
        /// </summary>
        private void DoShowRechargeableBatteriesDialog(IHearingInstrument hi)
        {
            if(hi.BatteryChargingSupported)
            {
                string Side = hi.Side == HearingInstrumentSide.Left ? "Left" : "Right";
                
                if (((hi.Side == HearingInstrumentSide.Left) && LeftBatteryLevel == BatteryLevel.Empty && !LeftSideIsCharging) ||
                    (hi.Side == HearingInstrumentSide.Right && RightBatteryLevel == BatteryLevel.Empty && !RightSideIsCharging))
                {
                    var dialogText = hi.Side == HearingInstrumentSide.Left ? Resources.Strings.HomeBatteryLowTextLeft : Resources.Strings.HomeBatteryLowTextRight;
                    DialogViewModel.ShowDialog(Resources.Strings.HomeBatteryLowTitle, dialogText, 130f, DialogPlacement.NotSet);
                }
                else if (((hi.Side == HearingInstrumentSide.Left) && LeftBatteryLevel == BatteryLevel.Full && LeftSideIsCharging) ||
                        (hi.Side == HearingInstrumentSide.Right && RightBatteryLevel == BatteryLevel.Full && RightSideIsCharging))
                {
                    // Title and body are built in place from the side name and fixed English text.
                    var dialogTitle = Side + " side hearing aid fully charged";
                    var dialogText = "You can start to use it again.";
                    DialogViewModel.ShowDialog(dialogTitle, dialogText, 130f, DialogPlacement.NotSet);
                }
            }
            else
                DoShowBatteryDialog(hi);
        }


        /// <summary>
        /// The text comes from the cached level of the instrument's side; a level that would not
        /// tint leaves the text empty, and then no dialog opens. The dialog offers only the Learn
        /// more button.
        /// </summary>
        private void DoShowBatteryDialog(IHearingInstrument hi)
        {
            var dialogText = string.Empty;

            if (hi.Side == HearingInstrumentSide.Left)
            {
                if (ShouldTintBatteriesDueToLevel(LeftBatteryLevel))
                {
                    dialogText = Resources.Strings.ConnectivityBatteryStatusInfoMessageLeft;
                }
            }

            if (hi.Side == HearingInstrumentSide.Right)
            {
                if (ShouldTintBatteriesDueToLevel(RightBatteryLevel))
                {
                    dialogText = Resources.Strings.ConnectivityBatteryStatusInfoMessageRight;
                }
            }

            if (!string.IsNullOrEmpty(dialogText))
            {
				DialogViewModel.ShowDialog(Resources.Strings.ConnectivityBatteryStatusInfoTitle, dialogText, new[] { BatteryDialogLearnMoreButton }, 130, DialogPlacement.Top);
            }
        }

        /// <summary>
        /// Checks the notification settings first and creates the notification only when the check
        /// returns true; the configuration is read after the await, so it reflects the system at
        /// that moment.
        /// </summary>
        private async Task DoShowBatteryLowNotification()
        {
			var notif = Mvx.GetSingleton<INotificationPermissionManager>();
            var result = await notif.CheckNotificationSettingsStatus();
			if (result)
            {
                CreateBatteryLowMelodyPlayedNotification(hearingSystem.GetHearingSystemConfiguration());
            }
        }

        /// <summary>
        /// Chooses the body text by configuration and creates the notification only when the
        /// relevant side supports battery charging. Example: binaural, left Empty, right above
        /// Empty, left charging-capable gives the left-side body and a notification. A
        /// configuration of None keeps the default body and creates no notification.
        /// </summary>
        private void CreateBatteryLowMelodyPlayedNotification(HearingSystemConfiguration configuration)
        {
            var TextPayload = Strings.WatchSystemBatteryLowNotificationBody;
            var showDoNotDisturbNotification = false;

            switch (configuration)
            {
                case HearingSystemConfiguration.MonauralLeft:
                    TextPayload = Strings.WatchSystemBatteryLowNotificationBodyLeft;
                    showDoNotDisturbNotification = HiLeft.BatteryChargingSupported;
                    break;
                case HearingSystemConfiguration.MonauralRight:
                    TextPayload = Strings.WatchSystemBatteryLowNotificationBodyRight;
                    showDoNotDisturbNotification = HiRight.BatteryChargingSupported;
                    break;
                case HearingSystemConfiguration.Binaural:
                    // Both sides empty: the generic body, replaced by a one-side body when exactly
                    // one instrument supports charging.
                    if ((LeftBatteryLevel == BatteryLevel.Empty && RightBatteryLevel == BatteryLevel.Empty))
                    {
                        TextPayload = Strings.WatchSystemBatteryLowNotificationBody;
                        showDoNotDisturbNotification = HiLeft.BatteryChargingSupported || HiRight.BatteryChargingSupported;
                        if (HiLeft.BatteryChargingSupported && !HiRight.BatteryChargingSupported)
                        {
                            TextPayload = Strings.WatchSystemBatteryLowNotificationBodyLeft;
                        }
                        else if(!HiLeft.BatteryChargingSupported && HiRight.BatteryChargingSupported)
                        {
                            TextPayload = Strings.WatchSystemBatteryLowNotificationBodyRight;
                        }
                    }
                    else if ((LeftBatteryLevel == BatteryLevel.Empty && RightBatteryLevel > BatteryLevel.Empty))
                    {
                        TextPayload = Strings.WatchSystemBatteryLowNotificationBodyLeft;
                        showDoNotDisturbNotification = HiLeft.BatteryChargingSupported;
                    }
                    else if ((LeftBatteryLevel != BatteryLevel.Empty && RightBatteryLevel == BatteryLevel.Empty))
                    {
                        TextPayload = Strings.WatchSystemBatteryLowNotificationBodyRight;
                        showDoNotDisturbNotification = HiRight.BatteryChargingSupported;
                    }
                    break;
            }

			if (showDoNotDisturbNotification)
            {
                var notifManager = Mvx.GetSingleton<INotificationCreationManager>();
                notifManager.CreateSimpleNotification(Strings.WatchSystemBatteryLowNotificationTitle, TextPayload, BatteryLowMelodyPlayedIdentifer);
            }
        }

        /// <summary>
        /// Registers a new help state under a fresh Guid, fills it with a single Bluetooth help
        /// item, then navigates to the help pager passing that id.
        /// </summary>
        private void ShowMeHowDialog()
        {
            var helpManager = Mvx.GetSingleton<HelpViewModelStateManager>();
            var args = helpManager.StartNew(Guid.NewGuid());
            args.HelpGroup = new HelpGroupsViewModel
            {
                Header = new LabelViewModel { Text = Strings.BluetoothShowHowToEnableButtonText, FontStyle = HeaderFonstyle },
                HelpIconImage = new IconViewModel { IconName = "icon_main_default_s", NormalColor = SharedThemeManager.LightTheme.Element },
                HelpItems = new ObservableCollection<HelpItemViewModel>
                {
                    new HelpItemViewModel
                    {
                        Body = new LabelViewModel { Text = Strings.HelpBluetoothTurnOnText, FontStyle = BodyFonstyle },
                        Title = new LabelViewModel { Text = Strings.HelpBluetoothTurnOnTitle, FontStyle = TitleFonstyle },
                        HelpVideo = "help_enable_bluetooth"
                    }
                }
            };

            // The footer is created from the group itself, so it must come after the group is
            // assigned.
            args.HelpGroup.FooterViewModel = args.HelpGroup.CreateFooter(false);

            ShowViewModel<HelpViewPagerViewModel>(new { id = args.Id });
        }

		private void BatteryAlertHandleCancel()
		{ }

		private void BatteryAlerthandleLearnMore()
		{ }

		#region Charging

		/// <summary>
		/// Does nothing until MainViewModel and its Home exist. It uses the charging flags cached
		/// by the last analysis, not fresh values from ChargingManager. Example: binaural with only
		/// the left side charging does nothing; with both sides charging the program overview is
		/// hidden and the feature tab is selected.
		/// </summary>
		private void UpdateChargingStatus(object sender, EventArgs e)
        {
            if (MainViewModel?.Home == null)
                return;

            var hearingSystemConfiguration = hearingSystem.GetHearingSystemConfiguration();
            if ((hearingSystemConfiguration == HearingSystemConfiguration.MonauralLeft && LeftSideIsCharging) ||
                (hearingSystemConfiguration == HearingSystemConfiguration.MonauralRight && RightSideIsCharging) ||
                (hearingSystemConfiguration == HearingSystemConfiguration.Binaural && RightSideIsCharging && LeftSideIsCharging))
            {
                MainViewModel.Home.ProgramOverviewVisible = false;
                MainViewModel.SelectedIndex = (int)HomeTabIndexEnum.FeatureTab;
            }
        }

        /// <summary>
        /// The charging state from ChargingManager takes priority, and connection issues count only
        /// when it reports Enabled. Monaural systems disable on any issue of their side; binaural
        /// systems need both streamer issues or both instrument issues. Example: binaural with only
        /// a left streamer issue stays Enabled.
        /// </summary>
        public HomeDisableStateEnum SetHomeDisableState()
        {
            var result = ChargingManager.GetChargingHomeDisableState();
            if (result != HomeDisableStateEnum.Enabled)
                return result;

            switch (hearingSystem.GetHearingSystemConfiguration())
            {
                case HearingSystemConfiguration.MonauralLeft:
                    if (LeftStreamerConnectionIssue || LeftConnectionIssue)
                    {
                        return HomeDisableStateEnum.DisabledIssue;
                    }
                    break;
                case HearingSystemConfiguration.MonauralRight:
                    if (RightStreamerConnectionIssue || RightConnectionIssue)
                    {
                        return HomeDisableStateEnum.DisabledIssue;
                    }
                    break;
                case HearingSystemConfiguration.Binaural:
                    if (LeftStreamerConnectionIssue && RightStreamerConnectionIssue || LeftConnectionIssue && RightConnectionIssue)
                    {
                        return HomeDisableStateEnum.DisabledIssue;
                    }
                    break;
                case HearingSystemConfiguration.None:
                    break;
            }

            return HomeDisableStateEnum.Enabled;
        }

        #endregion

        /// <summary>
        /// A side in the BTB mix-in case is labeled with the BTB program name; otherwise the name
        /// of its selected program is used.
        /// </summary>
        public string GetStreamerLabel(IHearingInstrument hi)
        {
            if (hi.Side == HearingInstrumentSide.Left && DookuSpecialBtbCaseLeft)
            {
                return Resources.Strings.ProgramNameBtb;
            }
            else if (hi.Side == HearingInstrumentSide.Right && DookuSpecialBtbCaseRight)
            {
                return Resources.Strings.ProgramNameBtb;
            }
            else
                return hi.GetSelectedProgram().Name;
        }

        /// <summary>
        /// Checks run in order and the first match wins: BTB mix-in, the BTB program index, the
        /// AutoPhone index, the program category, then the UnifiedEnvironmentId test, with the
        /// generic streamer image last. Example: a DeviceTelecoil program at index BTB gets the BTB
        /// image.
        /// </summary>
        public string GetStreamerImage(IHearingInstrument hi, IProgram program)
        {
            if ((int)hi.Info.ProductInfo.Platform >= (int)ProductInformationPlatform.Dooku1 && hi.MixInSupported && hi.MixInState == HIMixInState.BTBMixIn)
            {
                return BTBImage;
            }
            if (hi.SelectedProgramIndex == ProgramIndex.BTB)
            {
                return BTBImage;
            }
            else if (hi.SelectedProgramIndex == ProgramIndex.AutoPhone)
            {
                return PhoneIconImage;
            }
            else if (program.Category == ProgramCategory.DeviceAudioInput)
            {
                return DAIImage;
            }
            else if (program.Category == ProgramCategory.DeviceTelecoil)
            {
                return CoilImage;
            }
            else if (program.UnifiedEnvironmentId == 110)
            {
                return MiniMicImage;
            }
            else
                return StreamerImage;
        }

        /// <summary>
        /// Runs on focus and at the end of each analysis; bondDialogShown allows only one alert at
        /// a time, and both buttons clear that flag.
        /// </summary>
        private void CheckBluetoothBonded()
        {
            if (bondDialogShown || !ShowBondUseCase.DoShowAlert())
                return;

            var ignoreButton = DialogViewModelInitArguments.CreateDefaultButton(Strings.ErrorGettingConnectedIgnoreButtonText, new MvxCommand(() => { bondDialogShown = false; }));
            var goToSettingsButton = DialogViewModelInitArguments.CreateDefaultButton(Strings.ErrorGettingGoToSettingsButtonText, new MvxCommand(() => 
            {
                bondDialogShown = false;
                // The backing field is cleared right after the property is set, without a notice,
                // so the next tap again moves it from false to true and SetProperty raises a fresh
                // change.
                ShowBluetoothSettings = true;
                _showBluetoothSettings = false;
            }));

            // Title and body follow the live system's configuration: binaural texts for binaural,
            // single-side texts otherwise.
            var dialogTitle = IsHearingSystemBinaural()
                ? Strings.ErrorGettingConnectedBluetoothAlreadyConnectedTitle
                : Strings.ErrorGettingConnectedBluetoothAlreadyConnectedTitleSingle;

            var dialogBody = IsHearingSystemBinaural()
                ? Strings.ErrorGettingConnectedBluetoothAlreadyConnectedBody
                : Strings.ErrorGettingConnectedBluetoothAlreadyConnectedBodySingle;
            
            bondDialogShown = true;

            DialogViewModel.ShowDialog(dialogTitle, dialogBody, new[] { ignoreButton, goToSettingsButton });
        }

        /// <summary>
        /// Reads the model's LiveHearingSystem, not the attached hearingSystem field.
        /// </summary>
        private bool IsHearingSystemBinaural() => hearingModel.LiveHearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural;

        private bool _showBluetoothSettings;
        /// <summary>
        /// Bound by the view; it turns true when the settings button of the bond alert is chosen.
        /// </summary>
        public bool ShowBluetoothSettings
        {
            get => _showBluetoothSettings;
            set => SetProperty(ref _showBluetoothSettings, value);
        }
    }
}
