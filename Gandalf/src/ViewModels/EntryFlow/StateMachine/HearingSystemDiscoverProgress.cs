/*
 * Tracks discovery progress for binding. UpdateDiscoverProgress takes a fraction and stores it,
 * then raises change notices for the percentage and for the in-progress flag; the formatted string
 * is built from the percentage.
 */
using System;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Common;
using System.Linq.Expressions;


namespace Gandalf.ViewModels.EntryFlow.StateMachine
{
    public class HearingSystemDiscoverProgress : NotifyPropertyChangedBase
    {

        double discoverProgress;
        bool discoverInProgress;

        internal HearingSystemDiscoverProgress()
        {
        }

        public bool DiscoverInProgress
        {
            get
            {
                return discoverInProgress;
            }
            private set
            {
                discoverInProgress = value;
                RaisePropertyChanged(() => DiscoverInProgress);
            }
        }
        public double DiscoverProgress
        {
            get
            {
                // Reports whole percent rounded down: 0.456 becomes 45.6, which floors to 45 and
                // is shown by DiscoverProgressFormatted as "45 %".
                return Convert.ToInt32(Math.Floor(discoverProgress * 100));
            }
            private set
            {
                discoverProgress = value;
                RaisePropertyChanged(() => DiscoverProgress);
            }
        }

        public string DiscoverProgressFormatted
        {
            get
            {
                return string.Format("{0} %", DiscoverProgress);
            }
        }

        public void UpdateDiscoverProgress(double discoverProgress)
        {
            DiscoverProgress = discoverProgress;
            // Only values strictly between 0 and 1 count as running, so 0 and 1 both clear the
            // flag. The flag is reassigned and announced on every update.
            if (discoverProgress > 0 && discoverProgress < 1) DiscoverInProgress = true;
            else DiscoverInProgress = false;
        }

    }
}
