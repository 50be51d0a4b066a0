/*
 * Builds the final confirmation screen from the shared rating: a check mark and two labels whose
 * roles depend on the rating value. CurrentRating is read in the constructor, so it must still be
 * set when this page is created.
 */
using Common;
using Common.Tracking;
using Gandalf.ROS;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using ReSound.XPlatform.CloudCommonData;
using Resources;
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.FittingRating
{
    public class FittingRatingThankYouViewModel : MvxViewModel
    {
        private readonly IFittingRatingNavigationManager FittingRatingNavigationManager;

        public FittingRatingThankYouViewModel(IFittingRatingNavigationManager fittingRatingNavigationManager)
        {
            FittingRatingNavigationManager = fittingRatingNavigationManager;

            // Satisfied and Neutral ratings get a plain thank-you header and body; other ratings
            // merge header and body into one caption and put the question offering RSR in the
            // header slot, matching the no-thanks and start-RSR footer the parent adds for them.
            if(FittingRatingNavigationManager.CurrentRating.Value == RFTRatingsValue.Satisfied || FittingRatingNavigationManager.CurrentRating.Value == RFTRatingsValue.Neutral)
            {
                ThankYouLabel = RosStylingHelper.CreateCenterHeader(Strings.FPRSuccessfullySentHeader);
                RatingSentText = new LabelViewModel() { Text = Strings.FPRSuccessfullySentBody, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered };
            } 
            else
            {
                ThankYouLabel = new LabelViewModel() { Text = Strings.FPRSuccessfullySentHeader + "\n\n" + Strings.FPRSuccessfullySentBody, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered };
                RatingSentText = RosStylingHelper.CreateCenterHeader(Strings.FPROfferRSRQuestion);
            }

            CheckMarkIcon = new IconViewModel { IconName = "con_middle_check_l", NormalColor = SharedThemeManager.LightTheme.Success };

        }


        public LabelViewModel ThankYouLabel { get; set; }
        public IconViewModel CheckMarkIcon { get; set; }
        public LabelViewModel RatingSentText { get; set; }
    }
}
