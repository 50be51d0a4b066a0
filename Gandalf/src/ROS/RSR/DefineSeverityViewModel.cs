/*
 * Builds the RSR page that asks how severe the problem is, which ear side it affects and, unless
 * the stored "when" answer is the phone-call or streaming-audio environment, which programs it
 * occurs in. CreateItemsAsync creates the three pickers and lays them out between caption headers
 * and dividers, and the constructor's composite strategy checks each picker that is shown for a
 * selected item. When navigation occurs, the picks are copied into StateData and two parallel
 * summaries are built and registered under this type: one from display texts and one from values
 * and IDs. The static AddQuestionsAndAnswers turns stored answers into questionnaire entries and
 * reads the already-added "when" question to decide whether a program question is included.
 */
namespace Gandalf.ROS.RSR
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Gandalf.ROS.Common;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Pages;

    using NavigationFlow;

    using ReSound.XPlatform.CloudCommonData;
    using ReSound.XPlatform.CloudCommonData.Models;

    /// <summary>
    /// A V2 RebuildHearing view model for <see cref="Gandalf.Wizards.RSRWizard.RSRSubmitInfoWizardView" />
    /// </summary>
    [NavigationFlow(true)]
    public class DefineSeverityViewModel : SelectionManagerViewModel
    {
        /// <summary>
        /// Footer buttons are added in order: cancel with confirmation, a left-aligned previous
        /// button, and continue to SummaryPageViewModel.
        /// </summary>
        public DefineSeverityViewModel()
        {
            this.Footer.AddButton(this.CreateRsrCancelButtonWithConfirmation());
            this.Footer.AddButton(this.CreateGoToPreviousButton(Alignment.Left));
            this.Footer.AddButton(this.CreateContinueButton<SummaryPageViewModel>());

            // The strategies read the pickers through lambdas, so they can be built here even
            // though the pickers are only assigned later in CreateItemsAsync.
            this.NavigationStrategy = new CompositeNavigationBlockedStrategy(this.GetNavigationStrategies());
        }

        /// <summary>
        /// The three pickers are null until CreateItemsAsync runs; NavigationWillOccur and the
        /// navigation strategies read them, so both rely on the items having been created first.
        /// </summary>
        private SeverityPickerViewModel SeverityPicker { get; set; }

        private EarSidePickerViewModel EarSidePicker { get; set; }

        private ProgramPickerViewModel ProgramPicker { get; set; }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // New pickers are made on each call so that the fields always refer to the instances
            // placed on the page.
            this.SeverityPicker = new SeverityPickerViewModel();
            this.EarSidePicker = new EarSidePickerViewModel();
            this.ProgramPicker = new ProgramPickerViewModel();

            // The same divider and separator instances are placed several times in the list below.
            var onePixelDivider = new DividerPageElementViewModel { Height = 8, BackgroundColor = SharedThemeManager.LightTheme.Background };
            var seperatorHeader = new DividerPageElementViewModel
                                  {
                                      Height = 11,
                                      BackgroundColor = RosStylingHelper.MessageTitleBackgroundColor,
                                      IndentationLevel = -1
                                  };

            // Each section follows the pattern separator, upper-cased caption, separator, picker,
            // divider; the severity section comes first, then the ear side section.
            List<PageElementViewModel> selectableOptions = new List<PageElementViewModel>
                                                            {
                                                                seperatorHeader,
                                                                MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.
                                                                                                                            ROSNewRSRDefineSeverityLabelHeaderMessage
                                                                                                                            .ToUpper()),
                                                                seperatorHeader,
                                                                this.SeverityPicker,
                                                                onePixelDivider,
                                                                seperatorHeader,
                                                                MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRSRDefineSideLabelHeaderMessage
                                                                                                                            .ToUpper()),
                                                                seperatorHeader,
                                                                this.EarSidePicker,
                                                                onePixelDivider
                                                            };
            // Only add program picker if WhenChooser != CertainEnvironmentInPhoneCall || CertainEnvironmentInStreamingAudio
            if (this.ShowProgramPicker())
            {
                // The optional program section repeats the pattern but ends with the picker and
                // has no trailing divider.
                selectableOptions.Add(seperatorHeader);
                selectableOptions.Add(MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.
                                                                                              ROSNewRSRDefineProgramLabelHeaderMessage
                                                                                              .ToUpper()));
                selectableOptions.Add(seperatorHeader);
                selectableOptions.Add(this.ProgramPicker);
            }

            // The list is built synchronously and returned as an already completed task.
            return Task.FromResult(selectableOptions.ToArray());
        }

        /// <summary>
        /// With no StateData, ContainsWhenDefinitionMixInAnswer returns false, so the program
        /// picker is shown by default.
        /// </summary>
        private bool ShowProgramPicker()
        {
            return !this.ContainsWhenDefinitionMixInAnswer();
        }

        private bool ContainsWhenDefinitionMixInAnswer()
        {
            if (this.StateData == null)
            {
                return false;
            }

            // Only the two MixIn environments hide the picker; every other WhenDefinition,
            // including Undefined, keeps it visible.
            return this.StateData.WhenDefinition == RsrWhenDefinition.EnvironmentPhoneCall
                    || this.StateData.WhenDefinition == RsrWhenDefinition.EnvironmentStreamingAudio;
        }

        protected override string LeaveView()
        {
            // Returns a fixed identifier for this page.
            return "HowSevereIsTheProblem";
        }

        protected override void NavigationWillOccur()
        {
            // The base step runs before the picks are written into StateData.
            base.NavigationWillOccur();

            this.StateData.Severity = this.SeverityPicker.SelectedChoice;
            this.StateData.EarSide = this.EarSidePicker.SelectedChoice;
            // SelectedValues of the program picker is stored as the program indices even when the
            // picker was not shown on the page.
            this.StateData.ProgramIndeces = this.ProgramPicker.SelectedValues;

            // First throws if no severity choice is selected; the strategies from
            // GetNavigationStrategies check for a selected item in each picker. The text line uses
            // the display text and the ID line uses SelectedValue.ToString().
            string summaryLine = this.StateData.CreateSummaryLine(this.SeverityPicker.ChoiceElements.First(x => x.IsSelected)
                                                                    .SelectedTextViewModel.Text);
            string summaryLineID = this.StateData.CreateSummaryLine(this.SeverityPicker.ChoiceElements.First(x => x.IsSelected)
                                                                        .SelectedValue.ToString());

            // The ear side text line is prefixed with the ear side summary label and a space, e.g.
            // "<label> <side text>", while the ID line holds only the side value.
            summaryLine += this.StateData.CreateSummaryLine(Resources.Strings.ROSNewRSRSummaryLabelEarSideSummary + " "
                                                            + this.EarSidePicker.ChoiceElements.First(x => x.IsSelected)
                                                                .SelectedTextViewModel.Text);
            summaryLineID += this.StateData.CreateSummaryLine(this.EarSidePicker.ChoiceElements.First(x => x.IsSelected)
                                                                .SelectedValue.ToString());
            // Each selected program adds its text to the display summary and its EnvironmentID to
            // the ID summary, in picker order.
            foreach (var index in this.ProgramPicker.ChoiceElements.Where(x => x.IsSelected))
            {
                summaryLine += this.StateData.CreateSummaryLine(index.TextViewModel.Text);
                summaryLineID += this.StateData.CreateSummaryLine(index.EnvironmentID.ToString());
            }

            // Both summaries are stored under this type as owner.
            this.StateData.SetSummaryForOwner(typeof(DefineSeverityViewModel), summaryLine, summaryLineID);
        }

        /// <summary>
        /// Questions are appended in the order severity, ear side, then optionally program. Each
        /// picker's static helper adds its question, and the returned question then gets this
        /// page's header as TitleId.
        /// </summary>
        internal static void AddQuestionsAndAnswers(ICollection<RSRQuestionnaireQuestionInfo> questions,
                                                    Severity severityAnswer,
                                                    RsrEarside earSideAnswer,
                                                    IEnumerable<int> programAnswer)
        {
            var question = SeverityPickerViewModel.AddQuestionsAndAnswers(questions, severityAnswer);
            question.TitleId = Resources.Strings.ROSNewRSRDefineSeverityLabelHeaderMessage;

            question = EarSidePickerViewModel.AddQuestionsAndAnswers(questions, earSideAnswer);
            question.TitleId = Resources.Strings.ROSNewRSRDefineSideLabelHeaderMessage;

            // This decision depends on the "when" question already being in the collection, so
            // DefineWhenViewModel.AddQuestionsAndAnswers has to be called before this method.
            if (ShowProgramPickerQuestions(questions))
            {
                question = ProgramPickerViewModel.AddQuestionsAndAnswers(questions, programAnswer);
                question.TitleId = Resources.Strings.ROSNewRSRDefineProgramLabelHeaderMessage;
            }
        }

        /// <summary>
        /// Runs as an iterator: the check on ShowProgramPicker runs only when the sequence is
        /// enumerated, and each lambda reads its picker only when evaluated.
        /// </summary>
        private IEnumerable<INavigationBlockedStrategy> GetNavigationStrategies()
        {
            yield return new AnySelectedItemStrategy(() => this.SeverityPicker.ChoiceElements);
            yield return new AnySelectedItemStrategy(() => this.EarSidePicker.ChoiceElements);

            if (this.ShowProgramPicker())
            {
                yield return new AnySelectedItemStrategy(() => this.ProgramPicker.ChoiceElements);
            }
        }

        /// <summary>
        /// Finds the "when" question by its TitleId. If it is absent, the program question is
        /// included.
        /// </summary>
        private static bool ShowProgramPickerQuestions(ICollection<RSRQuestionnaireQuestionInfo> questions)
        {
            var whenDefinitionQuestion = questions.FirstOrDefault(x => x.TitleId == Resources.Strings.ROSNewRSRDefineWhenLabelHeaderMessage);
            if (whenDefinitionQuestion == null)
            {
                return true;
            }

            // Example: a stored EnvironmentPhoneCall on a system with MixIn support gives a
            // selected answer with the phone-call ID, so this returns false and no program
            // question is added; without MixIn support those answers are never created, so the
            // program question is kept.
            return !whenDefinitionQuestion.Answers.Any(x => ContainsMixInAnswer(x));
        }

        /// <summary>
        /// Matches on the two literal IDs that DefineWhenViewModel.AddEnvironment writes for the
        /// MixIn options, and only when that answer is marked selected.
        /// </summary>
        private static bool ContainsMixInAnswer(RSRQuestionnaireQuestionAnswerInfo answerInfo)
        {
            return (answerInfo.TextualAnswerId
                    == "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsInPhoneCall"
                    || answerInfo.TextualAnswerId
                    == "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsStreamingAudio")
                   && answerInfo.IsSelectedAnswer;
        }
    }
}
