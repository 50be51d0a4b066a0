/*
 * Runs a three-smiley satisfaction question for a fitting rating, sharing its state through the
 * navigation manager. Init loads a rating into CurrentRating unless one is already there. If none
 * can be loaded, it marks a submit error and moves on. Each smiley's click command maps its
 * category to a rating value, writes that value onto CurrentRating, removes all click commands and
 * advances the navigation. Taps count only after Init has set CurrentRating.
 */
using System;
using System.Threading.Tasks;
using Gandalf.ROS.Common;
using ReSound.XPlatform.CloudCommonData.Models;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using ReSound.XPlatform.CloudCommonData;

namespace Gandalf.ViewModels.FittingRating
{
    public class FittingRatingSatisfactionViewModel : MvxViewModel
    {
        /// <summary>
        /// Shared with the other fitting-rating steps. CurrentRating and SubmitStateEnum written
        /// here are what GoToNextState moves on with.
        /// </summary>
        private readonly IFittingRatingNavigationManager FittingRatingNavigationManager;
        private readonly IFittingRatingRepository FittingRatingRepository;

        private const string IconOutlineBase = "ros_fitting_outline_";
        private const string IconFilledBase = "ros_fitting_filled_";
        private const string IconDefaultSad = "ros_fitting_outline_sad";
        private const string IconDefaultNeutral = "ros_fitting_outline_mellow";
        private const string IconDefaultHappy = "ros_fitting_outline_smile";
        private const string IconSelectedSad = "ros_fitting_filled_sad";
        private const string IconSelectedNeutral = "ros_fitting_filled_mellow";
        private const string IconSelectedHappy = "ros_fitting_filled_smile";

        public PelnoDor TintColor { get; set; } = SharedThemeManager.LightTheme.Brand;

        private bool _isLoading;

        public FittingRatingSatisfactionViewModel(IFittingRatingNavigationManager fittingRatingNavigationManager, IFittingRatingRepository fittingRatingRepository)
        {
            FittingRatingNavigationManager = fittingRatingNavigationManager;
            FittingRatingRepository = fittingRatingRepository;

            // Each choice combines a caption, an outline icon, a filled icon, a selection color
            // and a category. For example, Sad uses the Alert color and maps to Bad in
            // MapFromSmileyViewModel.
            SadChoice = CreateChoiceViewModel(Resources.Strings.FPRSatisfactionAnswerBad, IconDefaultSad, IconSelectedSad, SharedThemeManager.LightTheme.Alert, FittingRatingSmileyEnums.Sad);
            NeutralChoice = CreateChoiceViewModel(Resources.Strings.FPRSatisfactionAnswerMedium, IconDefaultNeutral, IconSelectedNeutral, SharedThemeManager.LightTheme.Mellow, FittingRatingSmileyEnums.Neutral);
            HappyChoice = CreateChoiceViewModel(Resources.Strings.FPRSatisfactionAnswerGood, IconDefaultHappy, IconSelectedHappy, SharedThemeManager.LightTheme.Success, FittingRatingSmileyEnums.Happy);

            // The question header sits above the three choices, and SatisfiedText holds the small
            // disclaimer footer.
            RatingInfoText = RosStylingHelper.CreateCenterHeader(Resources.Strings.FPRSatisfactionQuestion);

            SatisfiedText = new LabelViewModel()
            {
                Text = Resources.Strings.FPRDisclaimerFooter,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.LegalDisclaimerSmallBody
            };
        }


        public LabelViewModel SatisfiedText { get; set; }
        public LabelViewModel RatingInfoText { get; set; }

        public ChoiceViewModel<FittingRatingSmileyEnums> SadChoice { get; set; }
        public ChoiceViewModel<FittingRatingSmileyEnums> NeutralChoice { get; set; }
        public ChoiceViewModel<FittingRatingSmileyEnums> HappyChoice { get; set; }

        public async Task Init()
        {
            // The rating is fetched only when the navigation manager has none yet; one that is
            // already set is reused as is.
            if (FittingRatingNavigationManager.CurrentRating == null)
            {
                // The flag is raised through the IsLoading property so bound views can show
                // progress while the repository call runs.
                IsLoading = true;
                var rating = await FittingRatingRepository.GetFittingRating();

                // A missing rating switches to the submit-error state and advances the navigation,
                // so the choices are never used with a null CurrentRating.
                if (rating == null)
                {
                    IsLoading = false;
                    SetErrorState();
                    return;
                }

                // The loaded rating is stored before IsLoading is cleared, so once loading shows
                // as finished, taps find a rating to write to.
                FittingRatingNavigationManager.CurrentRating = rating;
                IsLoading = false;
            }
        }

        private void OnChoiceClicked(ChoiceViewModel<FittingRatingSmileyEnums> choice)
        {
            // A tap while Init is still loading is ignored, since there is no rating to set yet.
            if (FittingRatingNavigationManager.CurrentRating == null)
                return;

            // The tapped choice is marked selected first, so it keeps its selected look after the
            // commands are gone.
            choice.IsSelected = true;

            // All three click commands are removed after the first tap, so a second tap cannot
            // submit again or select another choice.
            RemoveClickCommands();
            // CurrentRating is set at this point, since taps before loading completes are ignored.
            FittingRatingNavigationManager.CurrentRating.Value = MapFromSmileyViewModel(choice);
            // Navigation advances only after Value is written, so the next state sees the chosen
            // rating.
            SubmitChoice();
        }

        private RFTRatingsValue MapFromSmileyViewModel(ChoiceViewModel<FittingRatingSmileyEnums> choice)
        {
            // The mapping goes by the choice's category, not by which property holds it. Example:
            // NeutralChoice has category Neutral, which gives Medium.
            switch (choice.CategoryEnum)
            {
                case FittingRatingSmileyEnums.Sad:
                    return RFTRatingsValue.Bad;
                case FittingRatingSmileyEnums.Neutral:
                    return RFTRatingsValue.Medium;
                case FittingRatingSmileyEnums.Happy:
                    return RFTRatingsValue.Good;
                // Any category other than the three smileys is stored as Unknown.
                default:
                    return RFTRatingsValue.Unknown;
            }
        }

        private void SubmitChoice()
        {
            // Submitting from this view model only advances the navigation manager; no repository
            // call is made here.
            FittingRatingNavigationManager.GoToNextState();
        }

        private void RemoveClickCommands()
        {
            // Setting the commands to null leaves the choices nothing to run on a later tap,
            // whichever choice is tapped.
            SadChoice.ClickCommand = null;
            NeutralChoice.ClickCommand = null;
            HappyChoice.ClickCommand = null;
        }

        private void SetErrorState()
        {
            // The error state is set before GoToNextState, so the transition is made with
            // SubmitError already recorded.
            FittingRatingNavigationManager.SubmitStateEnum = SubmitStateEnum.SubmitError;
            FittingRatingNavigationManager.GoToNextState();
        }

        private ChoiceViewModel<FittingRatingSmileyEnums> CreateChoiceViewModel(string label, string defaultIcon, string selectedIcon, PelnoDor selectedColor, FittingRatingSmileyEnums fittingRatingSmileyEnum)
        {
            // The default icon goes both to the constructor and to Icon.IconName, so a choice
            // starts with its outline icon. The selected icon and color are given for when it is
            // selected.
            var choiceViewModel = new ChoiceViewModel<FittingRatingSmileyEnums>(defaultIcon: defaultIcon, selectedIcon: selectedIcon)
            {
                Label = new LabelViewModel()
                {
                    Text = label,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered,
                },
                Icon = new IconViewModel()
                {
                    IconName = defaultIcon,
                    SelectedColor = selectedColor,
                    NormalColor = SharedThemeManager.LightTheme.Element,
                },
                CategoryEnum = fittingRatingSmileyEnum
            };

            // The lambda captures the choice it creates, so each command reports its own choice to
            // OnChoiceClicked.
            choiceViewModel.ClickCommand = new MvxCommand(() => OnChoiceClicked(choiceViewModel));

            // The returned choice already holds its own click command.
            return choiceViewModel;
        }

        /// <summary>
        /// SetProperty raises a change notification only when the value actually changes, so
        /// setting false twice in a row notifies once.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }
    }
}
