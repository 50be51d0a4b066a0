/*
 * Drives the connecting step of the entry flow. It reacts to the connection manager's trusted-bond
 * and idle-discover callbacks in one of several ways: it advances the state machine, shows an
 * error text, offers a retry, demo or end button, or switches the screen to its done look.
 * Per-side connection states feed SystemStateFrom, and the combined result picks the title and
 * greeting labels through the HearingAidSystemState setter. OnInit and HandleIdleDiscoverState
 * here replace the base versions rather than extending them, so the base discover-state refresh
 * runs here only from progress updates.
 */
namespace Gandalf.ViewModels.EntryFlow
{
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.EntryFlow.Elements;
    using Model;
    using Resources;
    using System;

    public class EntryFlowConnectingViewModel : EntryFlowProgressBaseViewModel
    {
        /// <summary>
        /// Undefined is the zero value, so both per-side fields start as Undefined; SystemStateFrom
        /// treats a pair of Undefined sides as Succeeded because none of its checks match.
        /// </summary>
        public enum ConnectionState
        {
            Undefined = 0,
            Connecting,
            Discovering,
            Succeeded,
            Failed
        }

        /// <summary>
        /// The header label is created here; ChangeToDoneState later rewrites its Text in place
        /// rather than replacing the label object.
        /// </summary>
        public EntryFlowConnectingViewModel()
        {
            TitleLabelModel = new LabelViewModel() { Text = Strings.GCConnecting5Header.ToUpper(), FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered };
        }

        /// <summary>
        /// Turns on progress display and line animation for both device views; the base OnInit,
        /// which refreshes statuses from the discover state, is not called.
        /// </summary>
        protected override void OnInit()
        {
            this.ConnectionViewModel.DisplayProgress = true;
            this.ConnectionViewModel.LeftDeviceProgressViewModel.AnimatingConnectionLines = true;
            this.ConnectionViewModel.RightDeviceProgressViewModel.AnimatingConnectionLines = true;            
        }

        /// <summary>
        /// Only the TrustedConnected phase moves the flow on, with an Auto event; every other phase
        /// is ignored here.
        /// </summary>
        protected override void HandleTrustedBondPhaseChanged(ConnectionManagerTrustedBondPhase trustedbondphase)
        {
            if (trustedbondphase == ConnectionManagerTrustedBondPhase.TrustedConnected)
            {
                this.StateMachine.OnEvent(EntryFlowEventEnum.Auto, this);
            }
        }

        /// <summary>
        /// OkCompleteSystem switches to the done look and then returns at the next check, while
        /// NotIdle means discovery is still running and is ignored. FailedUnsupportedHIs fails the
        /// flow outright. Any other status first shows its message and then goes through the retry
        /// strategy.
        /// </summary>
        protected override void HandleIdleDiscoverState(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.OkCompleteSystem)
            {
                ChangeToDoneState();
            }
            if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.OkCompleteSystem || discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.NotIdle)
            {
                return;
            }
            else if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs)
            {
                this.StateMachine.OnEvent(EntryFlowEventEnum.Fail, this);
            }
            else
            {
                ShowMessageForErrorCodes(discoverIdleStatus);
                HandleRetryStrategyForErrorCodes(discoverIdleStatus);
            }            
        }

        /// <summary>
        /// Changes the Text of the existing title label, so the explicit change notifications for
        /// TitleLabelModel and WizardStatus are what make bound views reread the mutated objects.
        /// The wizard moves from step 2, set in SetupHeaderAndFooter, to step 3. The buttons are
        /// replaced by a single centered end button, and DetachEventHandlers is called only after
        /// the screen is updated.
        /// </summary>
        private void ChangeToDoneState()
        {
            TitleLabelModel.Text = Strings.GCConnectingHeaderThanks.ToUpper();
            WizardStatus.CurrentStep = 3;
            RaisePropertyChanged(() => this.TitleLabelModel);
            RaisePropertyChanged(() => this.WizardStatus);
            connectionViewModel.EnableCheckMark = true;
            connectionViewModel.Success = true;
            this.Buttons.Clear();
            this.Buttons.Add(this.CreateEndEntryFlowButton(Alignment.Center));
            DetachEventHandlers();
        }

        /// <summary>
        /// Chooses between a new discover attempt, a jump to pairing, a demo button or a retry
        /// button. FailedNoPairedHIs sends a Pair event and returns before ConfigureRetryButton.
        /// Every other listed case ends with ConfigureRetryButton(false). Only unlisted statuses,
        /// such as FailedIncompleteSystem or FailedHIsDisconnected, get ConfigureRetryButton(true).
        /// </summary>
        private void HandleRetryStrategyForErrorCodes(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            bool showRetryButton = false;
            if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff)//can't connect to aids
            {
                // No attempt is made unless the adapter reports PoweredOn at this moment; either
                // way the retry button is configured hidden below.
                if (BleManager.State == BLE.BLEState.PoweredOn)
                {
                    TriggerDiscoverAttempt(true);
                }
            }
            else if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedTrustedBondCreation ||
                discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedNoTrustedBondInformation ||
                discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment)
            {
                TriggerDiscoverAttempt(false);
            }
            else if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs)
            {
                StateMachine.OnEvent(EntryFlowEventEnum.Pair, this);
                return;
            }
            else if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs)
            {
                this.Buttons.Clear();
                this.Buttons.Add(this.CreateEnableDemoButton(Alignment.Center));
            }
            else
            {
                showRetryButton = true;
            }
            ConfigureRetryButton(showRetryButton);
        }

        /// <summary>
        /// Maps each failure status to a status text. The three trusted-bond failures share one
        /// message, and statuses not listed fall back to the general message.
        /// </summary>
        private void ShowMessageForErrorCodes(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            switch (discoverIdleStatus)
            {
                case ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff:
                    ShowBluetoothMessage();
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs:
                    UpdateStatusText(Strings.GCErrorMsgNoPairedHi);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedIncompleteSystem:
                    UpdateStatusText(Strings.GCErrorMsgPairingSearchNotFoundAnyHi);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondCreation:
                case ConnectionManagerDiscoverIdleStatus.FailedNoTrustedBondInformation:
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment:
                    UpdateStatusText(Strings.GCErrorMessageGeneralAuto);                 
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected:
                    UpdateStatusText(Strings.GCErrorMsgHIsDisconnected);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs:
                    // The "Not compatible" prefix is a literal joined to the localized text with a
                    // newline.
                    UpdateStatusText("Not compatible\n" + Strings.GCErrorMsgNotCompatible3);
                    break;
                default:
                    UpdateStatusText(Strings.GCErrorMessageGeneral);                    
                    break;
            }
        }


        private ConnectionState hearingAidSystemState;
        /// <summary>
        /// Setting the same value does nothing. A new value raises its own change notification and
        /// then replaces both the title and greeting labels with new ones built for that state.
        /// </summary>
        public ConnectionState HearingAidSystemState
        {
            get
            {
                return hearingAidSystemState;
            }
            set
            {
                if (value == hearingAidSystemState) { return; }
                hearingAidSystemState = value;
                this.RaisePropertyChanged(() => this.HearingAidSystemState);
                this.TitleLabelModel = TitleLabelModelFromState(HearingAidSystemState);
                this.GreetingLabelModel = GreetingLabelModelFromState(HearingAidSystemState);
            }
        }


        private ConnectionState leftHearingAidState;
        /// <summary>
        /// Each side setter recomputes the combined state from both sides, so a change on one side
        /// can change the title even when the other side is unchanged.
        /// </summary>
        public ConnectionState LeftHearingAidState
        {
            get
            {
                return leftHearingAidState;
            }
            set
            {
                if (value == leftHearingAidState) { return; }
                leftHearingAidState = value;
                this.RaisePropertyChanged(() => this.LeftHearingAidState);
                this.HearingAidSystemState = SystemStateFrom(LeftHearingAidState, RightHearingAidState);
            }
        }

        private ConnectionState rightHearingAidState;
        public ConnectionState RightHearingAidState
        {
            get
            {
                return rightHearingAidState;
            }
            set
            {
                if (value == rightHearingAidState) { return; }
                rightHearingAidState = value;
                this.RaisePropertyChanged(() => this.RightHearingAidState);
                this.HearingAidSystemState = SystemStateFrom(LeftHearingAidState, RightHearingAidState);
            }
        }

        private LabelViewModel greetingLabelModel;
        /// <summary>
        /// While nothing has been assigned, every read builds a fresh default wait greeting, so the
        /// getter never returns null. The setter compares against the stored field, so the first
        /// non-null assignment always notifies.
        /// </summary>
        public LabelViewModel GreetingLabelModel
        {
            get
            {
                return greetingLabelModel ?? new LabelViewModel() { Text = Strings.EntryflowWaitGreeting, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
            }
            set
            {
                if (value == greetingLabelModel) { return; }

                greetingLabelModel = value;
                this.RaisePropertyChanged(() => this.GreetingLabelModel);
            }
        }

        /// <summary>
        /// Marks this screen as wizard step 2; ChangeToDoneState moves it to 3.
        /// </summary>
        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Strings.GCTitle;
            this.WizardStatus.CurrentStep = 2;
        }

        /// <summary>
        /// Base hook for a side that is expected and not missing. Example: DiscoverInProgress true
        /// with progress 40 gives ConnectionProgress. Once discovery is no longer in progress, the
        /// side reports ConnectionSucceeded whatever the progress value.
        /// </summary>
        protected override ConnectionStatus ConnectionStatusForDiscovery()
        {
            ConnectionStatus status;
            if (this.HearingSystemDiscoverProgress.DiscoverInProgress && this.HearingSystemDiscoverProgress.DiscoverProgress <= 100)
            {
                status = ConnectionStatus.ConnectionProgress;
            }
            else
            {
                status = ConnectionStatus.ConnectionSucceeded;
            }                
            return status;
        }

        /// <summary>
        /// Connecting, Discovering and Succeeded share the wait title, and Failed gets the failure
        /// title. Undefined falls through to the base class's shared EmptyText label.
        /// </summary>
        private LabelViewModel TitleLabelModelFromState(ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Connecting:
                case ConnectionState.Discovering:
                case ConnectionState.Succeeded:
                    return new LabelViewModel() { Text = Strings.EntryflowWaitTitle.ToUpper(), FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
                case ConnectionState.Failed:
                    return new LabelViewModel() { Text = Strings.EntryflowWaitTitleConnectionFailed.ToUpper(), FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
            }

            return EmptyText;
        }

        /// <summary>
        /// Uses the same mapping as the title: the wait greeting for the in-progress and success
        /// states, the done greeting for Failed, and EmptyText for Undefined.
        /// </summary>
        private LabelViewModel GreetingLabelModelFromState(ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Connecting:
                case ConnectionState.Discovering:
                case ConnectionState.Succeeded:
                    return new LabelViewModel() { Text = Strings.EntryflowWaitGreeting, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
                case ConnectionState.Failed:
                    return new LabelViewModel() { Text = Strings.EntryflowDoneGreeting, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
            }

            return EmptyText;
        }

        /// <summary>
        /// Combines both sides by priority: Failed, then Connecting, then Discovering, else
        /// Succeeded. Example: left Succeeded and right Discovering gives Discovering, and left
        /// Connecting with right Failed gives Failed. A side still Undefined does not hold the
        /// result back.
        /// </summary>
        private ConnectionState SystemStateFrom(ConnectionState leftState, ConnectionState rightState)
        {
            if ((leftState == ConnectionState.Failed) || (rightState == ConnectionState.Failed))
            {
                return ConnectionState.Failed;
            }

            if ((leftState == ConnectionState.Connecting) || (rightState == ConnectionState.Connecting))
            {
                return ConnectionState.Connecting;
            }

            if ((leftState == ConnectionState.Discovering) || (rightState == ConnectionState.Discovering))
            {
                return ConnectionState.Discovering;
            }

            return ConnectionState.Succeeded;
        }
    }
}
