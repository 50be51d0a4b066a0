/*
 * Watches a reconnection attempt with a restartable timeout and exposes progress models for the
 * left and right hearing instruments. The watchdog timer is built from ConnectionWatchDogTimeOut
 * in seconds. Stopping discards the timer and starting rebuilds it if absent, so a restart picks
 * up the latest timeout. When the timer expires, the handler re-raises WatchDogTimerTimedOut for
 * listeners. ShowLeft and ShowRight read the hearing model on every access.
 */
using Common;
using System;
using MvvmCross.Core.ViewModels;
using Model;
using System.Linq.Expressions;
using MvvmCross.Platform;

namespace Gandalf.ViewModels.Common.Reconnect
{
    public class PopUpViewModel : MvvmCross.Core.ViewModels.MvxViewModel
    {
        public PopUpViewModel() { }
    }

    public class ConnectionStatusViewModel : PopUpViewModel
    {
        public bool ShowLeft => hearingModel.CurrentHearingSystem.HILeft.IsInUse;
        public bool ShowRight => hearingModel.CurrentHearingSystem.HIRight.IsInUse;

        /// <summary>
        /// Timeout in seconds, converted to milliseconds when the timer is built; 30 gives 30000
        /// ms.
        /// </summary>
        public const float WatchDogTimeOutDefault = 30.0f;
        public const float ConnectionStatusInitValue = 0.01f;
        public const float DismissDelayIntervalDefaultValue = 1.2f;

        private Timer _WatchDogTimer;
        private float _ConnectionWatchDogTimeOut;
        private IHearingModel hearingModel;

        public float ConnectionWatchDogTimeOut
        {
            get { return _ConnectionWatchDogTimeOut; }
            // The constructor's first assignment happens before the timer exists, so no restart
            // occurs then.
            set
            {
                _ConnectionWatchDogTimeOut = value;
                // Restart Watchdog Timer if timer is running when changing the connectingTimeOut
                if (_WatchDogTimer != null && _WatchDogTimer.TimerRunning)
                {
                    ConnectionWatchDogReset();
                }
            }
        }

        public event EventHandler WatchDogTimerTimedOut;

        ProgressViewModel _LeftModel;
        /// <summary>
        /// Raises a change only when a different instance is assigned.
        /// </summary>
        public ProgressViewModel LeftModel
        {
            get { return _LeftModel; }
            private set
            {
                if (value != _LeftModel)
                {
                    _LeftModel = value;
                    RaisePropertyChanged(() => LeftModel);
                }
            }
        }

        ProgressViewModel _RightModel;
        public ProgressViewModel RightModel
        {
            get { return _RightModel; }
            private set
            {
                if (value != _RightModel)
                {
                    _RightModel = value;
                    RaisePropertyChanged(() => RightModel);
                }
            }
        }

        /// <summary>
        /// Order matters: the timeout must be set before the timer is built from it. Both progress
        /// models receive this view model and a fixed side.
        /// </summary>
        public ConnectionStatusViewModel(IHearingModel hearingModel)
        {
            this.hearingModel = hearingModel;
            ConnectionWatchDogTimeOut = WatchDogTimeOutDefault;
            _WatchDogTimer = new Timer(TimeSpan.FromMilliseconds((double)_ConnectionWatchDogTimeOut * 1000.0f));
            _WatchDogTimer.timerExpired += ConnectionStatusTimedOut;
            try
            {
                LeftModel = new ProgressViewModel(this) { ProgressSide = HearingInstrumentSide.Left };
                RightModel = new ProgressViewModel(this) { ProgressSide = HearingInstrumentSide.Right };
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds and resubscribes the timer after a stop has discarded it, then starts it.
        /// </summary>
        public void ConnectionWatchDogStart()
        {
            if (_WatchDogTimer == null)
            {
                _WatchDogTimer = new Timer(TimeSpan.FromMilliseconds((double)_ConnectionWatchDogTimeOut * 1000.0f));
                _WatchDogTimer.timerExpired += ConnectionStatusTimedOut;
            }
            _WatchDogTimer.StartTimer();
        }

        /// <summary>
        /// Stopping nulls the timer, so the following start builds a fresh one with the current
        /// timeout.
        /// </summary>
        public void ConnectionWatchDogReset()
        {
            ConnectionWatchDogStop();
            ConnectionWatchDogStart();
        }

        public void ConnectionWatchDogStop()
        {
            if (_WatchDogTimer != null)
            {
                _WatchDogTimer.StopTimer();
                _WatchDogTimer = null;
            }
        }

        /// <summary>
        /// Forwards the timer's expiry to WatchDogTimerTimedOut with this view model as sender.
        /// </summary>
        public void ConnectionStatusTimedOut(object sender, EventArgs e)
        {
            WatchDogTimerTimedOut.Raise(this, EventArgs.Empty);
        }
    }
}
