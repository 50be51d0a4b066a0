/*
 * Wraps System.Threading.Timer as a restartable one-shot countdown that reports expiry through
 * timerExpired. Each start disposes the previous timer and bumps a generation number under a lock,
 * and a callback acts only if its generation is still current.
 */
using System;

namespace Common
{
    public interface ITimer
    {
        event EventHandler timerExpired;
        bool TimerRunning { get; }
        void SetTime(TimeSpan time);
        void StartTimer();
        void StopTimer();
        void Restart();
    }

    /// <summary>
    /// A one-shot timer: once started it raises timerExpired after its time, on a pool thread,
    /// unless it is stopped first. Restart arms it again.
    /// </summary>
    public class Timer : ITimer
    {
        private readonly object sync = new object();
        private System.Threading.Timer timer;
        private TimeSpan time;
        /// <summary>
        /// For example, start sets 1 and stop sets 2, so a late callback carrying 1 is ignored.
        /// </summary>
        private int generation;

        public Timer(TimeSpan time)
        {
            this.time = time;
        }

        public event EventHandler timerExpired;

        public bool TimerRunning { get; private set; }

        /// <summary>
        /// Takes effect at the next start; a running countdown keeps its old time.
        /// </summary>
        public void SetTime(TimeSpan time)
        {
            this.time = time;
        }

        public void StartTimer()
        {
            lock (sync)
            {
                timer?.Dispose();
                TimerRunning = true;
                int started = ++generation;
                // An infinite period makes the timer fire only once.
                timer = new System.Threading.Timer(_ => Expired(started), null, time, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        public void StopTimer()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
                generation++;
                TimerRunning = false;
            }
        }

        public void Restart()
        {
            StartTimer();
        }

        private void Expired(int started)
        {
            lock (sync)
            {
                if (started != generation)
                    return;
                TimerRunning = false;
            }
            // The event is raised outside the lock, so other threads can start or stop the timer
            // while handlers run.
            timerExpired?.Invoke(this, EventArgs.Empty);
        }
    }
}
