/*
 * Decides whether to show the bond alert, and caps how many times it is shown using a counter
 * stored as a user setting. The alert is shown, and the counter raised, only when the bond state
 * is wrong and fewer than three alerts have been shown.
 */
using Persistence;

namespace Gandalf.Managers.BondManager
{
	public class ShowBondAlertUseCase : IShowBondAlertUseCase
	{
		private const string BondedTable = "bonded_dialogs";
		private const int MaxNumberOfAlerts = 3;

		private readonly IBondManager BondManager;
		private readonly IPersistenceManager PersistenceManager;

		public ShowBondAlertUseCase(IBondManager bondManager,
			IPersistenceManager persistenceManager)
		{
			this.BondManager = bondManager;
			PersistenceManager = persistenceManager;
		}

		public bool DoShowAlert()
		{
			var numberOfAlertsTakeTwo = GetCountAlerts();

			// For example, a stored count of 3 returns false without writing anything. A count of
			// 2 with a wrong bond state stores 3 and returns true.
			if (this.BondManager.IsBondStateCorrect() || numberOfAlertsTakeTwo >= MaxNumberOfAlerts)
				return false;

			UpdateAlertCount(numberOfAlertsTakeTwo);

			return true;
		}

		private int GetCountAlerts()
		{
			int countAlert = PersistenceManager.GetUserSettingAsInt(BondedTable);

			// A stored value of -1 is read as zero alerts shown.
			return countAlert == -1 ? 0 : countAlert;
		}

		/// <summary>
		/// The stored value is the count passed in plus one.
		/// </summary>
		private void UpdateAlertCount(int currentCountAlert) =>
			PersistenceManager.SetUserSetting(BondedTable, currentCountAlert = currentCountAlert + 1);
	}
}
