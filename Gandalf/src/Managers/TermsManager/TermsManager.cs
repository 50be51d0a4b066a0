/*
 * Keeps the terms-of-use decision as an int user setting using the TermsState values. It offers
 * accept, decline and reset, and queries for accepted alone or for accepted or declined.
 */
using Persistence;

namespace Gandalf.Managers.TermsManager
{
	public class TermsManager : ITermsManager
	{
		private const string TermsOfUseAccepted = "settings.terms.of.use.accepted";

		private readonly IPersistenceManager PersistenceManager;

		public TermsManager(IPersistenceManager persistenceManager)
		{
			PersistenceManager = persistenceManager;
		}

		public void AcceptTerms()
		{
			UpdateTermsState(TermsState.Accepted);
		}

		public void DeclineTerms()
		{
			UpdateTermsState(TermsState.Declined);
		}

		public void ResetTerms()
		{
			UpdateTermsState(TermsState.Unknown);
		}

		public bool IsTermsAccepted()
		{
			var state = GetTermsState();
			return (TermsState.Accepted == state);
		}

		public bool IsTermsAcceptedOrDeclined()
		{
			var state = GetTermsState();
			return (TermsState.Accepted == state || TermsState.Declined == state);
		}

		private TermsState GetTermsState()
		{
			// The stored int is cast directly, so any value other than 1 or 2 counts as neither
			// accepted nor declined.
			return (TermsState)PersistenceManager.GetUserSettingAsInt(TermsOfUseAccepted);
		}

		private void UpdateTermsState(TermsState termsState)
		{
			PersistenceManager.SetUserSetting(TermsOfUseAccepted, (int)termsState);
		}
		
		/// <summary>
		/// These numbers are what gets persisted, so changing them changes the meaning of stored
		/// settings.
		/// </summary>
		public enum TermsState
		{
			Unknown = -1,
			Declined = 1,
			Accepted = 2
		}
	}
}
