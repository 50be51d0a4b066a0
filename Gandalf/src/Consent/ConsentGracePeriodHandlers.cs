/*
 * Two grace-period policies share one interface: the count-based one tallies calls made at
 * strictly later times until it reaches a limit, and the interval-based one compares a given time
 * with a start time plus a span.
 */
using System;

namespace Gandalf.Consent
{
    public class CountBasedConsentGracePeriodHandler : IConsentGracePeriodHandler
    {
        public ConsentPresentationType PresentationType { get; } = ConsentPresentationType.Dialog;

        public int NumberOfChecks { get; set; } = 2;
        DateTime LastCheckUtcDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// A call counts only when its time is later than the last counted one, so with
        /// NumberOfChecks 2, two calls at rising times return false and then true.
        /// </summary>
        public bool HasExpired(DateTime currentTime)
        {
            if (currentTime > LastCheckUtcDate)
            {
                LastCheckUtcDate = currentTime;
                CurrentCount++;
            }
            return CurrentCount >= NumberOfChecks;
        }

        private int CurrentCount { get; set; }
    }


    public class IntervalBasedConsentGracePeriodHandler : IConsentGracePeriodHandler
    {
        public ConsentPresentationType PresentationType { get; } = ConsentPresentationType.ViewModel;

        public TimeSpan Interval { get; set; } = TimeSpan.FromDays(14);
        public DateTime

            UtcStartTime { get; set; } = DateTime.UtcNow;

        public bool HasExpired(DateTime currentUtcTime)
        {
            return UtcStartTime + Interval > currentUtcTime;
        }
    }

}
