/*
 * Base view model for the pages of a Bluetooth entry wizard: it builds the header, footer, status
 * label and retry/cancel buttons, then ties them to the Bluetooth manager, the connection manager
 * and an entry-flow state machine. Init looks up the state machine by id in ParameterCache,
 * resolves the services, subscribes to their events and replays the connection manager's current
 * discover and bond state into overridable Handle* hooks before calling OnInit. Toolbar buttons
 * send their event first to the page's OnEvent and then to StateMachine.OnEvent. The Bluetooth
 * power state drives the status text and cancel-button visibility, and switching Bluetooth on
 * starts a discovery attempt on most pages. TearDown removes the handlers that Init attached.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BLE;
using Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.EntryFlow.Elements;
using Gandalf.ViewModels.EntryFlow.StateMachine;
using Geofence.Plugin;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowViewModel : StateMachineViewModel, Closable
    {
        /// <summary>
        /// When true, ConfigureCancelButton keeps the cancel button shown even when asked to hide
        /// it, e.g. when UpdateStatusText clears the message.
        /// </summary>
        protected bool KeepCancelButtonVisible { set; get; } = false;

        private string _parameterId;

        /// <summary>
        /// The footer's ButtonList is this same collection instance, so adding or removing items
        /// here changes the footer directly.
        /// </summary>
        public ObservableCollection<ToolbarButtonViewModel> Buttons { get; } = new ObservableCollection<ToolbarButtonViewModel>();
        /// <summary>
        /// Both buttons are created once in the constructor and reused, so the Contains and Remove
        /// calls in the Configure methods match them by reference.
        /// </summary>
        private readonly ToolbarButtonViewModel _retryButtonViewModel;
        private readonly ToolbarButtonViewModel _cancelButtonViewModel;

        private PelnoDor boxBackgroundColor;
        private PelnoDor labelBackgroundColor;
        private PelnoDor labelLineBackgroundColor;
        private LabelViewModel _titleLabelModel;
        private LabelViewModel _describtionLabelModel;

        public EntryFlowViewModel()
        {
            // ButtonList and Title are replaced right after creation, giving the page an empty
            // list for the cancel button and a blank title that HeaderTitle writes into.
            WizardStatus = WizardStatusViewModelFactory.Create(4, "progress_1", true);

            WizardStatus.ButtonList = new ObservableCollection<ToolbarButtonViewModel>();
            WizardStatus.Title = new LabelViewModel { FontStyle = SharedThemeManager.LightTheme.FontStyles.Title, Text = "" };

            Footer = new FooterViewModel
            {
                FillColor = SharedThemeManager.LightTheme.PageStyle.FillColor,
                BorderColor = SharedThemeManager.LightTheme.PageStyle.BorderColor,
                ButtonList = Buttons
            };


            StatusLabel = new AlertLabelViewModel
            {
                Text = "",
                FontStyle = SharedThemeManager.LightTheme.FontStyles.Title,
                ShowAlertView = false,
                AnimatedAlertViewModel = new AnimatedAlertViewModel()
            };

            // The retry button's click lambda reads StateMachine only when clicked, so it is fine
            // that StateMachine is still null here; neither button is shown until a Configure
            // method adds it.
            _retryButtonViewModel = CreateRetryButton(Alignment.Center);
            _cancelButtonViewModel = CreateCancelButton();

            // These setters raise PropertyChanged, so the initial theme colors reach any bindings.
            LabelBackgroundColor = SharedThemeManager.LightTheme.Background3;
            LabelLineBackgroundColor = SharedThemeManager.LightTheme.Alert;
            BoxBackgroundColor = SharedThemeManager.LightTheme.BackgroundDialog;

        }

        public PelnoDor BoxBackgroundColor
        {
            get { return this.boxBackgroundColor; }
            set
            {
                this.boxBackgroundColor = value;
                this.RaisePropertyChanged(() => this.BoxBackgroundColor);
            }
        }

        public PelnoDor LabelBackgroundColor
        {
            get { return this.labelBackgroundColor; }
            set
            {
                this.labelBackgroundColor = value;
                this.RaisePropertyChanged(() => this.LabelBackgroundColor);
            }
        }

        public PelnoDor LabelLineBackgroundColor
        {
            get { return this.labelLineBackgroundColor; }
            set
            {
                this.labelLineBackgroundColor = value;
                this.RaisePropertyChanged(() => this.LabelLineBackgroundColor);
            }
        }

        /// <summary>
        /// Expression-bodied, so each read builds a new IconViewModel.
        /// </summary>
        public IconViewModel SpinnerIcon => new IconViewModel
        {
            IconName = "spinner_medium",
            NormalColor = SharedThemeManager.LightTheme.Brand,
            IsIndeterminate = true
        };

        public LabelViewModel TitleLabelModel
        {
            get { return _titleLabelModel; }
            set { SetProperty(ref _titleLabelModel, value); }
        }

        public LabelViewModel DescribtionLabelModel
        {
            get { return _describtionLabelModel; }
            set { SetProperty(ref _describtionLabelModel, value); }
        }

        protected IBLEManager BleManager { get; private set; }
        /// <summary>
        /// The setter raises a change for the whole WizardStatus property, not for Title, so
        /// bindings re-read the header including the new text.
        /// </summary>
        protected string HeaderTitle
        {
            get { return WizardStatus.Title.Text; }
            set
            {
                WizardStatus.Title.Text = value;
                RaisePropertyChanged(() => WizardStatus);
            }
        }

        public AlertLabelViewModel StatusLabel { get; }

        private WizardStatusViewModel _wizardStatus;
        public WizardStatusViewModel WizardStatus
        {
            get { return _wizardStatus; }
            set { SetProperty(ref _wizardStatus, value); }
        }

        public FooterViewModel Footer { get; protected set; }

        /// <summary>
        /// Assigned in InnerInitAsync only when the cached parameter is an EntryFlowStateMachine;
        /// otherwise it stays null, while AttachEventHandlers, button clicks and the demo dialog
        /// all call into it.
        /// </summary>
        public EntryFlowStateMachine StateMachine { get; private set; }

        protected ParameterCache ParameterCache;

        protected BlePairingCache BlePairingCache;

        protected IConnectionManager ConnectionManager { get; private set; }
        public PelnoDor PageBackgroundColor { set; get; }

        /// <summary>
        /// async void, so callers cannot await it or see its exceptions; PageBackgroundColor is set
        /// only after InnerInitAsync has finished.
        /// </summary>
        public virtual async void Init(string parameterId)
        {
            _parameterId = parameterId;
            await InnerInitAsync(parameterId);
            PageBackgroundColor = SharedThemeManager.LightTheme.PageStyle.PageBackgroundColor;
        }

        #region Cleanup

        public override void Cleanup()
        {
            
        }

        /// <summary>
        /// Detaching uses ConnectionManager, StateMachine and BleManager, all of which are assigned
        /// in InnerInitAsync.
        /// </summary>
        public override void TearDown()
        {
            DetachEventHandlers();
        }

        /// <summary>
        /// CanTriggerDiscoverAttempt is checked here and again inside TriggerDiscoverAttempt; each
        /// check also refreshes the Bluetooth status message.
        /// </summary>
        public virtual void Refresh()
        {
            if (CanTriggerDiscoverAttempt())
            {
                TriggerDiscoverAttempt();
            }
        }

        #endregion

        #region Events

        protected virtual void OnBleManagerStateChanged(BLEState state) { }

        #endregion

        #region

        /// <summary>
        /// DetachEventHandlers removes exactly this set, so an override of one needs a matching
        /// override of the other.
        /// </summary>
        protected virtual void AttachEventHandlers()
        {
            ConnectionManager.DiscoverStateChanged += ConnectionManager_DiscoverStateChanged;
            ConnectionManager.TrustedBondPhaseChanged += ConnectionManager_TrustedBondPhaseChanged;
            ConnectionManager.DiscoverProgressChanged += ConnectionManager_DiscoverProgressChanged;
            StateMachine.AppStateChanged += StateMachine_AppStateChanged;

            BleManager.OnStateChanged += BleManager_OnStateChanged;
        }
        protected virtual void DetachEventHandlers()
        {
            ConnectionManager.DiscoverStateChanged -= ConnectionManager_DiscoverStateChanged;
            ConnectionManager.TrustedBondPhaseChanged -= ConnectionManager_TrustedBondPhaseChanged;
            ConnectionManager.DiscoverProgressChanged -= ConnectionManager_DiscoverProgressChanged;
            StateMachine.AppStateChanged -= StateMachine_AppStateChanged;

            BleManager.OnStateChanged -= BleManager_OnStateChanged;
        }

        /// <summary>
        /// These private forwarders give += and -= the same method group, while subclasses
        /// customize behavior through the Handle* hooks.
        /// </summary>
        void ConnectionManager_DiscoverProgressChanged(double discoverProgress)
        {
            HandleDiscoverProgressChanged(discoverProgress);
        }

        void ConnectionManager_TrustedBondRequired()
        {

        }

        /// <summary>
        /// Only the idle status is passed on; discoverState is dropped.
        /// </summary>
        private void ConnectionManager_DiscoverStateChanged(ConnectionManagerDiscoverState discoverState, ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            HandleIdleDiscoverState(discoverIdleStatus);
        }

        void ConnectionManager_TrustedBondPhaseChanged(ConnectionManagerTrustedBondPhase trustedbondphase)
        {
            HandleTrustedBondPhaseChanged(trustedbondphase);
        }


        protected virtual void HandleIdleDiscoverState(ConnectionManagerDiscoverIdleStatus discoverIdleStatus) { }
        protected virtual void HandleTrustedBondPhaseChanged(ConnectionManagerTrustedBondPhase trustedbondphase) { }
        protected virtual void HandleDiscoverProgressChanged(double discoverProgress) { }
        protected virtual void StateMachine_AppStateChanged(object sender, bool hasResumed) { }
        #endregion

        #region Private

        /// <summary>
        /// Order matters: the state machine and services must be set before AttachEventHandlers
        /// subscribes to them, and the two handler calls afterwards replay state that existed
        /// before subscription so the page starts in sync; OnInit runs last.
        /// </summary>
        private async Task InnerInitAsync(string parameterId)
        {
            ParameterCache = await Singleton.Get<ParameterCache>();
            var parameter = ParameterCache.fetchParameter(parameterId);

            // A null or differently typed parameter fails this check and leaves StateMachine
            // unchanged.
            if (parameter is EntryFlowStateMachine)
            {
                StateMachine = parameter as EntryFlowStateMachine;
            }

            BleManager = await Singleton.Get<IBLEManager>();
            BlePairingCache = Mvx.Resolve<BlePairingCache>();
            ConnectionManager = await Singleton.Get<IConnectionManager>();
            AttachEventHandlers();
            SetupHeaderAndFooter();
            ShowBluetoothMessage();
            ConnectionManager_DiscoverStateChanged(ConnectionManager.DiscoverState, ConnectionManager.DiscoverIdleStatus);
            ConnectionManager_TrustedBondPhaseChanged(ConnectionManager.TrustedBondPhase);

            OnInit();
        }

        /// <summary>
        /// Every Bluetooth state change refreshes the message; only PoweredOn starts discovery; the
        /// subclass hook runs last.
        /// </summary>
        protected void BleManager_OnStateChanged(BLEState state)
        {
            ShowBluetoothMessage();
            if (state == BLEState.PoweredOn)
            {
                OnBleSwitchToOn(state);
            }
            OnBleManagerStateChanged(state);
        }

        private void OnBleSwitchToOn(BLEState state)
        {
            // GetType is compared for exact equality, so subclasses of these three types still
            // start discovery.
            if (GetType() != typeof(EntryFlowTrackingUserDetails) && GetType() != typeof(EntryFlowWelcomeViewModel) && GetType() != typeof(PairingFlowScanOverviewViewModel))
                TriggerDiscoverAttempt(true);
        }

        /// <summary>
        /// Null text is stored as "". Non-empty text shows the alert and the cancel button, and
        /// empty text hides both unless KeepCancelButtonVisible is set; e.g. Bluetooth off shows
        /// the error and cancel, Bluetooth on clears them.
        /// </summary>
        protected void UpdateStatusText(string statusText)
        {
            StatusLabel.Text = statusText ?? "";
            StatusLabel.FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered;
            StatusLabel.ShowAlertView = !string.IsNullOrEmpty(statusText);
            ConfigureCancelButton(!string.IsNullOrEmpty(statusText));
            RaisePropertyChanged(() => StatusLabel);
        }

        protected virtual void SetupHeaderAndFooter() { }

        /// <summary>
        /// Throws when both label and icon are null; button colors are copied from the label only
        /// when one is given, otherwise they keep their defaults.
        /// </summary>
        protected ToolbarButtonViewModel CreateButton(ToolbarButtonCommand<EntryFlowViewModel> command,
                                                                LabelViewModel label = null,
                                                                IconViewModel icon = null,
                                                                ToolbarButtonType type = ToolbarButtonType.Standard,
                                                                Alignment alignment = Alignment.Default,
                                                                Alignment iconAlignment = Alignment.Left)
        {
            if (label == null && icon == null)
            {
                throw new InvalidOperationException("Creating a page button without either a label or an icon is not allowed");
            }
            ToolbarButtonViewModel buttonModel = new ToolbarButtonViewModel()
            {
                ButtonType = type,
                Click = command,
                HorizontalAlignment = alignment,
                Label = label,
                Icon = icon,
                TrailingIconPosition = true,
                UseTintColor = false,
                IconHorizontalAlignment = iconAlignment,
            };
            if (label != null)
            {
                buttonModel.NormalColor = label.NormalColor;
                buttonModel.PressedColor = label.SelectedColor;
                buttonModel.DisabledColor = label.DisabledColor;
            }
            return buttonModel;
        }

        public virtual void Close()
        {
            base.Close(this);
        }

        /// <summary>
        /// The Contains check stops the retry button from being added twice; Remove on an absent
        /// item does nothing.
        /// </summary>
        protected void ConfigureRetryButton(bool show = false)
        {
            if (show)
            {
                if (!Buttons.Contains(_retryButtonViewModel))
                    Buttons.Add(_retryButtonViewModel);
            }
            else
            {
                Buttons.Remove(_retryButtonViewModel);
            }
        }

        /// <summary>
        /// Presence is checked only in WizardStatus.ButtonList, and the button is added to both
        /// lists together, so they stay in step as long as only this method changes them.
        /// </summary>
        protected void ConfigureCancelButton(bool show = false)
        {
            if (show || KeepCancelButtonVisible)
            {
                if (!WizardStatus.ButtonList.Contains(_cancelButtonViewModel)) { 
                    WizardStatus.ButtonList.Add(_cancelButtonViewModel);
                    Buttons.Add(_cancelButtonViewModel);
                }
            }
            else
            {
                WizardStatus.ButtonList.Remove(_cancelButtonViewModel);
                Buttons.Remove(_cancelButtonViewModel);
            }
        }

        protected ToolbarButtonViewModel CreateNextButton(Alignment aligment)
        {
            // The arrow icon follows alignment, not direction: Alignment.Left gets the left arrow
            // and any other value the right one, so CreatePrevButton(Alignment.Right) shows a
            // right arrow.
            return CreateButton((FlowEventEnum)EntryFlowEventEnum.Next, Resources.Strings.EntryflowButtonNext, aligment, true);
        }

        protected ToolbarButtonViewModel CreatePrevButton(Alignment aligment)
        {
            return CreateButton((FlowEventEnum)EntryFlowEventEnum.Prev, Resources.Strings.EntryflowButtonPrevious, aligment, true);
        }

        protected ToolbarButtonViewModel CreateRetryButton(Alignment aligment, Func<bool> canExecute = null)
        {
            // canExecute is passed through to the command; when null the button is always enabled.
            return CreateButton((FlowEventEnum)EntryFlowEventEnum.Retry, Resources.Strings.EntryflowButtonRetry, aligment, false, canExecute);
        }

        protected ToolbarButtonViewModel CreateEnableDemoButton(Alignment aligment)
        {
            // The demo, end, open and exit buttons all send FlowEventEnum.Terminate; they differ
            // only in text and, for the open button, an optional action and canExecute.
            return CreateButton(FlowEventEnum.Terminate, Resources.Strings.EntryflowButtonDemo, aligment, false);
        }

        protected ToolbarButtonViewModel CreateEndEntryFlowButton(Alignment aligment)
        {
            return CreateButton(FlowEventEnum.Terminate, Resources.Strings.EntryflowButtonContinue, aligment, false);
        }

        protected ToolbarButtonViewModel CreateContinueButton(Alignment aligment)
        {
            return CreateButton((FlowEventEnum)EntryFlowEventEnum.Next, Resources.Strings.EntryflowButtonContinue, aligment, false);
        }

        protected ToolbarButtonViewModel CreateOpenButton(Alignment aligment, string str, Func<bool> canExecute = null, Action action = null)
        {
            return CreateButton(FlowEventEnum.Terminate, str, aligment, false, canExecute, action);
        }
        protected ToolbarButtonViewModel CreateExitButton(Alignment aligment)
        {
            // The label is a literal string, not a Resources entry.
            return CreateButton(FlowEventEnum.Terminate, "Exit", aligment, false);
        }



        protected ToolbarButtonViewModel CreateButton(FlowEventEnum evnt, string text, Alignment aligment, bool withArrow, Func<bool> canExecute = null, Action action = null)
        {
            // On click, the optional action runs first, then the page's OnEvent, then the state
            // machine, so a page can adjust its own state before the flow moves on.
            var command = new ToolbarButtonCommand<EntryFlowViewModel>(this, model =>
            {
                action?.Invoke();
                OnEvent(evnt);
                StateMachine.OnEvent(evnt, this);
            },
            model => canExecute == null || canExecute.Invoke());

            // Without an arrow the factory gets an empty icon name.
            string iconName = string.Empty;
            if (withArrow)
            {
                iconName = (aligment == Alignment.Left) ? "icon_arrow_left_circle_s" : "icon_arrow_right_circle_s";
            }

            ToolbarButtonViewModel retBtn = ButtonViewModelFactory.CreateToolbarButton(iconName, text, command, ColorStyles.Light);

            retBtn.TrailingIconPosition = true;
            retBtn.HorizontalAlignment = aligment;
            return retBtn;
        }

        /// <summary>
        /// Only PoweredOff produces a message; any other state clears it, which also hides the
        /// cancel button via UpdateStatusText.
        /// </summary>
        protected virtual void ShowBluetoothMessage()
        {
            string statusText = string.Empty;
            if (BleManager.State == BLEState.PoweredOff)
            {
                statusText = Resources.Strings.GCGCErrorMsgBluetoothOff;
            }
            UpdateStatusText(statusText);
        }


        /// <summary>
        /// async void and fire-and-forget. It hides the retry button, takes the first pairing entry
        /// for each side, and passes a null UUID for a side that has no entry, after a 100 ms
        /// delay.
        /// </summary>
        protected virtual async void TriggerDiscoverAttempt(bool retryDiscoverAttempt = false)
        {
            if (!CanTriggerDiscoverAttempt())
                return;

            ConfigureRetryButton();
            var leftSide = BlePairingCache.Items.FirstOrDefault(p => p.Side == ConnectionSide.Left);
            var rightSide = BlePairingCache.Items.FirstOrDefault(p => p.Side == ConnectionSide.Right);
            await Task.Delay(100);


            ConnectionManager.TriggerDiscoveryAttempt(retryDiscoverAttempt, leftSide?.DeviceUuid, rightSide?.DeviceUuid);
        }

        /// <summary>
        /// It has a side effect: it refreshes the Bluetooth message. It returns false when
        /// Bluetooth is off or a discovery is already running.
        /// </summary>
        protected bool CanTriggerDiscoverAttempt()
        {
            ShowBluetoothMessage();
            return BleManager.State != BLEState.PoweredOff && !ConnectionManager.OngoingDiscovery();
        }

        #endregion

        /// <summary>
        /// Hook called by button commands before the state machine receives the same event.
        /// </summary>
        internal virtual void OnEvent(FlowEventEnum evnt)
        {

        }


        /// <summary>
        /// Icon-only cancel button whose click opens the demo confirmation dialog through
        /// SetUserDialog.
        /// </summary>
        private ToolbarButtonViewModel CreateCancelButton()
        {
            var command = new SimplePageButtonCommand(m => SetUserDialog(), m => true);
            var icon = new IconViewModel { IconName = "icon_close_m", NormalColor = SharedThemeManager.LightTheme.Element };

            ToolbarButtonViewModel retBtn = new ToolbarButtonViewModel()
            {
                ButtonType = ToolbarButtonType.Cancel,
                Click = command,
                HorizontalAlignment = Alignment.Right,
                Label = null,
                Icon = icon,
                IconHorizontalAlignment = Alignment.Left,
            };
            return retBtn;
        }

        /// <summary>
        /// stay starts true, and only the OK command sets it false. The callback reads it after the
        /// dialog and sends EntryFlowEventEnum.Demo to the state machine only in that case;
        /// choosing cancel or closing the dialog otherwise leaves the page where it is.
        /// </summary>
        protected void SetUserDialog()
        {
            bool stay = true;

            MvxCommand cancel = new MvxCommand(() => { stay = true; });
            MvxCommand ok = new MvxCommand(() => { stay = false; });
            Action<DialogViewModel> callback = (dlg) =>
            {
                if (stay)
                {

                }
                else
                {
                    StateMachine.OnEvent(EntryFlowEventEnum.Demo, this);
                }
            };

            var ar = new System.Collections.Generic.List<DialogButtonViewModel> {
               DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.CompatibilityButtonCancel, cancel, true),
               DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.NudgingIntro1YesButton, ok, true),
            };

            DialogViewModel.ShowDialog(
                       Resources.Strings.GCConnecting5TitleDemo,
                       Resources.Strings.GCConnecting5BodyDemo,
                       ar,
                       float.NaN,
                       DialogPlacement.NotSet,
                       null,
                       false,
                       callback);

        }
    }
}
