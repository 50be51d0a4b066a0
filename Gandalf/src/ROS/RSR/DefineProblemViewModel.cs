/*
 * Drives the "define problem" page of the RSR flow: it shows a fixed list of problem choices, each
 * tied to an `RsrProblemDefinition` flag, and lets the user select several. When navigation is
 * about to happen, the selected flags are ORed into `StateData.ProblemDefinition`, the first
 * selected label becomes the title, and text and enum-name summaries are stored for this page.
 * `Init` is only acted on when the page is started from FPR, in which case it reinitialises the
 * flow and rebuilds the footer. The static `AddQuestionsAndAnswers` goes the other way: it turns a
 * stored flag value back into one questionnaire question whose answers mirror the page's choices.
 */
namespace Gandalf.ROS.RSR
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using MvvmCross.Platform;
    using ReSound.XPlatform.CloudCommonData.Models;
    using Gandalf.NavigationFlow;
    using ReSound.XPlatform.CloudCommonData;
    using Gandalf.ROS.Common;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Pages;

    /// <summary>
    /// Define problem view model.
    /// </summary>
    [NavigationFlow(isEntryPoint: true)]
    public class DefineProblemViewModel : RsrPageViewModel
    {
        /// <summary>
        /// Arguments a caller supplies when opening the page; only the FPR start path reads them.
        /// </summary>
        public class DefineProblemViewModelInitArguments
        {
            public bool StartedFromFPR { get; set; }
            public FittingComparisonValue ComparisonValue { get; set; }
        }

        /// <summary>
        /// When `StartedFromFPR` is false nothing happens here, so the footer built by the
        /// constructor is kept.
        /// </summary>
        public void Init(DefineProblemViewModelInitArguments args)
        {
            if (args.StartedFromFPR)
            {
                this.DefaultInitRSRFlow(3, 0);
                this.StateData.StartedFromFPR = args.StartedFromFPR;
                this.StateData.ComparisonValue = args.ComparisonValue;
                // Clearing first replaces the constructor's three buttons with two, so this path
                // has no go-back button and its continue button is centred, with false where the
                // constructor passes true.
                this.Footer.ButtonList.Clear();
                this.Footer.AddButton(this.CreateRsrCancelButtonWithConfirmation(null));
                this.Footer.AddButton(this.CreateContinueButton<DefineWhenViewModel>(Alignment.Center, false, null));
            }
        }

        /// <summary>
        /// The DefineProblemViewModel 
        /// </summary>
        public DefineProblemViewModel()
        {
            // Default footer for a normal start: cancel with confirmation, go back, and continue
            // to `DefineWhenViewModel`.
            this.Footer.AddButton(this.CreateRsrCancelButtonWithConfirmation(null));
            this.Footer.AddButton(this.CreateGoToPreviousButton(Alignment.Left));
            this.Footer.AddButton(this.CreateContinueButton<DefineWhenViewModel>(Alignment.Right, true, null));
            // The lambda defers reading `PageElements` until the strategy calls it, so it sees the
            // elements created later rather than whatever exists during construction.
            this.NavigationStrategy = new AnySelectedItemStrategy(() => this.PageElements);
        }

        /// <summary>
        /// Returns a constant identifier for this view to the base class.
        /// </summary>
        protected override string LeaveView()
        {
            return "DefineProblem";
        }

        protected override void OnItemsCreated()
        {
            base.OnInitComplete();
            // Defaults to true when there is no state; with state it follows `StartedFromFPR`, so
            // an ordinary start with state passes false.
            bool flow = true;
            if (this.StateData != null)
            {
                flow = this.StateData.StartedFromFPR;
            }

            this.DefaultOnItemsCreatedFlow(this.AddDemoModeElements, flow);
        }

        private void AddDemoModeElements()
        {
        }

        /// <summary>
        /// Element order is two caption headers, one header message, then seven choices, each
        /// pairing a localised label with a flag. The choices appear in the same order as the
        /// answers in `AddQuestionsAndAnswers`.
        /// </summary>
        protected async override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            this.CheckForCreateItemsAsyc();

            var result = new PageElementViewModel[]
            {
                MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRSRDefineProblemStepOneTitle),
                MessagePageElementViewModel.CreateHeaderMessageWithText(Resources.Strings.ROSNewRSRDefineProblemStepOneLabel),
                new ChoicePageElementViewModel<RsrProblemDefinition>(Resources.Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooLoud, RsrProblemDefinition.TooLoud),
                new ChoicePageElementViewModel<RsrProblemDefinition>(Resources.Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooSoft, RsrProblemDefinition.TooSoft),
                new ChoicePageElementViewModel<RsrProblemDefinition>(Resources.Strings.ROSNewRSRDefineProblemStepOneChoiceLabelMuffled, RsrProblemDefinition.Muffled),
                new ChoicePageElementViewModel<RsrProblemDefinition>(Resources.Strings.ROSNewRSRDefineProblemStepOneChoiceLabelStatic, RsrProblemDefinition.Static),
                new ChoicePageElementViewModel<RsrProblemDefinition>(Resources.Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooSharp, RsrProblemDefinition.TooSharp),
                new ChoicePageElementViewModel<RsrProblemDefinition>(Resources.Strings.ROSNewRSRDefineProblemStepOneChoiceLabelFluctuation, RsrProblemDefinition.Fluctuation),
                new ChoicePageElementViewModel<RsrProblemDefinition>(Resources.Strings.ROSNewRSRDefineProblemChoiceLabelOther, RsrProblemDefinition.Other)
            };

            // No real asynchronous work is done; the awaited task is already complete.
            return await Task.FromResult(result);
        }

        /// <summary>
        /// Resetting to `None` before ORing keeps selections from an earlier visit from lingering.
        /// Example: with "too loud" and "muffled" selected, `ProblemDefinition` becomes `TooLoud |
        /// Muffled` and the title becomes the "too loud" label text.
        /// </summary>
        protected override void NavigationWillOccur()
        {
            if (this.StateData != null)
            {
                this.StateData.ProblemDefinition = RsrProblemDefinition.None;
                this.StateData.Title = null;
            }

            var selectedAnswers = string.Empty;
            var selectedBehaviorAnswers = string.Empty;
            // Stays null when nothing is selected, so the title cleared above is written back as
            // null.
            string title = null;
            foreach (var item in this.SelectedItems)
            {
                if (this.StateData != null)
                {
                    this.StateData.ProblemDefinition |= item.SelectedValue;
                }

                // Only the first selected item, in page order, supplies the title.
                if (title == null)
                {
                    title = item.Text.Text;
                }

                if (this.StateData != null)
                {
                    // Two parallel summaries are built, one line per selected item: the displayed
                    // text and the flag's enum name.
                    selectedAnswers += this.StateData.CreateSummaryLine(item.Text.Text);
                    selectedBehaviorAnswers += this.StateData.CreateSummaryLine(item.SelectedValue.ToString());
                }
            }

            if (this.StateData != null)
            {
                this.StateData.Title = title;
                this.StateData.SetSummaryForOwner(typeof(DefineProblemViewModel), selectedAnswers, selectedBehaviorAnswers);
            }
        }

        /// <summary>
        /// Lazy iterator that walks `PageElements` again on each enumeration, skips non-choice
        /// elements, and yields the selected choices in page order.
        /// </summary>
        private IEnumerable<ChoicePageElementViewModel<RsrProblemDefinition>> SelectedItems
        {
            get
            {
                foreach (var item in this.PageElements)
                {
                    var viewModel = item as ChoicePageElementViewModel<RsrProblemDefinition>;
                    if (viewModel != null && viewModel.IsSelected)
                    {
                        yield return viewModel;
                    }
                }
            }
        }

        /// <summary>
        /// Appends exactly one multiple-choice question to `questions`, holding seven checkbox
        /// answers. Each answer is marked selected when its flag is set in `selectedAnswers`.
        /// </summary>
        internal static void AddQuestionsAndAnswers(ICollection<RSRQuestionnaireQuestionInfo> questions, RsrProblemDefinition selectedAnswers)
        {
            var question = new RSRQuestionnaireQuestionInfo();
            question.Answers = new List<RSRQuestionnaireQuestionAnswerInfo>();
            question.QuestionType = RSRQuestionnaireQuestionType.MultipleChoice;
            question.TitleId = Resources.Strings.ROSNewRSRDefineProblemStepOneTitle;

            AddAnswer(selectedAnswers, question, "ROSNewRSRDefineProblemStepOneChoiceLabelTooLoud", RsrProblemDefinition.TooLoud);
            AddAnswer(selectedAnswers, question, "ROSNewRSRDefineProblemStepOneChoiceLabelTooSoft", RsrProblemDefinition.TooSoft);
            AddAnswer(selectedAnswers, question, "ROSNewRSRDefineProblemStepOneChoiceLabelMuffled", RsrProblemDefinition.Muffled);
            AddAnswer(selectedAnswers, question, "ROSNewRSRDefineProblemStepOneChoiceLabelStatic", RsrProblemDefinition.Static);
            AddAnswer(selectedAnswers, question, "ROSNewRSRDefineProblemStepOneChoiceLabelTooSharp", RsrProblemDefinition.TooSharp);
            AddAnswer(selectedAnswers, question, "ROSNewRSRDefineProblemStepOneChoiceLabelFluctuation", RsrProblemDefinition.Fluctuation);
            AddAnswer(selectedAnswers, question, "ROSNewRSRDefineProblemChoiceLabelOther", RsrProblemDefinition.Other);
            questions.Add(question);
        }

        /// <summary>
        /// `id` is used both as the stored answer id and as the resource key for the fallback text.
        /// `HasFlag` is true only when every bit of `flag` is set in `selectedAnswers`.
        /// </summary>
        private static void AddAnswer(RsrProblemDefinition selectedAnswers, RSRQuestionnaireQuestionInfo question, string id, RsrProblemDefinition flag)
        {
            var answer = new RSRQuestionnaireQuestionAnswerInfo();
            answer.AnswerType = RSRQuestionnaireQuestionAnswerType.BooleanOrCheckbox;
            answer.TextualAnswerFallback = Resources.Strings.ResourceManager.GetString(id);
            answer.TextualAnswerId = id;
            answer.IsSelectedAnswer = (selectedAnswers.HasFlag(flag));
            question.Answers.Add(answer);
        }
    }
}
