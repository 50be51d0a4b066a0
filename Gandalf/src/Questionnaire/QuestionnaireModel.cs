using System.Collections.Generic;

namespace Questionnaire
{
    /// <summary>
    /// Plain data holder; lists start empty so callers can add without a null check.
    /// </summary>
    public class QuestionnaireModel
    {
        public QuestionnaireModel()
        {
            Questions = new List<QuestionModel>();
        }

        public List<QuestionModel> Questions { get; set; }

        public bool AllowAccessToDataOnMyApp { get; set; }
    }

    public class QuestionModel
    {
        public QuestionModel()
        {
            Answers = new List<AnswerModel>();
        }

        public string TitleId { get; set; }

        public string QuestionId { get; set; }
        
        /// <summary>
        /// Answer models - when set, the select answer token has a description
        /// </summary>
        public List<AnswerModel> Answers { get; set; }

        /// <summary>
        /// Minimum and maximum answer counts are stored only; nothing here checks them against
        /// Answers or the selected answers.
        /// </summary>
        public int MinimumAnswerCount { get; set; }

        public int MaximumAnswerCount { get; set; }

        /// <summary>
        /// Null means no answer is preselected; otherwise an index into Answers.
        /// </summary>
        public int? DefaultAnswerIndex { get; set; }

        /// <summary>
        /// Questions form a chain through NextQuestion; null ends it.
        /// </summary>
        public QuestionModel NextQuestion { get; set; }

        public string NextTextId { get; set; }
    }

    public class AnswerModel
    {
        /// <summary>
        /// If task name is set => this is base text to use in template.
        /// If task name is not set => this is the answer text.
        /// </summary>
        public string TextId { get; set; }

        public string TemplateTextId { get; set; }

        public QuestionnaireAnswerType AnswerType { get; set; }

        public string TextualAnswerId { get; set; }

        public string TextualAnswer { get; set; }

        /// <summary>
        /// Only one of the typed answer fields is expected to carry a value, matching AnswerType.
        /// </summary>
        public float? NumericAnswer { get; set; }

        public bool? BooleanAnswer { get; set; }

        public bool IsSelected { get; set; }
    }
}
