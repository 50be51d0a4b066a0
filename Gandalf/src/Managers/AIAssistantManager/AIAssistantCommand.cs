/*
 * Base for commands the assistant requests, which run once the hearing system is ready. Execute
 * schedules a retry through DelayedAction for when the timeout ends. It also runs the command at
 * once if CanExecuteCommand allows it and the command is not stale; the retry ignores staleness.
 * ExecuteCommand calls the subclass's DoExecuteCommand. A true result marks the command executed
 * and cancels the retry, while a false result leaves the retry pending. CanExecuteCommand may
 * lengthen the timeout while an instrument is still connecting.
 */
using System;
using System.Linq;

using Gandalf.Services;

using Model;

namespace Gandalf.Managers.AIAssistantManager
{
    public abstract class AIAssistantCommand : IAIAssistantCommand
    {
        #region Fields

        /// <summary>
        /// Creation time; staleness and the time left on an extended timeout are measured from
        /// here, not from the Execute call.
        /// </summary>
        private DateTime _timeStamp;
        /// <summary>
        /// Set to null after a successful run, which turns every later schedule or cancel call into
        /// a no-op.
        /// </summary>
        private DelayedAction _delayedAction;
        /// <summary>
        /// Re-entrancy guard set only while DoExecuteCommand runs, so a nested Execute or
        /// ExecuteCommand call returns at once.
        /// </summary>
        private bool _isExecuting;

        protected IHearingModel _hearingModel;

        #endregion Fields

        #region Properties

        internal TimeSpan _timeout { get; private set; }

        protected TimeSpan _elapsed => DateTime.Now - _timeStamp;

        #endregion Properties

        #region Construction

        protected AIAssistantCommand(
            IHearingModel hearingModel)
        {
            _timeout = TimeSpan.FromSeconds(5);
            _timeStamp = DateTime.Now;

            _delayedAction = new DelayedAction();

            _hearingModel = hearingModel ?? throw new ArgumentNullException(nameof(hearingModel));
        }

        #endregion Construction

        #region Command

        public bool IsStale => _elapsed > _timeout;

        public bool IsExecuted { get; private set; }

        public void Execute()
        {
            if (IsExecuted || _isExecuting)
            {
                return;
            }

            // The retry is scheduled before the direct attempt, so a command refused now is tried
            // again once the timeout passes.
            _delayedAction?.ExecuteDelayed(_timeout, () => ExecuteScheduledCommand());

            if (CanExecuteCommand())
            {
                // A stale command is not run on this direct call; the scheduled retry above still
                // runs it once the timeout passes, if CanExecuteCommand allows.
                if (IsStale)
                {
                    return;
                }

                ExecuteCommand();
            }
        }

        private void ExecuteScheduledCommand()
        {
            // The retry fires once the timeout has passed, so the command is stale by then by
            // design; only CanExecuteCommand gates it.
            if (CanExecuteCommand())
            {
                ExecuteCommand();
            }
        }

        protected void ExecuteCommand()
        {
            if (IsExecuted || _isExecuting)
            {
                return;
            }

            try
            {
                _isExecuting = true;

                // A false result keeps IsExecuted false and leaves the pending retry in place.
                if (DoExecuteCommand() == true)
                {
                    IsExecuted = true;

                    _delayedAction?.Cancel();
                    _delayedAction = null;
                }
            }
            finally
            {
                _isExecuting = false;
            }
        }

        protected abstract bool DoExecuteCommand();

        protected virtual bool CanExecuteCommand()
        {
            IHearingSystem hearingSystem = _hearingModel.CurrentHearingSystem;

            if (hearingSystem.IsHIsCharging())
            {
                // Never execute when charging HIs
                return false;
            }

            if (hearingSystem.HearingSystemFullyConnected())
            {
                // Always execute when both are connected
                return true;
            }

            // Side effect: while any instrument is connecting, the timeout becomes 10 seconds even
            // if the check below then returns true.
            if (hearingSystem.AnyConnectingHearingInstruments())
            {
                ExtendTimeout();
            }

            if (hearingSystem.AnyConnectedHearingInstruments() &&
                hearingSystem.AnyPairedHearingInstruments())
            {
                // If one is connected, and the other is at least paired, then execute
                return true;
            }

            return false;
        }

        protected virtual void ExtendTimeout()
        {
            _timeout = TimeSpan.FromSeconds(10);
            // Reschedules the retry for the time left to the new timeout; if called 3 s after
            // creation, that is 10 - 3 = 7 s from now.
            _delayedAction?.ExecuteDeferred(_timeout - _elapsed, () => ExecuteScheduledCommand());
        }

        /// <summary>
        /// These three checks look only at connected instruments and are true if any one matches;
        /// with none connected they return false.
        /// </summary>
        protected bool OngoingProgramChange()
        {
            var connectedHearingInstruments = _hearingModel.CurrentHearingSystem.GetConnectedHearingInstruments();

            return connectedHearingInstruments.Any(hi => hi.OngoingProgramChange);
        }

        protected bool IsInAutoProgram()
        {
            var connectedHearingInstruments = _hearingModel.CurrentHearingSystem.GetConnectedHearingInstruments();

            return connectedHearingInstruments.Any(hi => hi.GetSelectedProgram().IsAutoProgram);
        }

        protected bool IsStreamingAudio()
        {
            var connectedHearingInstruments = _hearingModel.CurrentHearingSystem.GetConnectedHearingInstruments();

            return connectedHearingInstruments.Any(hi => hi.IsStreamingAudio);
        }

        #endregion Command
    }
}
