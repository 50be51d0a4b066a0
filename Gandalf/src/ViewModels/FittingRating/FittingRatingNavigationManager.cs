/*
 * Decides which rating page comes next from the shared CurrentRating and SubmitStateEnum, stores
 * it in CurrentPage and announces it through ChoiceSelected with a NavigationEventArgs. Page view
 * models write the rating and submit state, then call GoToNextState; ResetState clears everything
 * between sessions.
 */
using System;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.Common;
using Common;

namespace Gandalf.ViewModels.FittingRating
{
    public class NavigationEventArgs : EventArgs
    {
        public Type NextPage { get; set; }
    }

    public class FittingRatingNavigationManager : IFittingRatingNavigationManager
    {    
        public void GoToNextState()
        {
            CurrentPage = GetNextPage();
            ChoiceSelected?.Raise(this, new NavigationEventArgs()
            {
                NextPage = CurrentPage
            });
        }

        private Type GetNextPage()
        {
            // Branches are checked in order and the first match wins. Example: a non-neutral
            // rating that is not a first fit, not Satisfied, has no comparison and is not
            // submitted goes to the compare page; once a comparison is set it goes to uploading,
            // and after submission to the error or thank-you page.
            if ((CurrentRating == null || CurrentRating.Value == RFTRatingsValue.Neutral) && SubmitStateEnum == SubmitStateEnum.NotSubmitted)
            {
                return typeof(FittingRatingSatisfactionViewModel);
            }
            else if (DoShowComparePage(CurrentRating))
            {
                return typeof(FittingRatingCompareViewModel);
            }
            else if (CurrentRating != null && CurrentRating.Value != RFTRatingsValue.Neutral && SubmitStateEnum == SubmitStateEnum.NotSubmitted)
            {
                return typeof(FittingRatingUploadingViewModel);
            }
            else if (SubmitStateEnum == SubmitStateEnum.SubmitError)
            {
                return typeof(FittingRatingErrorUploadViewModel);
            }
            else
            {
                return typeof(FittingRatingThankYouViewModel);
            }
        }

        private bool DoShowComparePage(RemoteFineTuningRatingsModel rating)
        {
            if (rating == null) return false;
            // All four must hold; a first fit, a Satisfied rating, an existing comparison or any
            // submit state other than NotSubmitted skips the compare page.
            return !rating.IsFirstFit &&
                rating.Value != RFTRatingsValue.Satisfied &&
                rating.FittingComparison == FittingComparisonValue.NotSelected &&
                SubmitStateEnum == SubmitStateEnum.NotSubmitted;
        }

        public void ResetState()
        {
            CurrentRating = null;
            CurrentPage = null;
            SubmitStateEnum = SubmitStateEnum.NotSubmitted;
        }

        public Type CurrentPage { get; private set; }

        public RemoteFineTuningRatingsModel CurrentRating { get; set; }
        public SubmitStateEnum SubmitStateEnum { get; set; }

        public event EventHandler ChoiceSelected;
        public string Caller { get; set;}
    }
}
