/*
 * Supplies the fixed content of the screen shown when submitting a rating fails: a centred apology
 * message, an animated alert and a header asking the user to try again later, all created once in
 * the constructor.
 */
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels.FittingRating
{
    public class FittingRatingErrorUploadViewModel : MvxViewModel
    {
        public FittingRatingErrorUploadViewModel()
        {
            SorryText = RosStylingHelper.CreateCenteredMessageLabel(Strings.FPRUnsuccessfulHeader);
            AnimatedAlertViewModel = new AnimatedAlertViewModel();
            TryAgainLaterText = RosStylingHelper.CreateCenterHeader(Strings.FPRUnsuccessfulBody);
        }

        public LabelViewModel SorryText { get; set; }
        public AnimatedAlertViewModel AnimatedAlertViewModel { get; set; }
        public LabelViewModel TryAgainLaterText { get; set; }
    }
}
