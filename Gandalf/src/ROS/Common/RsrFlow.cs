/*
 * Holds the state of one RSR flow, which its pages share through the navigation state manager.
 * Json.NET serializes it in opt-in mode, so only members marked JsonProperty are kept, and
 * StartedFromFPR and ComparisonValue are lost on a round trip. Pages store their answers here, and
 * each adds its own summary text keyed by its type. CreateQuestionnaire turns the stored problem,
 * when and severity answers into a questionnaire in the current UI language.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Cloud;
using Common;
using Geofence.Plugin;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.Classes;

using Model;
using ReSound.XPlatform.CloudAgentMobile;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.Helpers;
using Persistence;
using Resources;
using MvvmCross.Core.ViewModels;
using System.Globalization;
using RSR = Gandalf.ROS.RSR;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using Plugin.Connectivity;
using Gandalf.ROS.RSR;
using Nito.AsyncEx;

namespace Gandalf.ROS.Common
{
	[JsonObject(MemberSerialization.OptIn)]
	public class RsrFlow : PageViewModelNavigationStateBase, ICacheItem
	{
        [JsonProperty]
        public bool IsNew { get; set; }

        /// <summary>
        /// Opens SummaryPageViewModel with this flow's id, so the summary page reads this same
        /// state in Init.
        /// </summary>
        private MvxCommand CreateShowDetailsCommand()
        {
            return new MvxCommand(() => NavigationHelper.ShowViewModel<SummaryPageViewModel>(new PageViewModelInitArguments { FlowId = this.Id }));
        }

        [JsonProperty]
        public DateTimeOffset CreatedDate { get; set; }

        [JsonProperty]
        public RSRPreflightResult PreflightResult { get; set; }

        [JsonProperty]
        public RsrProblemDefinition ProblemDefinition { get; set; }

        [JsonProperty]
        public RsrWhenDefinition WhenDefinition { get; set; }

        [JsonProperty]
        public RSR.Severity Severity { get; set; }

        [JsonProperty]
        public RsrEarside EarSide { get; set; }

        [JsonProperty]
        public IEnumerable<int> ProgramIndeces { get; set; }

        [JsonProperty]
        public string Title { get; set; }

        /// <summary>
        /// Keyed by the owning page type, so each page holds at most one entry; TrackingSummaries
        /// follows the same keys.
        /// </summary>
        [JsonProperty]
        private Dictionary<Type, string> Summaries { get; set; } = new Dictionary<Type, string>();
        [JsonProperty]
        private Dictionary<Type, string> TrackingSummaries { get; set; } = new Dictionary<Type, string>();
        /// <summary>
        /// Joins the entries with no separator, so each text carries its own line break, as
        /// CreateSummaryLine adds. The order follows Dictionary enumeration, which is not
        /// guaranteed to match insertion order.
        /// </summary>
        public string Summary { get { return string.Join(string.Empty, Summaries.Values); } }
        public string TrackingSummary { get { return string.Join(string.Empty, TrackingSummaries.Values); } }

        [JsonProperty]
        public RSRResponseInfo Response { get; set; }

        /// <summary>
        /// Replaces any earlier texts from the same owner, e.g. a revisited page overwrites its
        /// summary instead of adding a second one.
        /// </summary>
        public void SetSummaryForOwner(Type owner, string text, string trackingText)
        {
            this.Summaries[owner] = text;
            this.TrackingSummaries[owner] = trackingText;
        }

        /// <summary>
        /// E.g. "Loud" becomes " • Loud" followed by Environment.NewLine.
        /// </summary>
        internal string CreateSummaryLine(string text)
        {
            return " • " + text + Environment.NewLine;
        }

        [JsonProperty]
        public RsrFlowState FlowState { get; set; }

        public IMvxCommand CreateShowSummaryCommand()
        {
            return CreateShowDetailsCommand();
        }

        [JsonProperty]
        public string LeftHiIdAsString { get; set; }
        [JsonProperty]
        public string RightHiIdAsString { get; set; }

        [JsonProperty]
        public string Message { get; internal set; }
        public bool StartedFromFPR { get; set; }

        public FittingComparisonValue ComparisonValue { get; set; }

        /// <summary>
        /// Builds a fresh questionnaire on each call. The problem, when and severity view models
        /// append their questions in that order, and LanguageId is the current UI culture name,
        /// e.g. en-US.
        /// </summary>
        public RSRQuestionnaireInfo CreateQuestionnaire()
        {
            var questionnaire = new RSRQuestionnaireInfo
            {
                LanguageId = CultureInfo.CurrentUICulture.Name,
                Questions = new List<RSRQuestionnaireQuestionInfo>(),
            };

            DefineProblemViewModel.AddQuestionsAndAnswers(questionnaire.Questions, ProblemDefinition);
            DefineWhenViewModel.AddQuestionsAndAnswers(questionnaire.Questions, WhenDefinition);
            DefineSeverityViewModel.AddQuestionsAndAnswers(questionnaire.Questions, Severity, EarSide, ProgramIndeces);

            return questionnaire;
        }

        private void AddMessage(List<RSRQuestionnaireQuestionInfo> questions, string message)
        {
            var question = new RSRQuestionnaireQuestionInfo();
            question.Answers = new List<RSRQuestionnaireQuestionAnswerInfo>();
            question.QuestionType = RSRQuestionnaireQuestionType.OpenEnded;
            question.TitleId = "ROSOtherAnswerTitle";
            var answer = new RSRQuestionnaireQuestionAnswerInfo();
            answer.AnswerType = RSRQuestionnaireQuestionAnswerType.OpenEndedResponse;
            answer.OtherAnswer = message;
            answer.TextualAnswerId = "ROSOtherAnswerAnswer";
            question.Answers.Add(answer);
            questions.Add(question);
        }
    }

}
