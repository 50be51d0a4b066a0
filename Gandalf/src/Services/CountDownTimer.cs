/*
 * Counts down a fixed duration in steps of interval and calls elapseAction after each step with
 * the elapsed time and whether the countdown has finished. Each Start resets the state and bumps a
 * generation counter, so a loop from an earlier Start exits after its pending delay instead of
 * ticking alongside the new one.
 */
using System;
using System.Threading.Tasks;

namespace Gandalf.Services
{
    public class CountDownTimer
    {
        private readonly TimeSpan duration;
        private readonly TimeSpan interval;
        private readonly Action<TimeSpan, bool> elapseAction;

        private TimeSpan elapseCount;
        private bool completed;
        private int generation;

        public CountDownTimer(TimeSpan duration, TimeSpan interval, Action<TimeSpan, bool> elapseAction)
        {
            this.duration = duration;
            this.elapseAction = elapseAction;
            this.interval = interval;
        }

        public void Start()
        {
            completed = false;
            elapseCount = duration;
            StartCounter();
        }

        public void Stop()
        {
            elapseCount = TimeSpan.MinValue;
            completed = true;
        }

        private async void StartCounter()
        {
            var run = ++generation;
            while (!completed && run == generation)
            {
                await Task.Delay(interval);
                if (run != generation)
                    return;
                OnTimerElapsed();
            }
        }

        private void OnTimerElapsed()
        {
            if (completed)
                return;

            elapseCount = (elapseCount - interval);

            // With duration 10 s and interval 3 s, the ticks report elapsed 3, 6, 9 and 12 s; at
            // the fourth elapseCount is -2 s, so completed is true.
            completed = elapseCount.TotalSeconds <= 0;

            var timeSpan = duration - elapseCount;

            elapseAction(timeSpan, completed);

            if (completed)
            {
                Stop();
            }
        }
    }
}
