/*
 * Presents left, both and right ear choices as toggles, disables the ones the paired instruments
 * can't support, and turns a chosen side into a single-answer questionnaire entry. The constructor
 * adds the three choices in a fixed order, and the LeftChoice, BothChoice and RightChoice
 * properties depend on that order because they read by index. It then reads the paired instruments
 * from the hearing model singleton to set each choice's enabled state. The static
 * AddQuestionsAndAnswers needs no instance. It writes all three sides as textual answers and marks
 * the side equal to the given answer as selected.
 */
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using System.Collections.Generic;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.Common;
using Gandalf.ROS.Common;
using System.Linq;
using MvvmCross.Platform;
using Model;
using Resources;

namespace Gandalf.ROS.RSR
{
    public class EarSidePickerViewModel : BasePickerViewModel<RsrEarside>
    {
        public EarSidePickerViewModel()
        {
            CreateAndAddChoice(Strings.ROSNewRSRDefineEarsideLabelLeft, RsrEarside.Left, "ros_ear_left_s");
            CreateAndAddChoice(Strings.ROSNewRSRDefineEarsideLabelBoth, RsrEarside.Both, "ros_ear_both_s");
            CreateAndAddChoice(Strings.ROSNewRSRDefineEarsideLabelRight, RsrEarside.Right, "ros_ear_right_s");

            // This call must come after the three choices exist, because it reaches them through
            // fixed indexes 0 to 2.
            ConfigureChoicesEnabledState();
        }

        /// <summary>
        /// Indexes 0, 1 and 2 follow the order of the CreateAndAddChoice calls in the constructor,
        /// so reordering those calls changes what these properties return.
        /// </summary>
        public ToggleViewModel<RsrEarside> LeftChoice { get { return Choices[0]; } }
        public ToggleViewModel<RsrEarside> BothChoice { get { return Choices[1]; } }
        public ToggleViewModel<RsrEarside> RightChoice { get { return Choices[2]; } }

        public static RSRQuestionnaireQuestionInfo AddQuestionsAndAnswers(ICollection<RSRQuestionnaireQuestionInfo> questions, RsrEarside answer)
        {
            var question = new RSRQuestionnaireQuestionInfo();
            question.Answers = new List<RSRQuestionnaireQuestionAnswerInfo>();
            question.QuestionType = RSRQuestionnaireQuestionType.SingleAnswer;

            // Answers are added in the same left, both, right order as the UI choices. Each text
            // id is a resource key that is stored as the answer id and also used to look up the
            // fallback text.
            AddAnswer(RsrEarside.Left, answer, question, "ROSNewRSRDefineEarsideLabelLeft");
            AddAnswer(RsrEarside.Both, answer, question, "ROSNewRSRDefineEarsideLabelBoth");
            AddAnswer(RsrEarside.Right, answer, question, "ROSNewRSRDefineEarsideLabelRight");

            questions.Add(question);
            return question;
        }
        private static void AddAnswer(RsrEarside value, RsrEarside selectedAnswer, RSRQuestionnaireQuestionInfo question, string textId)
        {
            var answer = new RSRQuestionnaireQuestionAnswerInfo();
            answer.AnswerType = RSRQuestionnaireQuestionAnswerType.Textual;
            answer.TextualAnswerFallback = Strings.ResourceManager.GetString(textId);
            answer.TextualAnswerId = textId;
            // For example, an answer of Both gives false, true, false across the three answers.
            answer.IsSelectedAnswer = value == selectedAnswer;
            question.Answers.Add(answer);
        }

        private void ConfigureChoicesEnabledState()
        {
            var instruments = Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem.GetPairedHearingInstruments().ToArray();

            // With no paired instruments, every side is disabled. Otherwise, choices this method
            // doesn't touch keep the enabled state they were created with.
            if (instruments == null || instruments.Length < 1)
            {
                LeftChoice.IsEnabled = false;
                BothChoice.IsEnabled = false;
                RightChoice.IsEnabled = false;
            }
            else if (instruments.Length < 2)
            {
                // With exactly one instrument, only its own side stays enabled. A Left instrument
                // disables Right, and any other side disables Left. Two or more instruments change
                // nothing.
                if (instruments.First().Side == HearingInstrumentSide.Left)
                    RightChoice.IsEnabled = false;
                else
                    LeftChoice.IsEnabled = false;

                BothChoice.IsEnabled = false;
            }
        }
    }
}
