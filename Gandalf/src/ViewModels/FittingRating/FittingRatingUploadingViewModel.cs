/*
 * Submits the shared rating when the page initialises and records the outcome in the manager's
 * SubmitStateEnum before advancing. Success logs tracking with the caller, comparison and value
 * and sets Submitted; a false result or any exception sets SubmitError.
 */
using System;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.FittingRating
{
    public class FittingRatingUploadingViewModel : MvxViewModel
    {
        private readonly IFittingRatingNavigationManager FittingRatingNavigationManager;
        private readonly IFittingRatingRepository FittingRatingRepository;

        public FittingRatingUploadingViewModel(IFittingRatingNavigationManager fittingRatingNavigationManager, IFittingRatingRepository fittingRatingRepository)
        {
            FittingRatingNavigationManager = fittingRatingNavigationManager;
            FittingRatingRepository = fittingRatingRepository;
        }

        public PelnoDor TintColor { get; set; } = SharedThemeManager.LightTheme.Brand;

        public async System.Threading.Tasks.Task Init()
        {
            try
            {
                var updateSuccesful = await FittingRatingRepository.SubmitFittingRating(FittingRatingNavigationManager.CurrentRating);
                if (updateSuccesful)
                {
                    global::Common.Tracking.FittingRating.FittingRatingSucceded(FittingRatingNavigationManager.Caller, FittingRatingNavigationManager.CurrentRating.FittingComparison.ToString(), FittingRatingNavigationManager.CurrentRating.Value.ToString());
                    FittingRatingNavigationManager.SubmitStateEnum = SubmitStateEnum.Submitted;
                }
                else
                {
                    FittingRatingNavigationManager.SubmitStateEnum = SubmitStateEnum.SubmitError;
                }
            }
            catch (Exception)
            {
                FittingRatingNavigationManager.SubmitStateEnum = SubmitStateEnum.SubmitError;
            }
            // Runs after the try/catch so navigation happens whatever the outcome; the state set
            // above sends GetNextPage to the thank-you or error page.
            FittingRatingNavigationManager.GoToNextState();
        }
    }
}
