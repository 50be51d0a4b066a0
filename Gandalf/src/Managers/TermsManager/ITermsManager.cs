namespace Gandalf.Managers.TermsManager
{
    /// <summary>
    /// Terms are accepted, declined, or reset to neither; IsTermsAcceptedOrDeclined is false only
    /// before any choice or after ResetTerms.
    /// </summary>
    public interface ITermsManager
    {
        /// <summary>
        /// Accept terms and save setting
        /// </summary>
        void AcceptTerms();

        /// <summary>
        /// Decline terms and save setting
        /// </summary>
        void DeclineTerms();

        /// <summary>
        /// Reset terms  and save setting
        /// </summary>
        void ResetTerms();

        /// <summary>
        /// Check if the user has accepted terms
        /// </summary>
        /// <returns>true if accepted</returns>
        bool IsTermsAccepted();

        /// <summary>
        /// Check if the user has accepted OR Declined terms
        /// </summary>
        /// <returns>true if accepted or declined</returns>
        bool IsTermsAcceptedOrDeclined();
    }
}
