/*
 * Drives the entry-flow checklist screen, whose three radio-button rows show whether Bluetooth is
 * on, whether the phone battery is good enough and whether the hearing instruments are charged.
 * Init fetches the BLE manager and battery service and subscribes to their change events. Start
 * then calls Refresh, which re-evaluates every row and rebuilds the footer buttons. Any later
 * change to a row's State also rebuilds the buttons, so the Next, Demo and Retry buttons always
 * follow the latest row states. Cleanup removes the subscriptions that Init added.
 */
using Gandalf.Services;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.EntryFlow.Elements;
using Model;
using Plugin.Battery.Abstractions;
using System;
using Resources;
using System.Threading.Tasks;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowPrepareViewModel : EntryFlowProgressBaseViewModel
    {
        /// <summary>
        /// Each row holds Selected, Unselected or Undefined; the button logic below reads these
        /// states directly.
        /// </summary>
        private RadioButtonElementViewModel bluetoothEnabledViewModel;
        private RadioButtonElementViewModel hearingInstrumentsViewModel;
        private RadioButtonElementViewModel mobileChargeStatusViewModel;

        private BLE.IBLEManager bleManager;
        private IBatteryStatusService batteryStatusService;

        /// <summary>
        /// The rows are created here, before Init, so the label and row bindings have objects to
        /// read before the services arrive.
        /// </summary>
        public EntryFlowPrepareViewModel()
            : base()
        {
            BluetoothEnabledViewModel = new RadioButtonElementViewModel();
            HearingInstrumentsViewModel = new RadioButtonElementViewModel();
            MobileChargeStatusViewModel = new RadioButtonElementViewModel();

            SetupHeaderAndFooter();
        }

        /// <summary>
        /// This is async void, so callers cannot await it. The event handlers are attached only
        /// after both services have been obtained, and Refresh reads batteryStatusService, which is
        /// assigned here only after the BLE manager await finishes.
        /// </summary>
        public override async void Init(string parameterId)
        {
            base.Init(parameterId);
            bleManager = await global::Common.Singleton.Get<BLE.IBLEManager>();
            batteryStatusService = MvvmCross.Platform.Mvx.GetSingleton<IBatteryStatusService>();
            AttachEventHandlers();
        }

        /// <summary>
        /// Every read builds a new LabelViewModel. The title and checklist title are upper-cased,
        /// while the greeting and checklist items keep their resource casing.
        /// </summary>
        public LabelViewModel TitleLabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.EntryflowPrepareTitle.ToUpper(),
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
                };
            }
        }

        public LabelViewModel GreetingLabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.EntryflowPrepareGreeting,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
                };
            }
        }

        public LabelViewModel CheckListTitleLabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.EntryflowPrepareChecklistTitle.ToUpper(),
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
                };
            }
        }

        public LabelViewModel CheckListItem1LabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.EntryflowPrepareChecklistItem1,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
                };
            }
        }

        public LabelViewModel CheckListItem2LabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.EntryflowPrepareChecklistItem2,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
                };
            }
        }

        public LabelViewModel CheckListItem3LabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.EntryflowPrepareChecklistItem3,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
                };
            }
        }

        public RadioButtonElementViewModel BluetoothEnabledViewModel
        {
            get => bluetoothEnabledViewModel;
            private set
            {
                bluetoothEnabledViewModel = value;
                RaisePropertyChanged(() => BluetoothEnabledViewModel);
            }
        }

        public RadioButtonElementViewModel HearingInstrumentsViewModel
        {
            get => hearingInstrumentsViewModel;
            private set
            {
                hearingInstrumentsViewModel = value;
                RaisePropertyChanged(() => HearingInstrumentsViewModel);
            }
        }

        public RadioButtonElementViewModel MobileChargeStatusViewModel
        {
            get { return mobileChargeStatusViewModel; }
            private set
            {
                mobileChargeStatusViewModel = value;
                RaisePropertyChanged(() => MobileChargeStatusViewModel);
            }
        }

        public override void Start()
        {
            base.Start();
            Refresh();
        }

        public override void Cleanup()
        {
            DetachEventHandlers();
        }

        /// <summary>
        /// Each awaited update waits one second first, so the rows settle about two seconds after
        /// Refresh starts.
        /// </summary>
        public override async void Refresh()
        {
            // DimConnectionLines is raised both before and after the updates so bindings re-read
            // it once the row states have changed.
            RaisePropertyChanged(() => DimConnectionLines);
            await UpdateBluetoothEnabledState();
            await UpdatePhoneBatteryStatus(batteryStatusService.Status, batteryStatusService.RemainingChargePercent);
            // The hearing-instrument row is evaluated last and synchronously from the connection
            // manager's current descriptor.
            UpdateHearingAidChargedLevelState();
            // Buttons are rebuilt explicitly here, in addition to the rebuilds triggered by State
            // changes.
            ConfigureButtons();
            RaisePropertyChanged(() => DimConnectionLines);
        }

        /// <summary>
        /// Resets all three rows to Undefined, which counts as neither OK nor failed in the checks
        /// below, and resets the connection view model.
        /// </summary>
        public void Clear()
        {
            BluetoothEnabledViewModel.State = RadioButtonElementViewModel.RadioButtonState.Undefined;
            HearingInstrumentsViewModel.State = RadioButtonElementViewModel.RadioButtonState.Undefined;
            MobileChargeStatusViewModel.State = RadioButtonElementViewModel.RadioButtonState.Undefined;
            ConnectionViewModel.ResetState();
        }

        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Resources.Strings.EntryflowNavigationBarTitle;
            // Step 0 marks the first wizard step; the reboot screen uses step 1.
            WizardStatus.CurrentStep = 0;
        }

        protected override bool ConfigureDimConnectionLines()
        {
            // The non-short-circuit | evaluates all three rows, and the result is true when any
            // row image is indeterminate.
            return BluetoothEnabledViewModel.RadioButtonImageModel.IsIndeterminate
                | MobileChargeStatusViewModel.RadioButtonImageModel.IsIndeterminate
                | HearingInstrumentsViewModel.RadioButtonImageModel.IsIndeterminate;
        }

        private void AttachEventHandlers()
        {
            BluetoothEnabledViewModel.PropertyChanged += ViewModelStateChangedEventHandler;
            HearingInstrumentsViewModel.PropertyChanged += ViewModelStateChangedEventHandler;
            MobileChargeStatusViewModel.PropertyChanged += ViewModelStateChangedEventHandler;

            // These external subscriptions are removed in DetachEventHandlers; Cleanup relies on
            // them having been attached by Init.
            bleManager.OnStateChanged += OnBLEStateChanged;
            batteryStatusService.BatteryChanged += OnBatteryStatusServiceBatteryChanged;
        }

        private void DetachEventHandlers()
        {
            BluetoothEnabledViewModel.PropertyChanged -= ViewModelStateChangedEventHandler;
            HearingInstrumentsViewModel.PropertyChanged -= ViewModelStateChangedEventHandler;
            MobileChargeStatusViewModel.PropertyChanged -= ViewModelStateChangedEventHandler;

            bleManager.OnStateChanged -= OnBLEStateChanged;
            batteryStatusService.BatteryChanged -= OnBatteryStatusServiceBatteryChanged;
        }

        /// <summary>
        /// Re-reads the status and level from the service rather than from the event args, and
        /// keeps the same one-second delay as Refresh.
        /// </summary>
        private async void OnBatteryStatusServiceBatteryChanged(object sender, EventArgs e) => await UpdatePhoneBatteryStatus(batteryStatusService.Status, batteryStatusService.RemainingChargePercent);

        /// <summary>
        /// The reported state is ignored; UpdateBluetoothEnabledState re-reads bleManager.State
        /// after its delay.
        /// </summary>
        private async void OnBLEStateChanged(BLE.BLEState state) => await UpdateBluetoothEnabledState();

        private void ViewModelStateChangedEventHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to a row's State rebuild the buttons; other row property changes are
            // ignored.
            if (e.PropertyName.Equals("State"))
            {
                ConfigureButtons();
            }
        }

        /// <summary>
        /// The button list is cleared first. When the system is ready, Next is added only if
        /// everything is OK, so a ready but not-OK system shows no buttons. The Demo and Retry pair
        /// appears only when the system is not ready and has failed.
        /// </summary>
        private void ConfigureButtons()
        {
            Buttons.Clear();
            if (HiSystemIsReady())
            {
                if (IsHearingSystemOk())
                {
                    Buttons.Add(CreateNextButton(Alignment.Right));
                }
            }
            else if (HasHearingSystemFailed())
            {
                Buttons.Add(CreateEnableDemoButton(Alignment.Left));
                Buttons.Add(CreateRetryButton(Alignment.Right));
            }
        }

        private bool HasHearingSystemFailed()
        {
            // Because && binds tighter than ||, this is true when the discover idle status is a
            // failure value (neither NotIdle nor OkCompleteSystem) or when any row is Unselected.
            // Undefined rows never count as failures.
            return ConnectionManager.DiscoverIdleStatus != ConnectionManagerDiscoverIdleStatus.NotIdle
                && ConnectionManager.DiscoverIdleStatus != ConnectionManagerDiscoverIdleStatus.OkCompleteSystem
                || (BluetoothEnabledViewModel.State == RadioButtonElementViewModel.RadioButtonState.Unselected
                || MobileChargeStatusViewModel.State == RadioButtonElementViewModel.RadioButtonState.Unselected
                || HearingInstrumentsViewModel.State == RadioButtonElementViewModel.RadioButtonState.Unselected);
        }

        private bool IsHearingSystemOk()
        {
            // Requires a non-failure idle status and all three rows Selected. A single Undefined
            // row therefore blocks Next without offering Retry.
            return (ConnectionManager.DiscoverIdleStatus == ConnectionManagerDiscoverIdleStatus.NotIdle
                || ConnectionManager.DiscoverIdleStatus == ConnectionManagerDiscoverIdleStatus.OkCompleteSystem)
                && BluetoothEnabledViewModel.State == RadioButtonElementViewModel.RadioButtonState.Selected
                && MobileChargeStatusViewModel.State == RadioButtonElementViewModel.RadioButtonState.Selected
                && HearingInstrumentsViewModel.State == RadioButtonElementViewModel.RadioButtonState.Selected;
        }

        private async Task UpdateBluetoothEnabledState()
        {
            // Waits one second before reading the state. A null bleManager yields Unselected
            // through the null-conditional comparison.
            await Task.Delay(1000);
            BluetoothEnabledViewModel.State = (bleManager?.State == BLE.BLEState.PoweredOn)
                ? RadioButtonElementViewModel.RadioButtonState.Selected
                : RadioButtonElementViewModel.RadioButtonState.Unselected;
        }

        /// <summary>
        /// level is a charge percentage. An Unknown status is always Unselected. Otherwise the row
        /// is Selected at 25 or above, or while charging. For example, 10 while Charging is
        /// Selected, 30 while discharging is Selected, and 24 while discharging is Unselected.
        /// </summary>
        private async Task UpdatePhoneBatteryStatus(BatteryStatus status, float level)
        {
            await Task.Delay(1000);
            if (status != BatteryStatus.Unknown)
            {
                if (level >= 25 ||
                    status == BatteryStatus.Charging)
                {
                    MobileChargeStatusViewModel.State = RadioButtonElementViewModel.RadioButtonState.Selected;
                }
                else
                {
                    MobileChargeStatusViewModel.State = RadioButtonElementViewModel.RadioButtonState.Unselected;
                }
            }
            else
            {
                MobileChargeStatusViewModel.State = RadioButtonElementViewModel.RadioButtonState.Unselected;
            }
        }

        private void UpdateHearingAidChargedLevelState()
        {
            // When the system is ready and has a known configuration, only a Full battery counts
            // as charged. With configuration None, a partly discovered system is Unselected, and
            // one missing both sides stays Undefined.
            if (HiSystemIsReady())
            {
                if (ConnectionManager.HearingSystemDescriptor.HearingSystemConfiguration != HearingSystemConfiguration.None)
                {
                    if (ConnectionManager.HearingSystemDescriptor.BatteryLevel == BLE.HI.HIPlatformBatteryLevel.Full)
                    {
                        HearingInstrumentsViewModel.State = RadioButtonElementViewModel.RadioButtonState.Selected;
                    }
                    else
                    {
                        HearingInstrumentsViewModel.State = RadioButtonElementViewModel.RadioButtonState.Unselected;
                    }
                }
                else if (ConnectionManager.HearingSystemDescriptor.DiscoveredHearingSystemStatus != Model.DiscoveredHearingSystemStatus.IncompleteBothSidesMissing)
                {
                    HearingInstrumentsViewModel.State = RadioButtonElementViewModel.RadioButtonState.Unselected;
                }
                else
                {
                    HearingInstrumentsViewModel.State = RadioButtonElementViewModel.RadioButtonState.Undefined;
                }
            }
            else
            {
                // When the system is not ready, an ongoing discovery of known or unknown
                // instruments keeps the row Undefined (pending). Any other discover state marks it
                // Unselected.
                if (ConnectionManager.DiscoverState == ConnectionManagerDiscoverState.DiscoverUnknownHIs || ConnectionManager.DiscoverState == ConnectionManagerDiscoverState.DiscoverKnownHIs)
                    HearingInstrumentsViewModel.State = RadioButtonElementViewModel.RadioButtonState.Undefined;
                else
                    HearingInstrumentsViewModel.State = RadioButtonElementViewModel.RadioButtonState.Unselected;
            }
        }

        /// <summary>
        /// Shows the low-battery alert with a single default OK button that has no callback.
        /// </summary>
        private void DisplayInsufficientBatteryLevelMessage()
        {
            var okButton = DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConnectivityButtonOK, null, true);

            DialogViewModel.ShowDialog(
                Resources.Strings.EntryflowBatteriesAreLowAlertTitle,
                Resources.Strings.EntryflowBatteriesAreLowAlertMessage,
                new[] { okButton });
        }
    }

}
