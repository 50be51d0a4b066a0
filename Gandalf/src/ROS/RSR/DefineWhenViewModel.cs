/*
 * Builds the RSR "when does it occur" page, where the user picks one of three groups: a certain
 * environment, specific sounds, or all the time. The phone-call and streaming-audio environments
 * are offered only when some hearing instrument in the current hearing system reports
 * MixInSupported. The hearing model for that check comes in through the constructor, and Continue
 * leads to DefineSeverityViewModel, which reads the WhenDefinition stored here to decide whether
 * to show its program picker. NavigationWillOccur writes the chosen value and a display/ID summary
 * pair into StateData. The static AddQuestionsAndAnswers rebuilds a single-selection questionnaire
 * question from a stored RsrWhenDefinition. It lists every option of the chosen group with only
 * the matching one marked selected, and takes the hearing model for its MixIn check from the Mvx
 * singleton.
 */
namespace Gandalf.ROS.RSR
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Gandalf.ROS.Common;
    using Gandalf.ViewModels.Common.Pages;
    using NavigationFlow;

    using MvvmCross.Platform;
    using ReSound.XPlatform.CloudCommonData;
    using ReSound.XPlatform.CloudCommonData.Models;

    /// <summary>
    /// A V2 RebuildHearing view model for <see cref="Gandalf.Views.RSR.DefineWhen"/>
    /// </summary>
    [NavigationFlow(true)]
    public class DefineWhenViewModel : SelectionManagerViewModel
    {
        /// <summary>
        /// The current civic hearing model
        /// </summary>
        private Model.IHearingModel hearingModel;

        /// <summary>
        /// The environment options which are always available
        /// </summary>
        private ChoicePageElementViewModel<RsrWhenDefinition>[] defaultEnvironments = new ChoicePageElementViewModel<RsrWhenDefinition>[]
                                                                                       {
                                                                                           new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsQuiet,
                                                                                                                                             RsrWhenDefinition.EnvironmentQuiet),
                                                                                           new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsSmallGroup,
                                                                                                                                             RsrWhenDefinition.EnvironmentSmallGroupOfPeople),
                                                                                           new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsNoise,
                                                                                                                                             RsrWhenDefinition.EnvironmentNoise),
                                                                                           new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsOutdoors,
                                                                                                                                             RsrWhenDefinition.EnvironmentOutdoors),
                                                                                           new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsListeningToMusic,
                                                                                                                                             RsrWhenDefinition.EnvironmentListeningToMusic)
                                                                                       };

        /// <summary>
        /// The sound options
        /// </summary>
        private ChoicePageElementViewModel<RsrWhenDefinition>[] sounds = new ChoicePageElementViewModel<RsrWhenDefinition>[]
                                                                          {
                                                                              new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionSoundsLoud,
                                                                                                                                RsrWhenDefinition.SoundsLoud),
                                                                              new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionSoundsSoft,
                                                                                                                                RsrWhenDefinition.SoundsSoft),
                                                                              new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionSoundsSpeech,
                                                                                                                                RsrWhenDefinition.SoundsSpeech),
                                                                              new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionSoundsOwnVoice,
                                                                                                                                RsrWhenDefinition.SoundsOwnVoice),
                                                                              new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionSoundsWind,
                                                                                                                                RsrWhenDefinition.SoundsWind)
                                                                          };

        /// <summary>
        /// The hearing model may be null, in which case ShowMixInQuestions returns false and only
        /// the five default environments are offered.
        /// </summary>
        public DefineWhenViewModel(Model.IHearingModel hearingModel)
        {
            this.hearingModel = hearingModel;

            this.Footer.AddButton(this.CreateRsrCancelButtonWithConfirmation());
            this.Footer.AddButton(this.CreateGoToPreviousButton(Alignment.Left));
            this.Footer.AddButton(this.CreateContinueButton<DefineSeverityViewModel>());

            // One strategy covers all page elements rather than each group, and the lambda reads
            // PageElements only when evaluated, after the items exist.
            this.NavigationStrategy = new AnySelectedItemStrategy(() => this.PageElements);
        }

        /// <summary>
        /// Provides a list of environments for the RSR question <see cref="Gandalf.Views.RSR.DefineWhen"/>
        /// </summary>
        /// <returns></returns>
        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // The page starts with an empty caption, the upper-cased header caption and a
            // sub-header, followed by three multiple-choice headers. The environment children are
            // built anew on each call, while the sound children come from the shared sounds array.
            List<PageElementViewModel> items = new List<PageElementViewModel>
                                                {
                                                    MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                                                    MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRSRDefineWhenLabelHeaderMessage
                                                                                                                .ToUpper()),
                                                    MessagePageElementViewModel.CreateHeaderMessageWithText(Resources.Strings.ROSNewRSRDefineWhenLabelSubHeaderMessage),

                                                    // Environment
                                                    new MultipleChoiceHeaderPageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironments,
                                                                                                        RsrWhenDefinition.Undefined,
                                                                                                        CreateEnvironments()),

                                                    // Sounds
                                                    new MultipleChoiceHeaderPageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionWithSpecificSounds,
                                                                                                        RsrWhenDefinition.Undefined,
                                                                                                        this.sounds),
                                                    // All time
                                                    new MultipleChoiceHeaderPageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionAllTheTime,
                                                                                                        RsrWhenDefinition.AllThetime),
                                                };

            // The list is built synchronously and returned as an already completed task.
            return Task.FromResult(items.ToArray());
        }

        /// <summary>
        /// Creates the environments options for the RSR question <see cref="Gandalf.Views.RSR.DefineWhen"/>.
        /// </summary>
        /// <returns>
        /// a list of environments
        /// </returns>
        private ChoicePageElementViewModel<RsrWhenDefinition>[] CreateEnvironments()
        {
            // A new list holding the same five default element references is created, so appending
            // the MixIn options leaves the defaultEnvironments array unchanged between calls.
            var availableEnvironments = new List<ChoicePageElementViewModel<RsrWhenDefinition>>(defaultEnvironments);

            // Example: if any instrument has MixInSupported, seven environments are returned (the
            // five defaults plus phone call and streaming audio); otherwise five.
            if (ShowMixInQuestions(this.hearingModel))
            {
                // IF MixIn Supported they can use the following
                availableEnvironments.Add(new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsInPhoneCall,
                                                                                RsrWhenDefinition.EnvironmentPhoneCall));
                // The MixIn options are appended after the defaults, so they always appear last.
                availableEnvironments.Add(new ChoicePageElementViewModel<RsrWhenDefinition>(Resources.Strings.ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsStreamingAudio,
                                                                                RsrWhenDefinition.EnvironmentStreamingAudio));
            }

            return availableEnvironments.ToArray();
        }

        protected override void NavigationWillOccur()
        {
            // Takes the first multiple-choice header whose IsSelected is true. First throws if
            // none is selected, and non-header elements are skipped by the type test.
            var selected = (this.PageElements.First(x => x is MultipleChoiceHeaderPageElementViewModel<RsrWhenDefinition>
                                                            && (x as MultipleChoiceHeaderPageElementViewModel<RsrWhenDefinition>).IsSelected
                                                            == true) as MultipleChoiceHeaderPageElementViewModel<RsrWhenDefinition>);

            // This value is what DefineSeverityViewModel later compares against
            // EnvironmentPhoneCall and EnvironmentStreamingAudio.
            this.StateData.WhenDefinition = selected.SelectedValue;

            // The display summary is the header text alone, or "<header text>: <child text>" when
            // a child choice is selected.
            var summaryText = selected.Text.Text;
            if (selected.SelectedChild != null)
            {
                summaryText += ": " + selected.SelectedChild.Text.Text;
            }

            var summaryLine = this.StateData.CreateSummaryLine(summaryText);
            // The ID summary uses the enum name of the selected value, so it does not depend on
            // the localized texts.
            var summaryLineId = this.StateData.CreateSummaryLine(selected.SelectedValue.ToString());
            // Both summaries are stored under this type as owner.
            this.StateData.SetSummaryForOwner(typeof(DefineWhenViewModel), summaryLine, summaryLineId);
        }

        protected override string LeaveView()
        {
            // Returns a fixed identifier for this page.
            return "WhenIsItOccuring";
        }

        /// <summary>
        /// Builds one single-selection question titled with the header key and always adds it to
        /// the collection, even when it has no answers.
        /// DefineSeverityViewModel.ShowProgramPickerQuestions finds it by that TitleId.
        /// </summary>
        internal static void AddQuestionsAndAnswers(ICollection<RSRQuestionnaireQuestionInfo> questions, RsrWhenDefinition answer)
        {
            var question = new RSRQuestionnaireQuestionInfo();
            question.Answers = new List<RSRQuestionnaireQuestionAnswerInfo>();
            question.QuestionType = RSRQuestionnaireQuestionType.SingleSelection;
            question.TitleId = Resources.Strings.ROSNewRSRDefineWhenLabelHeaderMessage;
            switch (answer)
            {
                // Undefined, and any value matched by no case, yields a question with an empty
                // answer list.
                case RsrWhenDefinition.Undefined:
                    // No answers here
                    break;
                case RsrWhenDefinition.AllThetime:
                    // All the time is recorded as a single answer that is always marked selected,
                    // without listing the other groups.
                    AddAllTheTime(question);
                    break;

                case RsrWhenDefinition.EnvironmentQuiet:
                case RsrWhenDefinition.EnvironmentSmallGroupOfPeople:
                case RsrWhenDefinition.EnvironmentOutdoors:
                case RsrWhenDefinition.EnvironmentListeningToMusic:
                case RsrWhenDefinition.EnvironmentNoise:
                case RsrWhenDefinition.EnvironmentPhoneCall:
                case RsrWhenDefinition.EnvironmentStreamingAudio:
                    // Every environment option is listed, with only the one equal to the answer
                    // marked selected. Example: EnvironmentNoise gives five answers with only the
                    // noise answer selected, plus two unselected MixIn answers if MixIn is
                    // supported.
                    AddEnvironment(answer, question);
                    break;
                case RsrWhenDefinition.SoundsLoud:
                case RsrWhenDefinition.SoundsSoft:
                case RsrWhenDefinition.SoundsSpeech:
                case RsrWhenDefinition.SoundsOwnVoice:
                case RsrWhenDefinition.SoundsWind:
                    // Every sound option is listed in a fixed order, with only the one equal to
                    // the answer marked selected.
                    AddSounds(answer, question);
                    break;
            }
            questions.Add(question);
        }

        /// <summary>
        /// Uses the same string as both resource key and TextualAnswerId, so the answer stays
        /// identifiable while its fallback text is localized.
        /// </summary>
        private static void AddAllTheTime(RSRQuestionnaireQuestionInfo question)
        {
            var answerInfo = new RSRQuestionnaireQuestionAnswerInfo();
            answerInfo.AnswerType = RSRQuestionnaireQuestionAnswerType.UserResponse;
            answerInfo.TextualAnswerFallback = Resources.Strings.ResourceManager.GetString("ROSNewRSRDefineWhenLabelOptionAllTheTime");
            answerInfo.TextualAnswerId = "ROSNewRSRDefineWhenLabelOptionAllTheTime";
            answerInfo.IsSelectedAnswer = true;
            question.Answers.Add(answerInfo);
        }

        /// <summary>
        /// The first five answers always appear, in the same order as the page's default
        /// environments.
        /// </summary>
        private static void AddEnvironment(RsrWhenDefinition answer, RSRQuestionnaireQuestionInfo question)
        {
            AddAnswer(RsrWhenDefinition.EnvironmentQuiet, answer, question, "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsQuiet");
            AddAnswer(RsrWhenDefinition.EnvironmentSmallGroupOfPeople,
                        answer,
                        question,
                        "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsSmallGroup");
            AddAnswer(RsrWhenDefinition.EnvironmentNoise, answer, question, "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsNoise");
            AddAnswer(RsrWhenDefinition.EnvironmentOutdoors,
                        answer,
                        question,
                        "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsOutdoors");
            AddAnswer(RsrWhenDefinition.EnvironmentListeningToMusic,
                        answer,
                        question,
                        "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsListeningToMusic");

            // Being static, this uses the Mvx singleton hearing model rather than an instance
            // field. Example: if EnvironmentPhoneCall is stored but no instrument now supports
            // MixIn, the phone-call answer is not written and no environment answer is marked
            // selected.
            if (ShowMixInQuestions(Mvx.GetSingleton<Model.IHearingModel>()))
            {
                AddAnswer(RsrWhenDefinition.EnvironmentPhoneCall,
                            answer,
                            question,
                            "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsInPhoneCall");
                AddAnswer(RsrWhenDefinition.EnvironmentStreamingAudio,
                            answer,
                            question,
                            "ROSNewRSRDefineWhenLabelOptionInCertainEnvironmentsStreamingAudio");
            }
        }

        /// <summary>
        /// Lists all five sound options in the same order as the sounds array, marking only the one
        /// equal to the answer.
        /// </summary>
        private static void AddSounds(RsrWhenDefinition answer, RSRQuestionnaireQuestionInfo question)
        {
            AddAnswer(RsrWhenDefinition.SoundsLoud, answer, question, "ROSNewRSRDefineWhenLabelOptionSoundsLoud");
            AddAnswer(RsrWhenDefinition.SoundsSoft, answer, question, "ROSNewRSRDefineWhenLabelOptionSoundsSoft");
            AddAnswer(RsrWhenDefinition.SoundsSpeech, answer, question, "ROSNewRSRDefineWhenLabelOptionSoundsSpeech");
            AddAnswer(RsrWhenDefinition.SoundsOwnVoice, answer, question, "ROSNewRSRDefineWhenLabelOptionSoundsOwnVoice");
            AddAnswer(RsrWhenDefinition.SoundsWind, answer, question, "ROSNewRSRDefineWhenLabelOptionSoundsWind");
        }

        /// <summary>
        /// Appends one user-response answer whose ID is textId and whose fallback text is that key
        /// looked up in the string resources. ResourceManager.GetString returns null for a key it
        /// does not find.
        /// </summary>
        private static void AddAnswer(RsrWhenDefinition value,
                                        RsrWhenDefinition selectedAnswer,
                                        RSRQuestionnaireQuestionInfo question,
                                        string textId)
        {
            var answerInfo = new RSRQuestionnaireQuestionAnswerInfo();
            answerInfo.AnswerType = RSRQuestionnaireQuestionAnswerType.UserResponse;
            answerInfo.TextualAnswerFallback = Resources.Strings.ResourceManager.GetString(textId);
            answerInfo.TextualAnswerId = textId;
            // Selection is marked by enum equality, so at most one answer per call of
            // AddEnvironment or AddSounds is selected.
            answerInfo.IsSelectedAnswer = value == selectedAnswer;
            question.Answers.Add(answerInfo);
        }

        /// <summary>
        /// Returns false for a null model; otherwise true when at least one hearing instrument in
        /// the current hearing system reports MixInSupported.
        /// </summary>
        private static bool ShowMixInQuestions(Model.IHearingModel internalHearingModel)
        {
            if (internalHearingModel == null)
            {
                return false;
            }

            return internalHearingModel.CurrentHearingSystem.HearingInstruments.Any(x => x.MixInSupported);
        }
    }
}
