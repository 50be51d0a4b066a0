/*
 * Asks the user whether the fitting is worse, the same or better, using three ChoiceViewModel
 * answers built in the constructor. Each answer's click command calls OnChoiceClicked, which marks
 * that answer selected, clears all three commands, writes the mapped comparison onto the shared
 * navigation manager's CurrentRating and then asks the manager for the next state. CurrentRating
 * must be non-null when a choice is clicked.
 */
using Common;
using Gandalf.ROS;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using ReSound.XPlatform.CloudCommonData;
using Resources;
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.FittingRating
{
    public class FittingRatingCompareViewModel : MvxViewModel
    {
        private readonly IFittingRatingNavigationManager FittingRatingNavigationManager;

        /// <summary>
        /// Icon names append minus, equal or plus to an outline prefix for the unselected look and
        /// a filled prefix for the selected look, e.g. the selected better icon is
        /// ros_fitting_filled_plus.
        /// </summary>
        const string IconOutlineBase = "ros_fitting_outline_";
        const string IconFilledBase = "ros_fitting_filled_";

        const string IconDefaultWorse = IconOutlineBase + "minus";
        const string IconDefaultSame = IconOutlineBase + "equal";
        const string IconDefaultBetter = IconOutlineBase + "plus";

        const string IconSelectedWorse = IconFilledBase + "minus";
        const string IconSelectedSame = IconFilledBase + "equal";
        const string IconSelectedBetter = IconFilledBase + "plus";

        public FittingRatingCompareViewModel(IFittingRatingNavigationManager fittingRatingNavigationManager)
        {
            FittingRatingNavigationManager = fittingRatingNavigationManager;

            WorseChoice = CreateChoiceViewModel(Strings.FPRCompareAnswerBad, IconDefaultWorse, IconSelectedWorse, SharedThemeManager.LightTheme.Alert, FittingRatingCompareEnums.Worse);
            SameChoice = CreateChoiceViewModel(Strings.FPRCompareAnswerMedium, IconDefaultSame, IconSelectedSame, SharedThemeManager.LightTheme.Element, FittingRatingCompareEnums.Same);
            BetterChoice = CreateChoiceViewModel(Strings.FPRCompareAnswerGood, IconDefaultBetter, IconSelectedBetter, SharedThemeManager.LightTheme.Success, FittingRatingCompareEnums.Better);

            QuestionText = RosStylingHelper.CreateCenterHeader(Strings.FPRCompareQuestion);
        }
        void OnChoiceClicked(ChoiceViewModel<FittingRatingCompareEnums> choice)
        {
            choice.IsSelected = true;
            // Clearing the three commands removes the tap handlers, so a later tap cannot change
            // the stored comparison or advance navigation a second time.
            RemoveClickCommands();

            // Once FittingComparison is no longer NotSelected, the manager's compare-page check
            // fails and GetNextPage moves past this page.
            FittingRatingNavigationManager.CurrentRating.FittingComparison = MapFromComparisonViewModel(choice);
          
            SubmitChoice();
        }

        /// <summary>
        /// Any value outside the three handled cases maps to NotSelected, which would leave the
        /// compare page eligible to be chosen again.
        /// </summary>
        FittingComparisonValue MapFromComparisonViewModel(ChoiceViewModel<FittingRatingCompareEnums> choice)
        {
            switch (choice.CategoryEnum)
            {
                case FittingRatingCompareEnums.Same:
                    return FittingComparisonValue.Same;

                case FittingRatingCompareEnums.Worse:
                    return FittingComparisonValue.Worse;

                case FittingRatingCompareEnums.Better:
                    return FittingComparisonValue.Better;

                default:
                    return FittingComparisonValue.NotSelected;
            }
        }
        void SubmitChoice()
        {
            FittingRatingNavigationManager.GoToNextState();
        }
        void RemoveClickCommands()
        {

            SameChoice.ClickCommand = null;
            WorseChoice.ClickCommand = null;
            BetterChoice.ClickCommand = null;
        }

        private ChoiceViewModel<FittingRatingCompareEnums> CreateChoiceViewModel(string label, string defaultIcon, string selectedIcon,
            PelnoDor defaultColor, FittingRatingCompareEnums fittingRatingCompareEnum)
        {
            var choiceViewModel = new ChoiceViewModel<FittingRatingCompareEnums>(defaultIcon, selectedIcon)
            {
                Label = new LabelViewModel() { Text = label, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered },
                Icon = new IconViewModel() { IconName = defaultIcon, NormalColor = defaultColor, SelectedColor = SharedThemeManager.LightTheme.Element },
                CategoryEnum = fittingRatingCompareEnum
            };
            // The command is attached after construction so the lambda captures the finished
            // instance and the handler knows which answer was tapped.
            choiceViewModel.ClickCommand = new MvxCommand(() => OnChoiceClicked(choiceViewModel));

            return choiceViewModel;
        }

        public LabelViewModel QuestionText { get; set; }
        public ChoiceViewModel<FittingRatingCompareEnums> SameChoice { get; set; }
        public ChoiceViewModel<FittingRatingCompareEnums> WorseChoice { get; set; }
        public ChoiceViewModel<FittingRatingCompareEnums> BetterChoice { get; set; }
    }
}
