/*
 * Offers three severity levels as picker choices and turns a chosen level into a single-answer
 * questionnaire entry. The constructor's order fixes the indexes that FirstChoice through
 * ThirdChoice read. The static AddQuestionsAndAnswers writes all three levels in that same order
 * as textual answers. Each answer uses its resource key as the id and the localized string as the
 * fallback, and the level equal to the given answer is marked as selected.
 */
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using System.Collections.Generic;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.Common;
using Resources;

namespace Gandalf.ROS.RSR
{
    public class SeverityPickerViewModel : BasePickerViewModel<Severity>
    {
        public SeverityPickerViewModel()
        {
            CreateAndAddChoice(Strings.ROSNewRSRDefineSeverityLabelChoiceSlightlyAnnoying, Severity.SlightlyAnnoying);
            CreateAndAddChoice(Strings.ROSNewRSRDefineSeverityLabelChoiceAnnoying, Severity.Annoying);
            CreateAndAddChoice(Strings.ROSNewRSRDefineSeverityLabelChoiceHIsUnusable, Severity.HearingAidUnusable);
        }

        /// <summary>
        /// Indexes follow the constructor order: First is SlightlyAnnoying, Second is Annoying and
        /// Third is HearingAidUnusable.
        /// </summary>
        public ToggleViewModel<Severity> FirstChoice { get { return Choices[0]; } }
        public ToggleViewModel<Severity> SecondChoice { get { return Choices[1]; } }
        public ToggleViewModel<Severity> ThirdChoice { get { return Choices[2]; } }

        public static RSRQuestionnaireQuestionInfo AddQuestionsAndAnswers(ICollection<RSRQuestionnaireQuestionInfo> questions, Severity answer)
        {
            var question = new RSRQuestionnaireQuestionInfo();
            question.Answers = new List<RSRQuestionnaireQuestionAnswerInfo>();
            question.QuestionType = RSRQuestionnaireQuestionType.SingleAnswer;

            // Each text id must match a resource key name, because GetString looks it up. An
            // unknown key returns null, which leaves the fallback text empty of content.
            AddAnswer(Severity.SlightlyAnnoying, answer, question, "ROSNewRSRDefineSeverityLabelChoiceSlightlyAnnoying");
            AddAnswer(Severity.Annoying, answer, question, "ROSNewRSRDefineSeverityLabelChoiceAnnoying");
            AddAnswer(Severity.HearingAidUnusable, answer, question, "ROSNewRSRDefineSeverityLabelChoiceHIsUnusable");

            questions.Add(question);
            return question;
        }
        private static void AddAnswer(Severity value, Severity selectedAnswer, RSRQuestionnaireQuestionInfo question, string textId)
        {
            var answer = new RSRQuestionnaireQuestionAnswerInfo();
            answer.AnswerType = RSRQuestionnaireQuestionAnswerType.Textual;
            answer.TextualAnswerFallback = Strings.ResourceManager.GetString(textId);
            answer.TextualAnswerId = textId;
            // For example, an answer of Annoying gives false, true, false across the three
            // answers.
            answer.IsSelectedAnswer = value == selectedAnswer;
            question.Answers.Add(answer);
        }
    }
}
