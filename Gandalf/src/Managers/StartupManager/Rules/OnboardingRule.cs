/*
 * Startup rule that shows the onboarding dialog when onboarding is allowed, not yet shown, and no
 * ROS installations are ongoing. Outside demo mode, the entry flow must also be complete. Activate
 * writes the allowed flag that IsMatch reads.
 */
using System.Threading.Tasks;
using Gandalf.Classes;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Persistence;

namespace Gandalf.Managers.StartupManager.Rules
{
	public class OnboardingRule : IRule
	{
		private readonly IPersistenceManager PersistenceManager;

		public OnboardingRule(IPersistenceManager persistenceManager)
		{
			PersistenceManager = persistenceManager;
		}

		public bool ShowInDemoMode => true;

		public bool IsMatch
		{
			get
			{
				var isOnboardingShown = PersistenceManager.GetUserSettingAsBool("settings.nboarding.shown");
				var isEntryComplete = PersistenceManager.GetUserSettingAsBool("settings.entry.flow.completed");
				var onboardingAllowed = PersistenceManager.GetUserSettingAsBool("settings.onboarding.isallowed");

				if (DemoModeHelper.IsInDemoMode)
				{
					return onboardingAllowed && !isOnboardingShown && !ROSCacheHelper.HasOngoingInstallations();
				}

				return onboardingAllowed && !isOnboardingShown &&  isEntryComplete && !ROSCacheHelper.HasOngoingInstallations();
			}
		}

		public bool Continue => false;

		/// <summary>
		/// Nothing here stores the shown flag, so IsMatch stays true until another part of the app
		/// sets it.
		/// </summary>
		public Task<bool> Execute()
		{
			var dialog = new OnboardingDialog();
			dialog.ShowOnboardingDialog();
			return Task.FromResult(true);
		}

		/// <summary>
		/// Activate() with no argument allows onboarding and Activate(false) blocks it. The value
		/// is written without a flush.
		/// </summary>
		public void Activate(bool activeState = true)
		{
			PersistenceManager.SetUserSetting("settings.onboarding.isallowed", activeState);
		}
    }
}
