/*
 * Runs an ordered set of readiness checks before an installation flow may go on: Bluetooth power,
 * hearing aid connection, audio streaming, phone battery and hearing aid battery. Refresh works
 * through them with short pauses and stores each result in a nullable flag, where null means not
 * yet checked in this run. It stops early after a failed Bluetooth, connection or streaming step.
 * In its finally block it calls OnOkStateChanged, whose SetErrorItems either calls the success
 * handler or shows the first failed check's content on the shared page elements, with Retry and
 * optional Cancel buttons in the shared footer. BLE and phone battery events update their flags
 * between runs, and Dispose detaches those event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BLE;
using Common;
using Gandalf.Services;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.EntryFlow.Elements;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Plugin.Battery.Abstractions;
using Resources;

namespace Gandalf.ViewModels
{
    /// <summary>
    /// Holds event subscriptions on two singletons, so callers should dispose it; the finalizer
    /// only marks the instance as disposed.
    /// </summary>
    public class ReadyCheckListViewModel : MvxViewModel, IDisposable
    {
        /// <summary>
        /// This constants specifies the minimum battery level at the mobile device for allowing the user to proceed in the upperflow.
        /// </summary>
        public const float MinimumMobileDeviceBatteryLevel = 25f;

        /// <summary>
        /// Time interval between different phases of the pre-check loop (e.g. between bluetooth state and hearing aid state)
        /// </summary>
        private const int RefreshIntervalDelay = 50;

        private const string DebugPrefix = "#### ReadyCheckListViewModel: ";

        #region Private fields

        #region GUI Fields

        /// <summary>
        /// Plain backing field; its property raises no change notification, unlike the error label
        /// and icon properties.
        /// </summary>
        private PelnoDor titleBackgroundColor;
        /// <summary>
        /// Font styles are read from the light theme when the object is created and applied to
        /// ErrorHeader and ErrorBody in the constructor.
        /// </summary>
        private FontStyle TitleFonstyle = SharedThemeManager.LightTheme.FontStyles.Title;
        private FontStyle BodyFonstyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonInactive;
        private IconViewModel errorImage;
        private LabelViewModel errorBody;
        private LabelViewModel errorHeader;

        #endregion GUI Fields

        #region Model Fields

        private IBLEManager bleManager;

        private IHearingModel hearingModel;
        /// <summary>
        /// Resolved by a field initializer, which runs before the constructor body, so the service
        /// is ready when the constructor subscribes to BatteryChanged.
        /// </summary>
        private IBatteryStatusService batteryStatusService = Mvx.GetSingleton<IBatteryStatusService>();

        /// <summary>
        /// Supplies fixed check results whenever hearingModel.DemoMode is set; the constructor
        /// guarantees it is never null.
        /// </summary>
        private ReadyCheckListDemoModeResults demoModeResults;

        #endregion Model Fields

        /// <summary>
        /// Tri-state check results: null means not yet checked in the current run, and Refresh
        /// resets all five to null before checking.
        /// </summary>
        private bool? isBluetoothOK;
        private bool? isHIBatteryOK;
        private bool? isMobileBatteryOK;
        private bool? isStreamingOK;
        private bool? isConnectionOK;

        /// <summary>
        /// May be null; it is only invoked from the reconnect dialog when the user picks Cancel.
        /// </summary>
        private readonly Action cancellationHandler;
        /// <summary>
        /// Called by SetErrorItems each time all checks pass. It is invoked without a null check,
        /// so callers must supply one.
        /// </summary>
        private readonly Action successHandler;
        /// <summary>
        /// Owned by the caller; Refresh and the error display replace its whole contents through
        /// Reload.
        /// </summary>
        private readonly ObservableCollection<PageElementViewModel> pageElements;
        /// <summary>
        /// Set by Dispose(bool) and read by the reconnect dialog callback, so a closed dialog does
        /// not start a new run on a disposed instance.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Shared footer whose button list this class edits: it adds and removes its own Cancel
        /// button and replaces the other buttons with Retry.
        /// </summary>
        private readonly FooterViewModel footer;

        #endregion Private fields

        /// <summary>
        /// Passes null demo results, so the main constructor falls back to a default
        /// ReadyCheckListDemoModeResults.
        /// </summary>
        public ReadyCheckListViewModel(FooterViewModel footer,
            Action successHandler,
            ObservableCollection<PageElementViewModel> pageElements,
            Action cancellationHandler = null) : this(footer, successHandler, pageElements, null, cancellationHandler)
        { }

        public ReadyCheckListViewModel(FooterViewModel footer,
            Action successHandler,
            ObservableCollection<PageElementViewModel> pageElements,
            ReadyCheckListDemoModeResults demoModeResults,
            Action cancellationHandler)
        {
            this.cancellationHandler = cancellationHandler;
            this.successHandler = successHandler;
            this.pageElements = pageElements;

            this.footer = footer;

            this.demoModeResults = demoModeResults ?? new ReadyCheckListDemoModeResults();

            bleManager = Mvx.GetSingleton<IBLEManager>();
            // Detached again in Dispose; without that the BLE singleton would keep this instance
            // alive.
            bleManager.OnStateChanged += OnBLEStateChanged;

            hearingModel = Mvx.GetSingleton<IHearingModel>();

            batteryStatusService.BatteryChanged += BatteryStatusService_BatteryChanged;

            TitleBackgroundColor = SharedThemeManager.LightTheme.BackgroundDialog;

            ErrorImage = new IconViewModel { NormalColor = SharedThemeManager.LightTheme.Element };
            ErrorHeader = new LabelViewModel() { FontStyle = TitleFonstyle };
            // Starts with the "please wait" text; ShowCheckingViewModels and SetErrorItems later
            // overwrite Message.Text.
            HeaderInformation = MessagePageElementViewModel.CreateHeaderWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdatePleaseWait);
            ErrorBody = new LabelViewModel() { FontStyle = BodyFonstyle };


            ErrorTurnOnBluetoothButton = ButtonViewModelFactory.CreateButton(string.Empty,
                Strings.BluetoothEnableButtonText,
                new MvxCommand(() =>
                {
                }),
                ColorStyles.Light);
            ErrorTurnOnBluetoothButton.ShowBorder = true;
        }

        public event EventHandler OkStateChanged;

        /// <summary>
        /// Rebuilds the error content before raising the event, so handlers read flags and UI that
        /// already match each other.
        /// </summary>
        private void OnOkStateChanged()
        {
            SetErrorItems();
            OkStateChanged.Raise(this, EventArgs.Empty);
        }

        #region Accessors

        public MessagePageElementViewModel HeaderInformation { get; set; }

        public IconViewModel ErrorImage
        {
            get { return errorImage; }
            set { errorImage = value; RaisePropertyChanged(() => ErrorImage); }
        }

        public LabelViewModel ErrorBody
        {
            get { return errorBody; }
            set { errorBody = value; RaisePropertyChanged(() => ErrorBody); }
        }

        public LabelViewModel ErrorHeader
        {
            get { return errorHeader; }
            set { errorHeader = value; RaisePropertyChanged(() => ErrorHeader); }
        }

        public ButtonViewModel ErrorTurnOnBluetoothButton { get; private set; }

        public bool? IsBluetoothOK
        {
            get { return isBluetoothOK; }
            private set { isBluetoothOK = value; RaisePropertyChanged(() => IsBluetoothOK); }
        }

        public bool? IsStreamingOK
        {
            get { return isStreamingOK; }
            private set { isStreamingOK = value; RaisePropertyChanged(() => IsStreamingOK); }
        }

        public bool? IsHIBatteryOK
        {
            get { return isHIBatteryOK; }
            private set { isHIBatteryOK = value; RaisePropertyChanged(() => IsHIBatteryOK); }
        }

        // This value is used to indicate, that we did not get connection with one or HIs.
        // i.e. only for separate BTE.
        public bool IsReconnectNeeded { get; private set; }

        // when set to false, the user needs to call AskUserToReconnectHIs
        public bool AutoShowReconnectDialog { get; set; }

        public bool? IsMobileBatteryOK
        {
            get { return isMobileBatteryOK; }
            private set { isMobileBatteryOK = value; RaisePropertyChanged(() => IsMobileBatteryOK); }
        }

        public bool? IsConnectionOK
        {
            get { return isConnectionOK; }
            private set { isConnectionOK = value; RaisePropertyChanged(() => IsConnectionOK); }
        }

        /// <summary>
        /// Only three flags count. Connection and streaming are covered indirectly, because in a
        /// run the aid battery flag is set only after both passed. Example: Bluetooth true,
        /// connection false, so the run returns, IsHIBatteryOK stays null and this is false.
        /// </summary>
        public bool IsAllOk { get { return IsBluetoothOK == true && IsHIBatteryOK == true && IsMobileBatteryOK == true; } }
        /* AreAllChecksPerformed is used to show the cancel button 
         * we don't need to check anymore if phone - HI connection is ok, as this is covered by in bluetooth state
         */
        public bool AreAllChecksPerformed { get { return IsBluetoothOK.HasValue && IsHIBatteryOK.HasValue && IsMobileBatteryOK.HasValue; } }

        /// <summary>
        /// Set once in the constructor to the theme's dialog background.
        /// </summary>
        public PelnoDor TitleBackgroundColor
        {
            get { return titleBackgroundColor; }
            set { titleBackgroundColor = value; }
        }

        /// <summary>
        /// This will control whether or not, it is okay to be disconnected in the "ready check" phase.
        /// Setting <see cref="AllowDisconnected"/> to <code>true</code> will cause the "Installation" flow to allow
        /// the user to proceed even if HIs are not connected.
        /// <para>This will not cause the sequence to skip checking connectivity - but this check will return <see cref="IsConnectionOK"/> == <code>false</code>
        /// instead of flagging an error (green instead of red).</para>
        /// <para>The <see cref="AllowDisconnected"/> will not (in itself) cause the HIs to disconnect automatically, but will present
        /// a message to the user, that contains an option to check the charged level of the HI, and connect to the HIs individually.</para>
        /// </summary>
        public bool AllowDisconnected { get; set; }

        /// <summary>
        /// Serves as the re-entry guard for Refresh and is cleared in its finally block.
        /// </summary>
        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set
            {
                isRefreshing = value;
                RaisePropertyChanged(() => IsRefreshing);
            }
        }

        /// <summary>
        /// Reset to false at the start of Refresh; SetErrorItems sets it for every failure except
        /// Bluetooth.
        /// </summary>
        public bool ShowGeneralError
        {
            get { return showGeneralError; }
            set
            {
                showGeneralError = value;
                RaisePropertyChanged(() => ShowGeneralError);
            }
        }

        /// <summary>
        /// Reset at the start of Refresh; set only when the Bluetooth check is the one that failed.
        /// </summary>
        public bool ShowBleError
        {
            get { return showBleError; }
            set
            {
                showBleError = value;
                RaisePropertyChanged(() => ShowBleError);
            }
        }

        /// <summary>
        /// When checks are not all passing, assigning a command rebuilds the error items so a
        /// Cancel button wired to the new command appears. Before any run all flags are null, so
        /// this path applies and shows the first branch of SetErrorItems.
        /// </summary>
        public IMvxCommand CancelButtonCommand
        {
            get { return cancelButtonCommand; }
            set
            {
                SetProperty(ref cancelButtonCommand, value);
                if (!IsAllOk)
                    SetErrorItems();
            }
        }

        /// <summary>
        /// Keeps at most one Cancel button from this class in the footer: the old one is removed
        /// before the new one is stored and added. Setting null only removes it.
        /// </summary>
        private ToolbarButtonViewModel CancelButton
        {
            get { return cancelButton; }
            set
            {
                if (cancelButton != null)
                    footer.ButtonList.Remove(cancelButton);
                SetProperty(ref cancelButton, value);
                if (value != null)
                    footer.AddButton(value);
            }
        }

        #endregion Accessors

        private bool isRefreshing;
        private bool showGeneralError;
        private bool showBleError;
        private IMvxCommand cancelButtonCommand;
        private ToolbarButtonViewModel cancelButton;

        #region Public Methods

        /// <summary>
        /// A call made while a run is in progress returns at once and does not wait for that run.
        /// </summary>
        public async Task Refresh()
        {
            if (IsRefreshing)
                return;

            // Replaces the page with the waiting layout and drops the Cancel button before any
            // flag changes.
            ShowCheckingViewModels();
            IsRefreshing = true;
            ShowGeneralError = false;
            ShowBleError = false;
            await Task.Delay(1000);

            try
            {
                // Chained assignment sets all five flags to null, each raising its change
                // notification, so AreAllChecksPerformed reads false while the run goes on.
                IsStreamingOK = IsConnectionOK = IsMobileBatteryOK = IsHIBatteryOK = IsBluetoothOK = null;
                IsReconnectNeeded = false;

                // Bluetooth Step
                await Task.Delay(RefreshIntervalDelay);
                // After Dispose the manager is null and IsBluetoothOK stays null. The next test
                // stops only on an explicit false, so the run goes on.
                if (bleManager != null)
                    UpdateBluetoothEnabledState(bleManager.State);
                if (IsBluetoothOK == false)
                    return;

                // Connection Step
                await Task.Delay(RefreshIntervalDelay);
                if (AllowDisconnected)
                {
                    // A fully connected system passes at once; otherwise each used paired aid is
                    // probed through the firmware update manager.
                    if (hearingModel.CurrentHearingSystem.HearingSystemFullyConnected())
                    {
                        IsConnectionOK = true;
                    }
                    else
                    {
                        var fwMgr = Mvx.GetSingleton<IFirmwareUpdateManager>();
                        var isConOk = true;
                        // Aids in the NotUsed state are skipped. The loop stops after the first
                        // aid reported as HINotFound, and other modes leave the result unchanged.
                        // With no aids to probe the result stays true.
                        foreach (var hi in hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Where(x => x.State != HearingInstrumentState.NotUsed))
                        {
                            if (!isConOk)
                                break;
                            var mode = await fwMgr.GetFirmwareUpdateHIModeAsync(hi.Info.HIID, true);
                            switch (mode)
                            {
                                case FirmwareUpdateManagerHIMode.HIFoundInNormalMode:
                                    isConOk = true;
                                    break;
                                case FirmwareUpdateManagerHIMode.HINotFound:
                                    isConOk = false;
                                    break;
                            }
                        }
                        IsConnectionOK = isConOk;
                    }
                }
                else
                {
                    IsConnectionOK = hearingModel.CurrentHearingSystem.HearingSystemFullyConnected();
                }
                // Null or false stops the run; both the AllowDisconnected and normal paths set a
                // value before this test.
                if (IsConnectionOK != true)
                    return;


                // Streaming Step
                await Task.Delay(RefreshIntervalDelay);
                // Any connected aid that is streaming fails this step, and the run stops.
                if (IsStreamingAudio())
                {
                    IsStreamingOK = false;
                    return;
                }
                IsStreamingOK = true;

                // Mobile Battery Step
                await Task.Delay(RefreshIntervalDelay);
                // Null after Dispose, in which case IsMobileBatteryOK stays null. A failed phone
                // battery result does not stop the run, so the aid battery step still runs.
                if (batteryStatusService != null)
                {
                    UpdateMobileBatteryStatus(batteryStatusService.Status, batteryStatusService.RemainingChargePercent);
                    await Task.Delay(RefreshIntervalDelay);
                }
                await Task.Delay(RefreshIntervalDelay);


                // Hearing aid Battery Step
                await UpdateHearingAidChargedLevelState();
                if (!IsReconnectNeeded && IsHIBatteryOK != true)
                    return;
            }
            finally
            {
                IsRefreshing = false;
                OnOkStateChanged();
            }
        }

        /// <summary>
        /// Layout while checking: two empty header messages, the "please wait" header, another
        /// empty message and a spinner.
        /// </summary>
        private void ShowCheckingViewModels()
        {
            CancelButton = null;
            HeaderInformation.Message.Text = Strings.RemoteOptimizationRFXInstallationLabelInstallUpdatePleaseWait;
            pageElements.Reload(new PageElementViewModel[] {
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdatePleaseWait),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                new LoadingViewModel() { Message = string.Empty }
            });
        }

        /// <summary>
        /// Reports the first failing flag in a fixed order, counting null as failing. Example:
        /// Bluetooth true and aid battery null gives "HIBattery" even if the phone battery is also
        /// unchecked.
        /// </summary>
        public string GetReadyCheckReason()
        {
            if (IsAllOk) return "AllChecksOK";
            if (IsBluetoothOK != true) return "BlueTooth";
            if (IsHIBatteryOK != true) return "HIBattery";
            if (IsMobileBatteryOK != true) return "MobileBattery";
            return "Unknown";
        }

        #endregion Public Methods

        #region EventHandlers

        /// <summary>
        /// Ignores its argument and reads the manager's current state. It only updates the flag and
        /// does not rebuild the error UI or raise OkStateChanged.
        /// </summary>
        private void OnBLEStateChanged(BLEState state)
        {
            UpdateBluetoothEnabledState(bleManager.State);
        }

        /// <summary>
        /// Re-reads status and charge from the service; like the BLE handler, it only updates
        /// IsMobileBatteryOK.
        /// </summary>
        private void BatteryStatusService_BatteryChanged(object sender, EventArgs e)
        {
            var status = batteryStatusService.Status;
            var chargeLevel = batteryStatusService.RemainingChargePercent;
            UpdateMobileBatteryStatus(status, chargeLevel);
        }

        #endregion EventHandlers

        #region Private Methods

        /// <summary>
        /// The button takes the CancelButtonCommand value current at creation; the
        /// CancelButtonCommand setter rebuilds the button when the command changes.
        /// </summary>
        private ToolbarButtonViewModel CreateCancelbutton()
        {
            return new ToolbarButtonViewModel
            {
                ButtonType = ToolbarButtonType.Cancel,
                Click = CancelButtonCommand,
                HorizontalAlignment = Alignment.Right,
                Label = null,
                Icon = new IconViewModel
                {
                    IconName = "icon_close_m",
                    NormalColor = SharedThemeManager.LightTheme.Element
                },
                IconHorizontalAlignment = Alignment.Left,
            };
        }

        /// <summary>
        /// Sets <see cref="ErrorImage"/>, <see cref="ErrorHeader"/>, and <see cref="ErrorBody"/> is applicable, and creates a cancel button if the process is NOT okay.
        /// Also shows a retry button.
        /// </summary>
        private void SetErrorItems()
        {
            // Read before the success test; the monaural left and right configurations select the
            // singular wording below.
            var hsConfig = hearingModel.CurrentHearingSystem.GetHearingSystemConfiguration();
            var hasBatteryChargers = hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Any(hi => hi.BatteryChargingSupported);

            // Success path: removes the Cancel button, calls the success handler and leaves the
            // page elements and error labels as they are.
            if (IsAllOk)
            {
                CancelButton = null;
                successHandler();
                return;
            }

            string image = null;
            string header = null;
            string title = null;
            string body = null;

            // A Cancel button is shown only when the owner has supplied a command.
            if (CancelButtonCommand != null)
            {
                CancelButton = CreateCancelbutton();
            }

            // Branches follow the order of Refresh, so the content matches the step that stopped
            // the run; a null flag counts as a failure.
            if (IsBluetoothOK != true)
            {
                header = Strings.RFXInstallationErrorBluetoothHeader;
                image = "checkpoint_bluetooth";
                title = Strings.BluetoothEnableButtonText;
                body = Strings.RFXInstallationErrorBluetoothBody;
                ShowBleError = true;

                ShowError(header, image, title, body);
            }
            else if (IsConnectionOK != true)
            {
                header = Strings.RFXInstallationErrorNoConnectionHeader;
                image = "checkpoint_connection";
                // Monaural configurations get the single-aid title and body; all other
                // configurations get the plural texts.
                title = (hsConfig == HearingSystemConfiguration.MonauralLeft || hsConfig == HearingSystemConfiguration.MonauralRight) ? Strings.RFXInstallationErrorNoConnectionTitleSingle : Strings.RFXInstallationErrorNoConnectionTitle;
                body = (hsConfig == HearingSystemConfiguration.MonauralLeft || hsConfig == HearingSystemConfiguration.MonauralRight) ? Strings.RFXInstallationErrorNoConnectionBodySingle : Strings.RFXInstallationErrorNoConnectionBody;
                ShowGeneralError = true;

                ShowError(header, image, title, body);
            }
            else if (IsStreamingOK != true)
            {
                header = Strings.RFXInstallationErrorStreamerHeader;
                image = "checkpoint_streamer";
                title = Strings.RemoteOptimizationRftInstallTurnOffTitle;
                body = Strings.RFXInstallationErrorStreamerBody;
                ShowGeneralError = true;

                ShowError(header, image, title, body);
            }
            else if (IsHIBatteryOK != true)
            {
                header = Strings.RFXInstallationErrorHIBatteryHeader;
                image = "checkpoint_power_aid";
                // The rechargeable wording is used if any paired aid supports battery charging.
                if (hasBatteryChargers)
                {
                    title = (hsConfig == HearingSystemConfiguration.MonauralLeft || hsConfig == HearingSystemConfiguration.MonauralRight) ? Strings.RFXInstallationErrorRHIBatteryTitleSingle : Strings.RFXInstallationErrorRHIBatteryTitle;
                    body = (hsConfig == HearingSystemConfiguration.MonauralLeft || hsConfig == HearingSystemConfiguration.MonauralRight) ? Strings.RFXInstallationErrorRHIBatteryBodySingle : Strings.RFXInstallationErrorRHIBatteryBody;
                }
                else
                {
                    title = (hsConfig == HearingSystemConfiguration.MonauralLeft || hsConfig == HearingSystemConfiguration.MonauralRight) ? Strings.RFXInstallationErrorHIBatteryTitleSingle : Strings.RFXInstallationErrorHIBatteryTitle;
                    body = (hsConfig == HearingSystemConfiguration.MonauralLeft || hsConfig == HearingSystemConfiguration.MonauralRight) ? Strings.RFXInstallationErrorHIBatteryBodySingle : Strings.RFXInstallationErrorHIBatteryBody;
                }
                ShowGeneralError = true;

                ShowError(header, image, title, body);
            }
            else if (IsMobileBatteryOK != true)
            {
                header = Strings.RFXInstallationErrorDeviceBatteryHeader;
                image = "checkpoint_power_mobile";
                title = Strings.RFXInstallationErrorDeviceBatteryTitle;
                body = Strings.RFXInstallationErrorDeviceBatteryBody;
                ShowGeneralError = true;

                ShowError(header, image, title, body);
            }

            if (!IsAllOk)
            {
                // Replaces any non-Cancel footer buttons with a single Retry button.
                ShowRetryButton();
            }

            // Copies the selected texts and icon into the bindable error properties as well as
            // into the page elements set by ShowError.
            HeaderInformation.Message.Text = header;
            ErrorImage.IconName = image;
            ErrorHeader.Text = title;
            ErrorBody.Text = body;
        }

        /// <summary>
        /// Error layout: two empty header messages, the header text, a centred image, then centred
        /// title and body messages.
        /// </summary>
        private void ShowError(string headerInfo, string image, string title, string body)
        {
            pageElements.Reload(new PageElementViewModel[] {
                    MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                    MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                    MessagePageElementViewModel.CreateHeaderWithText(headerInfo),
                    ImagePageElementViewModel.CreateWithImage(image, null, ViewContentMode.Center),
                    MessagePageElementViewModel.CreateDefaultCenteredWithText(title),
                    MessagePageElementViewModel.CreateDefaultCenteredWithText(body)
                });
        }

        /// <summary>
        /// Clears only the bindable error label and icon texts; the page elements and
        /// HeaderInformation are left as they are.
        /// </summary>
        public void ClearErrorMessages()
        {
            ErrorImage.IconName = null;
            ErrorHeader.Text = null;
            ErrorBody.Text = null;
        }


        /// <summary>
        /// Keeps the Cancel button, removes the Retry button and starts a new check run.
        /// </summary>
        private void Retry(PageViewModelBase obj)
        {
            ClearButtons();
            Refresh();
        }

        /// <summary>
        /// Clearing first keeps repeated failures from stacking several Retry buttons in the
        /// footer.
        /// </summary>
        private void ShowRetryButton()
        {
            ClearButtons();
            footer.AddButton(new ToolbarButtonViewModel()
            {
                Click = new SimplePageButtonCommand(Retry, m => true),
                Label = new LabelViewModel() { Text = Strings.RemoteOptimizationRFXInstallationRetryButtonText, FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter }
            });
        }

        private void ClearButtons(bool keepCancel = true)
        {
            // Takes a snapshot with ToArray, because removing items from the collection while
            // enumerating it would throw.
            var buttons = footer.ButtonList
                .Where(x => x.ButtonType != ToolbarButtonType.Cancel)
                .ToArray();
            foreach (var button in buttons)
            {
                footer.ButtonList.Remove(button);
            }
        }

        /// <summary>
        /// Maps null to Undefined, true to Selected and false to Unselected, then raises the OK
        /// state change.
        /// </summary>
        private void SetRadioButtonState(bool? value, ReadyCheckRadioButtonViewModel model)
        {
            if (model == null)
                return;
            if (!value.HasValue)
                model.State = RadioButtonElementViewModel.RadioButtonState.Undefined;
            else
                model.State = value ?? false ? RadioButtonElementViewModel.RadioButtonState.Selected : RadioButtonElementViewModel.RadioButtonState.Unselected;

            OnOkStateChanged();
        }

        /// <summary>
        /// Outside demo mode only PoweredOn counts as passing; every other BLE state fails the
        /// check.
        /// </summary>
        private void UpdateBluetoothEnabledState(BLEState state)
        {
            if (hearingModel.DemoMode)
                IsBluetoothOK = demoModeResults.IsBluetoothOK;
            else
                IsBluetoothOK = state == BLEState.PoweredOn;
        }

        private async Task UpdateHearingAidChargedLevelState()
        {
            if (hearingModel.DemoMode)
            {
                IsHIBatteryOK = demoModeResults.IsHIBatteryOK;
                return;
            }
            // When AllowDisconnected is set, the low-battery flags are never consulted. The aid
            // battery step fails only when some paired aid is Disconnected, and that failure also
            // flags a reconnect. Unused aids are skipped here.
            if (AllowDisconnected)
            {
                IFirmwareUpdateManager fwMgr = Mvx.GetSingleton<IFirmwareUpdateManager>();
                foreach (var hi in hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Where(x => x.State != HearingInstrumentState.NotUsed).ToArray())
                {
                    var mode = await fwMgr.GetFirmwareUpdateHIModeAsync(hi.Info.HIID, true);
                    if (mode == FirmwareUpdateManagerHIMode.HINotFound)
                    {
                        IsHIBatteryOK = false;
                        IsReconnectNeeded = true;
                        if(AutoShowReconnectDialog)
                            AskUserToReconnectHIs();
                        return;
                    }
                }
                IsHIBatteryOK = true;
            }
            else
            {
                // Without AllowDisconnected, a fully connected system passes unless any aid
                // reports a low battery. Otherwise the step fails and asks for a reconnect.
                if (hearingModel.CurrentHearingSystem.HearingSystemFullyConnected())
                {
                    IsHIBatteryOK = ! hearingModel.CurrentHearingSystem.AnyLowBatteries();
                }
                else
                {
                    IsReconnectNeeded = true;
                    IsHIBatteryOK = false;
                    if (AutoShowReconnectDialog)
                        AskUserToReconnectHIs();
                }
            }
        }

        int reconnectDialogCount;
        const int ReconnectCancelAvailableCount = 3;
        public void AskUserToReconnectHIs(Action completion = null)
        {
            // The counter is never reset. The Cancel button appears from the third dialog
            // onwards, and earlier dialogs offer Retry alone.
            reconnectDialogCount++;
            // Captured by both dialog commands and read when the dialog closes. It starts false,
            // so closing the dialog without Cancel is treated like Retry.
            var abortReadyCheck = false;
            var cancel = new MvxCommand(() =>
            {
                abortReadyCheck = true;
            });
            var retry = new MvxCommand(() =>
            {
                abortReadyCheck = false;
            });

            var buttons = new List<DialogButtonViewModel>();

            // The count was just incremented, so with a threshold of 3 the first and second
            // dialogs show only Retry.
            if (reconnectDialogCount >= ReconnectCancelAvailableCount)
            {
                buttons.Add(DialogViewModelInitArguments.CreateDefaultButton(Strings.CompatibilityButtonCancel, cancel));
            }

            buttons.Add(DialogViewModelInitArguments.CreateDefaultButton(Strings.RemoteOptimizationRFXInstallationRetryButtonText, retry));
            var fontStyle = SharedThemeManager.LightTheme.FontStyles.Button2;
            fontStyle.Weight = "Bold";
            // Retry is always added last, so this applies the bold style to the Retry button.
            buttons[buttons.Count - 1].Label.FontStyle = fontStyle;

            // Fewer than two paired aids, including none, selects the singular message.
            var hiCount = hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Count;

            DialogViewModel.ShowDialog(Strings.HelpConnectivityMissingTitle,
                                        hiCount < 2 ? Strings.RemoteOptimizationRFXInstallationLabelNoConnectionToHISingle : Strings.RemoteOptimizationRFXInstallationLabelNoConnectionToHI,
                                        buttons,
                                        float.NaN,
                                        DialogPlacement.NotSet,
                                        null,
                                        false,
                                        async (dlg) =>
                                        {
                                            // Cancel ends the flow only when a cancellation
                                            // handler exists; without one, the callback goes on to
                                            // the disposed check and a new run.
                                            if (abortReadyCheck && cancellationHandler != null)
                                            {
                                                cancellationHandler();
                                                return;
                                            }
                                            if(isDisposed)
                                                return;
                                            // The optional completion callback runs before the
                                            // pause and the new check run.
                                            if (completion != null) completion();
                                            await Task.Delay(500);
                                            // If the run that opened the dialog is still in
                                            // progress, the IsRefreshing guard makes this call
                                            // return at once.
                                            await Refresh();
                                        });
        }

        /// <summary>
        /// Outside demo mode, Unknown status always fails. Otherwise the phone passes at 25 percent
        /// or more, or while charging. Example: 20 percent and charging passes, 20 percent and
        /// discharging fails, and 25 percent passes.
        /// </summary>
        private void UpdateMobileBatteryStatus(BatteryStatus status, int level)
        {
            if (hearingModel.DemoMode)
            {
                IsMobileBatteryOK = demoModeResults.IsMobileBatteryOK;
                return;
            }
            if (status == BatteryStatus.Unknown)
            {
                IsMobileBatteryOK = false;
                return;
            }
            IsMobileBatteryOK = level >= MinimumMobileDeviceBatteryLevel || status == BatteryStatus.Charging;
        }

        /// <summary>
        /// Only connected aids are considered; ToArray takes a snapshot before the loop.
        /// </summary>
        bool IsStreamingAudio()
        {
            foreach (var hi in hearingModel.CurrentHearingSystem.GetConnectedHearingInstruments().ToArray())
            {
                if (hi.IsStreamingAudio)
                    return true;
            }
            return false;
        }

        #endregion Private Methods

        #region IDisposable

        /// <summary>
        /// Suppresses finalization first, because Dispose(true) already does all the cleanup the
        /// finalizer would.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Marks the instance disposed on both paths; managed event detaching happens only when
        /// called from Dispose.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            isDisposed = true;
            if(disposing)
            {
                if(bleManager != null)
                {
                    bleManager.OnStateChanged -= OnBLEStateChanged;
                    bleManager = null;
                }
                if(batteryStatusService != null)
                {
                    batteryStatusService.BatteryChanged -= BatteryStatusService_BatteryChanged;
                    batteryStatusService = null;
                }
                // Drops all OkStateChanged subscribers so they are not notified after disposal.
                OkStateChanged = null;
                // Stops any run still in progress from opening the reconnect dialog after
                // disposal.
                AutoShowReconnectDialog = false;
            }
        }

        /// <summary>
        /// Finalizer path: only sets isDisposed, because the singletons may already be finalized.
        /// </summary>
        ~ReadyCheckListViewModel()
        {
            Dispose(false);
        }

        #endregion
    }
}
