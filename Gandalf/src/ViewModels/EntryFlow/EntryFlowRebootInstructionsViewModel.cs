/*
 * Drives the waiting screen while the connection manager discovers and trust-bonds the hearing
 * system, and turns its callbacks into state-machine events. OnInit starts a discovery attempt and
 * sets the spinner from the discover state. After that, the base class calls back on trusted-bond
 * phase changes and on entering the idle discover state. On idle, success advances the flow, an
 * abort fails it, and other failures show a message and then apply a retry strategy. That strategy
 * may retry automatically, show a retry button, or send the flow to pairing or failure.
 */
using System;
using Model;
using BLE;
using System.Threading.Tasks;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowRebootInstructionsViewModel : EntryFlowViewModel
    {
        #region Member variables

        /// <summary>
        /// Backing field for ShowSpinner. Write it through the property so the view is notified.
        /// </summary>
        private bool showSpinner;

        #endregion

        #region View bindable properties

        public IconViewModel IconViewModel
        {
            get
            {
                return new IconViewModel
                {
                    IconName = "prg_favorite_outlined_m",
                    NormalColor = SharedThemeManager.LightTheme.ElementDialog
                };
            }
        }

        public IconViewModel HiFoundImage
        {
            get
            {
                return new IconViewModel
                {
                    IconName = "pairing_found01",
                    NormalColor = PelnoDor.Empty
                };
            }
        }

        public LabelViewModel TitleLabelModel
        {
            get
            {
                return new LabelViewModel
                {
                    Text = Resources.Strings.GCConnecting2BHeader.ToUpper(),
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered
                };
            }
        }

        #endregion View bindable properties

        #region Override methods

        protected override void OnInit()
        {
            // The discovery attempt starts before the spinner is set, so ConfigureSpinner reads
            // the discover state after the attempt has been requested.
            TriggerDiscoverAttempt(false);
            ConfigureSpinner();
        }

        public virtual void Refresh()
        {
            // Re-reads the discover state after the base refresh, so the spinner matches the
            // current state.
            base.Refresh();
            ConfigureSpinner();
        }

        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Resources.Strings.GCTitle;
            WizardStatus.CurrentStep = 0;
        }

        /// <summary>
        /// Phases not listed in the switch are ignored.
        /// </summary>
        protected override void HandleTrustedBondPhaseChanged(ConnectionManagerTrustedBondPhase trustedbondphase)
        {
            switch (trustedbondphase)
            {
                case ConnectionManagerTrustedBondPhase.NotTrustedConnected:
                    // Not awaited. The outcome comes back later as another phase change or an idle
                    // discover status.
                    ConnectionManager.InitiateTrustedBondUsingBootAsync();
                    break;
                case ConnectionManagerTrustedBondPhase.WaitingForBoot:
                    break;
                // Both phases advance the flow with an Auto event and hide the spinner. A booting
                // but not trusted connection therefore moves on without waiting for trust.
                case ConnectionManagerTrustedBondPhase.TrustedConnected:
                case ConnectionManagerTrustedBondPhase.BootingNotTrustedConnected:
                    this.StateMachine.OnEvent(EntryFlowEventEnum.Auto, this);
                    this.ShowSpinner = false;
                    break;
            }
        }

        #endregion

        #region External methods

        /// <summary>
        /// Property that will signal if the spinned, circled._gndbtn_hearinginstruments_connecting view has to be shown or not
        /// Will be referenced by binding within the view
        /// </summary>
        public bool ShowSpinner
        {
            get
            {
                return this.showSpinner;
            }

            set
            {
                // Notifies on every assignment, even when the value is unchanged.
                this.showSpinner = value;
                RaisePropertyChanged<bool>(() => ShowSpinner);
            }
        }

        /// <summary>
        /// Will configure wether the spinner image has to be shown or not
        /// </summary>
        void ConfigureSpinner()
        {
            // The spinner is hidden only in the Idle discover state; every other state shows it.
            if (this.ConnectionManager.DiscoverState == ConnectionManagerDiscoverState.Idle)
            {
                this.ShowSpinner = false;
            }
            else
            {
                //Spinner is only shown in states that is actually doing 
                this.ShowSpinner = true;
            }
        }

        /// <summary>
        /// Handles the idle discover state.
        /// </summary>
        /// <param name="discoverIdleStatus">Discover idle status.</param>
        protected override async void HandleIdleDiscoverState(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            // Runs first, so the spinner reflects the idle state before any branch returns.
            ConfigureSpinner();

            //If HA is connected and discovery has finished, go to next screen, regardless of any other status
            if ((this.ConnectionManager.DiscoverIdleStatus == ConnectionManagerDiscoverIdleStatus.OkCompleteSystem) &&
                this.ConnectionManager.HearingSystemDescriptor.IsComplete)
            {
                // Checks the manager's current status and completeness, not the parameter. After a
                // 200 ms pause it sends Completed and skips all error handling.
                await Task.Delay(200);
                this.StateMachine.OnEvent(EntryFlowEventEnum.Completed, this);
                return;
            }

            //If connected but not complete yet, or no status, just wait for further spin-up
            if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.OkCompleteSystem ||
                discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.NotIdle)
                return;

            //If stopped, just evaluate the external flow
            if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedTrustedBondAborted)
            {
                // An aborted bond fails the flow here before any message is shown, so the matching
                // cases further down are not reached from this method.
                this.StateMachine.OnEvent(EntryFlowEventEnum.Fail, this);
                return;
            }

            // The message is set first. The retry strategy may then move the flow on or start a
            // new attempt.
            ShowMessageForErrorCodes(discoverIdleStatus);
            HandleRetryStrategyForErrorCodes(discoverIdleStatus);
        }

        /// <summary>
        /// Decides what happens after a failure: retry automatically, offer a retry button, or send
        /// a Pair or Fail event. Every path that breaks calls ConfigureRetryButton, including Fail
        /// from the default case, which passes false. The Pair and abort cases return without
        /// touching the button.
        /// </summary>
        void HandleRetryStrategyForErrorCodes(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            bool showRetryButton = false;

            switch (discoverIdleStatus)
            {
                case ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff:
                    // Retries at once only if Bluetooth already reports PoweredOn. Otherwise no
                    // retry button is shown.
                    if (this.BleManager.State == BLEState.PoweredOn)
                    {
                        TriggerDiscoverAttempt(true);
                    }
                    break;

                // All three trust-bond failures only offer a manual retry.
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondCreation:
                case ConnectionManagerDiscoverIdleStatus.FailedNoTrustedBondInformation:
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment:
                    showRetryButton = true;
                    break;

                case ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs:
                    this.StateMachine.OnEvent(EntryFlowEventEnum.Pair, this);
                    return;

                case ConnectionManagerDiscoverIdleStatus.FailedIncompleteSystem:
                    // The first incomplete-system failure retries automatically and clears the
                    // flag. Every later one shows the retry button, because nothing shown sets the
                    // flag back to true.
                    if(FailedInCompleteFirstTime == true)
                    {
                        TriggerDiscoverAttempt(true);
                        this.FailedInCompleteFirstTime = false;
                    }
                    else
                    {
                        showRetryButton = true;
                    }
                    break;

                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondAborted:
                    this.StateMachine.OnEvent(EntryFlowEventEnum.Fail, this);
                    return;

                default:
                    // An unsupported system, or one only supported by the other app, fails the
                    // flow. Other unlisted statuses, such as disconnected hearing instruments, get
                    // a retry button.
                    if (this.ConnectionManager.HearingSystemDescriptor.HearingSystemSupportedStatus == HearingSystemSupportedStatus.OnlySupportedByOtherApp ||
                        this.ConnectionManager.HearingSystemDescriptor.HearingSystemSupportedStatus == HearingSystemSupportedStatus.NotSupported)
                        this.StateMachine.OnEvent(EntryFlowEventEnum.Fail, this);
                    else
                        showRetryButton = true;
                    break;
            }
            ConfigureRetryButton(showRetryButton);
        }

        /// <summary>
        /// Maps each failure status to its status text. Unlisted statuses, including the three
        /// trust-bond failures, use the general error message.
        /// </summary>
        void ShowMessageForErrorCodes(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            switch (discoverIdleStatus)
            {
                // Bluetooth-off shows the dedicated Bluetooth message instead of status text.
                case ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff:                                                        
                    ShowBluetoothMessage();
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs:
                    UpdateStatusText(Resources.Strings.GCErrorMsgNoPairedHi);
                    break;

                case ConnectionManagerDiscoverIdleStatus.FailedIncompleteSystem:
                    UpdateStatusText(Resources.Strings.GCErrorMsgPairingSearchNotFoundAnyHi);
                    break;

                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondCreation:
                case ConnectionManagerDiscoverIdleStatus.FailedNoTrustedBondInformation:
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment:
                    UpdateStatusText(Resources.Strings.GCErrorMessageGeneral);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected:
                    UpdateStatusText(Resources.Strings.GCErrorMsgHIsDisconnected);
                    break;
                default:
                    UpdateStatusText(Resources.Strings.GCErrorMessageGeneral);
                    break;

            }
        }

        /// <summary>
        /// Starts true for each new instance of this view model. It limits automatic retries after
        /// an incomplete-system failure to one per instance.
        /// </summary>
        private bool FailedInCompleteFirstTime {
            get;
            set;
        } = true;

        #endregion
    }
}
