namespace Questionnaire
{
    /// <summary>
    /// Determines wich input method should be used for a question:
    /// </summary>
    /// <remarks>
    /// Note: Changes to the value has to be reflected to all caller to avoid inposted changes.
    /// </remarks>
    public enum QuestionnaireAnswerType
    {
        /// <summary>
        /// Standard check box
        /// </summary>
        YesNo = 1,
        /// <summary>
        /// Uses a number input
        /// </summary>
        Numeric = 2,
        /// <summary>
        /// Uses a single line input
        /// </summary>
        Text = 3,
        /// <summary>
        /// Uses a multi line input
        /// </summary>
        LongText = 4,
    }
}
