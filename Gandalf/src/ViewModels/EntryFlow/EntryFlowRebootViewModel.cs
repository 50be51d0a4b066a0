/*
 * Follows the hearing instruments through a reboot into a trusted bond. Trusted-bond phase changes
 * are mapped onto RebootState, and the State setter drives the title, the animation and a
 * count-down timer. When the bond reaches TrustedConnected, the model raises the Auto event to the
 * state machine. When discovery goes idle with an error, it shows a message for that error and
 * then either raises a Retry, Pair or Fail event or configures the retry button.
 */
using System;
using Gandalf.Services;
using Gandalf.ViewModels.Common;
using Model;
using Resources;

namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowRebootViewModel : EntryFlowViewModel
    {
        /// <summary>
        /// Both intervals are 20 seconds and are passed to the CountDownTimer together with
        /// OnTimerElapsed as its callback.
        /// </summary>
        private static readonly TimeSpan DefaultMonitoringInterval = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan DefaultCountDownTime = TimeSpan.FromSeconds(20);
        private readonly CountDownTimer _countDownTimer;
        /// <summary>
        /// Starting at Idle guarantees that the first assignment in OnInit passes the equality
        /// check in the State setter.
        /// </summary>
        private RebootState _state = RebootState.Idle;
        private AnimationState _activeAnimation = AnimationState.None;

        public EntryFlowRebootViewModel() : base()
        {
            _countDownTimer = new CountDownTimer(DefaultCountDownTime, DefaultMonitoringInterval, OnTimerElapsed);
            TitleLabelModel = new LabelViewModel
            {
                Text = Resources.Strings.EntryflowRebootTitle.ToUpper(),
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyCentered
            };
        }

        /// <summary>
        /// The reboot video name is chosen by whether the system supports rechargeable instruments.
        /// </summary>
        public string RebootVideo => ConnectionManager.HearingSystemDescriptor.IsRechargeableSupported ? "rhi_reboot_trusted" : "hi_reboot_trusted";

        protected override void OnInit()
        {
            // Entering Rebooting shows the reboot animation and title and stops the timer.
            State = RebootState.Rebooting;
        }

        protected override void HandleTrustedBondPhaseChanged(ConnectionManagerTrustedBondPhase trustedbondphase)
        {
            // NotTrustedConnected moves back to Rebooting and starts a boot-based trusted bond
            // without awaiting it. TrustedConnected sets Succeeded, which stops the timer, before
            // raising Auto. Phases not listed leave the state unchanged.
            switch (trustedbondphase)
            {
                case ConnectionManagerTrustedBondPhase.BootingDisconnected:
                    State = RebootState.Disconnected;
                    break;
                case ConnectionManagerTrustedBondPhase.NotTrustedConnected:
                    State = RebootState.Rebooting;
                    ConnectionManager.InitiateTrustedBondUsingBootAsync();
                    break;
                case ConnectionManagerTrustedBondPhase.TrustedConnected:
                    State = RebootState.Succeeded;
                    StateMachine.OnEvent(EntryFlowEventEnum.Auto, this);
                    break;
                case ConnectionManagerTrustedBondPhase.None:
                    State = RebootState.Disconnected;
                    break;
            }
        }

        protected override void HandleIdleDiscoverState(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            // Non-failure statuses are ignored. For failures, the message is shown first and the
            // retry strategy runs afterwards.
            if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.NotIdle || discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.OkCompleteSystem)
                return;

            ShowMessageForErrorCodes(discoverIdleStatus);
            HandleRetryStrategyForErrorCodes(discoverIdleStatus);
        }

        private void HandleRetryStrategyForErrorCodes(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            // Bluetooth-off, no-paired and bond-aborted failures leave the retry button visible;
            // every other status hides it.
            var hideRetryButton = false;

            switch (discoverIdleStatus)
            {
                case ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff:
                    if (BleManager.State == BLE.BLEState.PoweredOn)
                    {
                        //Try rediscover if bluetooth is back on
                        StateMachine.OnEvent(EntryFlowEventEnum.Retry, this);
                    }
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs:
                    // Both this case and the Fail case hand control to the state machine, and
                    // ConfigureRetryButton still runs afterwards.
                    StateMachine.OnEvent(EntryFlowEventEnum.Pair, this);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondAborted:
                    StateMachine.OnEvent(EntryFlowEventEnum.Fail, this);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected:
                case ConnectionManagerDiscoverIdleStatus.FailedIncompleteSystem:
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondCreation:
                case ConnectionManagerDiscoverIdleStatus.FailedNoTrustedBondInformation:
                case ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment:
                    hideRetryButton = true;
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedTimeout:
                    hideRetryButton = true;
                    break;
                default:
                    hideRetryButton = true;
                    break;
            }

            ConfigureRetryButton(hideRetryButton);
        }

        /// <summary>
        /// The flag is ignored; every discover attempt from this screen becomes a Retry event on
        /// the state machine.
        /// </summary>
        protected override void TriggerDiscoverAttempt(bool retryDiscoverAttempt = false)
        {
            StateMachine.OnEvent(EntryFlowEventEnum.Retry, this);
        }

        private void ShowMessageForErrorCodes(ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            // The three trusted-bond failures share one message. FailedTrustedBondAborted and any
            // unlisted status fall to the general message.
            switch (discoverIdleStatus)
            {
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
                    UpdateStatusText(Resources.Strings.GCErrorMessageGeneralAuto);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected:
                    UpdateStatusText(Resources.Strings.GCErrorMsgHIsDisconnected);
                    break;
                case ConnectionManagerDiscoverIdleStatus.FailedTimeout:
                    UpdateStatusText(Resources.Strings.GCErrorMsgFailedTimeout);
                    break;
                default:
                    UpdateStatusText(Resources.Strings.GCErrorMessageGeneral);
                    break;
            }
        }

        /// <summary>
        /// When the timer reports completion it is stopped here. In every case the reboot animation
        /// replaces the spinner, and non-rechargeable systems also get fresh-battery instructions,
        /// worded for binaural or single-sided setups.
        /// </summary>
        private void OnTimerElapsed(TimeSpan timeSpend, bool completed)
        {
            if (completed)
            {
                _countDownTimer.Stop();
            }

            ActiveAnimation = AnimationState.Reboot;

            if (!ConnectionManager.HearingSystemDescriptor.IsRechargeableSupported)
            {
                var statusTextKey = ConnectionManager.HearingSystemDescriptor.HearingSystemConfiguration == HearingSystemConfiguration.Binaural
                    ? Resources.Strings.ROSInstallNewFittingPlaceFreshBatteries
                    : Resources.Strings.ROSInstallNewFittingPlaceFreshBatteriesSingle;

                UpdateStatusText(statusTextKey);
            }
        }

        public RebootState State
        {
            get => _state;
            set
            {
                // Assigning the current value does nothing, so timer start and stop run only on
                // real transitions.
                if (value == _state)
                    return;
                _state = value;
                switch (_state)
                {
                    case RebootState.Rebooting:
                        ActiveAnimation = AnimationState.Reboot;
                        TitleLabelModel.Text = Resources.Strings.EntryflowRebootTitle.ToUpper();
                        RaisePropertyChanged(() => TitleLabelModel);
                        _countDownTimer.Stop();
                        break;
                    case RebootState.Disconnected:
                        ActiveAnimation = AnimationState.Spinner;
                        TitleLabelModel.Text = Resources.Strings.GCConnecting3BHeader.ToUpper();
                        RaisePropertyChanged(() => TitleLabelModel);
                        // Only Disconnected starts the count-down; every other state stops it.
                        _countDownTimer.Start();
                        break;
                    // Idle, Failed and Succeeded clear the animation without changing the title.
                    default:
                        ActiveAnimation = AnimationState.None;
                        _countDownTimer.Stop();
                        break;
                }
                // State is raised after the animation, title and timer have been updated.
                RaisePropertyChanged(() => State);
            }
        }

        public AnimationState ActiveAnimation
        {
            get => _activeAnimation;
            // The change notification is raised only when the animation actually changes.
            private set
            {
                if (_activeAnimation == value)
                    return;
                _activeAnimation = value;
                RaisePropertyChanged(() => ActiveAnimation);
            }
        }

        protected override void SetupHeaderAndFooter()
        {
            HeaderTitle = Resources.Strings.GCTitle;
            // Step 1 follows the prepare screen's step 0.
            WizardStatus.CurrentStep = 1;
        }

        public enum RebootState
        {
            Idle,
            Rebooting,
            Disconnected,
            Failed,
            Succeeded
        }

        public enum AnimationState
        {
            None,
            Reboot,
            Spinner
        }
    }
}
