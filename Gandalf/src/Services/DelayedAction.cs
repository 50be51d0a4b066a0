/*
 * Runs an action or task after a delay, with at most one pending run tracked by the _pending flag.
 * Each call starts a detached ExecuteDelayedAsync that first claims the pending slot in WaitAsync
 * under the async lock, then races Task.Delay against the cancel event. Cancel, CancelAsync and
 * the deferred overloads end a pending wait by signalling that event through CancelPending, so the
 * waiting run returns false and skips its action. A run that wins the race clears _pending before
 * invoking the action, so a new call can be queued while that action is still running.
 */
using Nito.AsyncEx;
using System;
using System.Threading.Tasks;

namespace Gandalf.Services
{
    /// <summary>
    /// Deferred calls replace any pending action; delayed calls are dropped while one is pending.
    /// </summary>
    public class DelayedAction
    {
        private readonly AsyncLock _asyncLock = new AsyncLock();
        private AsyncAutoResetEvent _asyncCancelEvent = new AsyncAutoResetEvent(false);
        private bool _pending;

        public void ExecuteDeferred(TimeSpan delay, Action action)
        {
            if (delay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(delay));
            }

            // Cancels outside the lock, unlike Cancel and CancelAsync.
            CancelPending();

            // The returned task is discarded, so the caller cannot await the action or see an
            // exception it throws.
            var task = ExecuteDelayedAsync(delay, false, action);
        }

        public void ExecuteDeferred(TimeSpan delay, Func<Task> task)
        {
            if (delay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(delay));
            }

            CancelPending();

            var _task = ExecuteDelayedAsync(delay, false, task);
        }

        public void ExecuteDelayed(TimeSpan delay, Action action)
        {
            if (delay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(delay));
            }

            // Passing true makes WaitAsync return false at once when a run is already pending, so
            // this call then does nothing.
            var task = ExecuteDelayedAsync(delay, true, action);
        }

        public void ExecuteDelayed(TimeSpan delay, Func<Task> task)
        {
            if (delay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(delay));
            }

            var _task = ExecuteDelayedAsync(delay, true, task);
        }

        public bool Cancel()
        {
            // Blocks the calling thread until the lock is free; CancelAsync waits for it without
            // blocking.
            using (_asyncLock.Lock())
            {
                return CancelPending();
            }
        }

        public async Task<bool> CancelAsync()
        {
            using (await _asyncLock.LockAsync())
            {
                return CancelPending();
            }
        }

        private async Task ExecuteDelayedAsync(TimeSpan delay, bool overwritePending, Action action)
        {
            if (!await WaitAsync(delay, overwritePending))
            {
                return;
            }

            using (await _asyncLock.LockAsync())
            {
                // Cleared before the action runs, so calls made from inside the action find
                // nothing pending and are not dropped.
                _pending = false;
            }
            action();
        }

        private async Task ExecuteDelayedAsync(TimeSpan delay, bool overwritePending, Func<Task> task)
        {
            if (!await WaitAsync(delay, overwritePending))
            {
                return;
            }

            using (await _asyncLock.LockAsync())
            {
                _pending = false;
            }
            await task();
        }

        private bool CancelPending()
        {
            if (!_pending)
            {
                return false;
            }

            // The auto-reset event wakes one waiter; a Set with no waiter stays set and ends the
            // next wait early.
            _pending = false;
            _asyncCancelEvent.Set();
            return true;
        }

        private async Task<bool> WaitAsync(TimeSpan delay, bool overwritePending)
        {
            using (await _asyncLock.LockAsync())
            {
                // For example, an ExecuteDelayed call during a pending 5 s run returns here and is
                // dropped, while ExecuteDeferred has already cancelled that run and so takes the
                // slot.
                if (_pending && overwritePending)
                {
                    return false;
                }
                _pending = true;
            }

            // A zero delay returns at once and cannot be cancelled.
            if (delay == TimeSpan.Zero)
            {
                return true;
            }

            var delayTask = Task.Delay(delay);
            var waitTask = _asyncCancelEvent.WaitAsync();

            var resultTask = await Task.WhenAny(waitTask, delayTask);
            // True only when the delay finished first; cancellation clears _pending.
            return (resultTask == delayTask);
        }
    }
}
