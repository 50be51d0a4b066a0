/*
 * Lists the programs of the paired hearing instruments as a multi-select picker, headed by an
 * all-programs choice, and turns a selection into a multiple-answer questionnaire entry.
 * GetPrograms walks each paired instrument's manual, streaming and auto programs. It keeps only
 * the first occurrence of each program index across instruments and filters the rest by index
 * number and instrument capabilities. The constructor adds the all-programs choice first, then one
 * choice per listed program. AddQuestionsAndAnswers calls GetPrograms again, so its answers
 * reflect the instruments at that moment rather than the choices built earlier.
 */
namespace Gandalf.ROS.RSR
{
    using Model;
    using MvvmCross.Platform;
    using System.Collections.Generic;
    using System.Linq;
    using Gandalf.ViewModels.Common;
    using System;
    using Gandalf.ViewModels.Common.Pages;
    using ReSound.XPlatform.CloudCommonData.Models;
    using ReSound.XPlatform.CloudCommonData;
    using Resources;

    public class ProgramPickerViewModel : BasePickerViewModel<int>
    {
        /// <summary>
        /// This value is stored for the all-programs choice. AddQuestionsAndAnswers treats a
        /// selected value of -1 as matching every listed program.
        /// </summary>
        private const int AllProgramsIndex = -1;

        /// <summary>
        /// Holds the data for one choice. ProgIdx and Icon come from the program manager's info,
        /// while Name and EnvironmentID come mostly from the instrument's program.
        /// </summary>
        private struct ProgramChoiceInfo
        {
            public string Name;
            public int ProgIdx;
            public string Icon;
            public uint EnvironmentID;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgramPickerViewModel"/> class.
        /// </summary>
        public ProgramPickerViewModel()
        {
            // Several programs can be picked together, which is why the question built later uses
            // the multiple-answer type.
            SelectionManager.AllowMultiSelect = true;

            // This choice is added first so it sits at index 0, where the AllPrograms property
            // reads it.
            CreateAndAddChoice(Strings.ROSNewRSRProgramPickerButtonAllPrograms, AllProgramsIndex);

            foreach (var programInfo in GetPrograms())
            {
                AddProgram(programInfo);
            }

            // This runs after all choices exist and applies only to the index-0 all-programs
            // choice.
            AllPrograms.ClearsSelectionOnSelect = true;
        }

        private void AddProgram(ProgramChoiceInfo info)
        {
            // The choice's value is the program-info index, so that value, not the raw program
            // index, is what a selection reports back.
            CreateAndAddChoice(info.Name, info.ProgIdx, info.Icon, null, info.EnvironmentID);
        }

        private static IEnumerable<ProgramChoiceInfo> GetPrograms()
        {
            var result = new List<ProgramChoiceInfo>();

            var programManager = Mvx.GetSingleton<ProgramManager>();
            var hearingModel = global::Common.Singleton.Get<IHearingModel>().Result;
            // This tracks program indexes seen across all instruments. When two instruments share
            // a program, only the first instrument's copy is examined, so that copy's IsFitted,
            // IsAvailable and MixInSupported flags decide whether the program appears.
            var addedPrograms = new HashSet<ProgramIndex>();
            foreach (var hearingInstrument in hearingModel.CurrentHearingSystem.GetPairedHearingInstruments())
            {
                // Manual, then streaming, then auto programs, which sets the order of the choices
                // each instrument contributes.
                var programs = hearingInstrument.ManualPrograms.ToList();
                programs.AddRange(hearingInstrument.StreamingPrograms);
                programs.AddRange(hearingInstrument.AutoPrograms);

                foreach (var program in programs)
                {
                    if (addedPrograms.Contains(program.Index))
                    {
                        continue;
                    }

                    // The index is marked as seen before filtering. A program rejected by the
                    // switch for the first instrument is therefore not reconsidered for a later
                    // instrument.
                    addedPrograms.Add(program.Index);
                    // The numeric index selects the filtering rule. Indexes with no case, such as
                    // 4 or anything above 10, are dropped.
                    var programIndex = Convert.ToInt32(program.Index);
                    var programInformationList = programManager.GetProgramInfoList;
                    // ProgIdx and the icon come from this lookup, so a choice's value can differ
                    // from program.Index.
                    var programInformation = programManager.GetProgram(programInformationList, program);

                    switch (programIndex)
                    {
                        // Indexes 0 to 3 are listed only when the program is fitted.
                        case 0:
                        case 1:
                        case 2:
                        case 3:
                            if (program.IsFitted)
                                result.Add(new ProgramChoiceInfo { Name = program.Name, ProgIdx = programInformation.Index, Icon = programInformation.IconExtraSmall, EnvironmentID = program.UnifiedEnvironmentId });
                            break;
                        // Index 5 is never listed. Because nothing follows the switch, continue
                        // has the same effect as break here.
                        case 5:
                            continue;
                        // Indexes 6 to 8 are listed only when the program is available.
                        case 6:
                        case 7:
                        case 8:
                            if (program.IsAvailable)
                                result.Add(new ProgramChoiceInfo { Name = program.Name, ProgIdx = programInformation.Index, Icon = programInformation.IconExtraSmall, EnvironmentID = program.UnifiedEnvironmentId });
                            break;
                        // Index 9 is listed only when RunningOnDroid is false and the instrument
                        // lacks MixInSupported. Its name comes from NameHi rather than from the
                        // program.
                        case 9:
                            if (!hearingModel.RunningOnDroid)
                            {
                                if (!hearingInstrument.MixInSupported)
                                    result.Add(new ProgramChoiceInfo { Name = programInformation.NameHi, ProgIdx = programInformation.Index, Icon = programInformation.IconExtraSmall, EnvironmentID = program.UnifiedEnvironmentId });
                            }
                            break;
                        // Index 10 needs only the mix-in check. Its name is the resource string
                        // keyed by the info's Name, falling back to the program's own name when
                        // GetString returns null.
                        case 10:
                            if (!hearingInstrument.MixInSupported)
                                result.Add(new ProgramChoiceInfo { Name = Strings.ResourceManager.GetString(programInformation.Name) ?? program.Name, ProgIdx = programInformation.Index, Icon = programInformation.IconExtraSmall, EnvironmentID = program.UnifiedEnvironmentId });
                            break;
                    }
                }
            }

            return result;
        }

        public ToggleViewModel<int> AllPrograms { get { return Choices[0]; } }

        /// <summary>
        /// This yields every choice, including the all-programs choice at index 0.
        /// </summary>
        public IEnumerable<ToggleViewModel<int>> Programs
        {
            get
            {
                foreach (ToggleViewModel<int> program in Choices)
                {
                    yield return program;
                }
            }
        }

        public ToggleViewModel this[int index]
        {
            // A negative or past-the-end index returns null instead of throwing.
            get { return index >= 0 && this.Choices.Count > index ? this.Choices[index] : null; }
        }

        public static RSRQuestionnaireQuestionInfo AddQuestionsAndAnswers(ICollection<RSRQuestionnaireQuestionInfo> questions, IEnumerable<int> answer)
        {
            var question = new RSRQuestionnaireQuestionInfo();
            question.Answers = new List<RSRQuestionnaireQuestionAnswerInfo>();
            question.QuestionType = RSRQuestionnaireQuestionType.MultipleAnswers;

            var programManager = Mvx.GetSingleton<ProgramManager>();

            // For each selected value, every currently listed program with a matching ProgIdx adds
            // one answer. For example, a selection of {3} adds only program-info index 3, while
            // {-1} adds every listed program.
            foreach (var selectedAnswer in answer)
            {
                foreach (var prgramChoiceInfo in GetPrograms())
                {
                    // The comparison is against ProgIdx, the same value the choices were created
                    // with.
                    if (prgramChoiceInfo.ProgIdx == selectedAnswer || selectedAnswer == AllProgramsIndex)
                    {
                        AddAnswer(question, prgramChoiceInfo.Name, prgramChoiceInfo.Icon);
                    }
                }
            }

            questions.Add(question);
            return question;
        }

        private static void AddAnswer(RSRQuestionnaireQuestionInfo question, string text, string iconId)
        {
            var answer = new RSRQuestionnaireQuestionAnswerInfo();
            answer.AnswerType = RSRQuestionnaireQuestionAnswerType.Textual;
            answer.TextualAnswerFallback = text;
            // Program answers have no resource id, so the fallback holds the already resolved
            // name. Every answer is marked selected because only chosen programs reach this
            // method.
            answer.TextualAnswerId = "N/A";
            answer.IsSelectedAnswer = true;
            answer.IconId = iconId;
            question.Answers.Add(answer);
        }
    }
}
