/*
 * Abstract intro page for the nudging flow. The constructor waits for the persistence manager and
 * adds two footer buttons. One button opts out of nudging and closes the page, and the other
 * continues to the tips page. CreateItemsAsync supplies a fixed layout of header text, spacer
 * elements and a brand image. Before navigation, the page records itself as the root view model in
 * the shared nudging state, unless a root is already stored.
 */
using System.Linq.Expressions;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Resources;
using System.Threading.Tasks;
using Gandalf.ViewModels.Common.Pages;
using Persistence;
using MvvmCross.Platform;

namespace Gandalf.ViewModels.Nudging
{
	public abstract class AbstractNudgingIntroViewModel : ROSPageViewModel<NudgingStateManager, NudgingState>
	{
		private IPersistenceManager persistenceManager = null;

		public AbstractNudgingIntroViewModel() : base()
		{
			// Blocks the constructor until the singleton lookup finishes, so persistenceManager is
			// set before the button lambda or NavigationWillOccur can use it.
			var task = global::Common.Singleton.Get<IPersistenceManager>();
			task.Wait();
			persistenceManager = task.Result;

			var noThanksButton = new SimplePageButtonCommand(
				(PageViewModelBase m) => {
					// Persists the opt-out first, so the setting is already stored when the
					// handler is notified below.
					persistenceManager.SetUserSetting("settings.nudging.status", false);
					var navigationManager = Mvx.GetSingleton<NudgingStateManager>();
					// The handler is optional; when it is null the opt-out is only stored and the
					// page closes.
					if (navigationManager.StateChangedHandler != null)
						navigationManager.StateChangedHandler.StateChanged(false);
					this.Close(this);
				},
				(PageViewModelBase m) => true);
			var cancelBtn = this.CreateButton(noThanksButton, CreateAlternateButtonLabel(Strings.NudgingIntroNoThanksButton), null, ToolbarButtonType.Standard, Alignment.Left, Alignment.Left);
			Footer.AddButton(cancelBtn);

			var button = this.CreateContinueButton<NudgingIntroTipsViewModel>(Alignment.Right);
			Footer.AddButton(button);

			Title = CreateTitle(Strings.NudgingIntroHeader);
		}

		protected override Task<PageElementViewModel[]> CreateItemsAsync()
		{
			var headline1 = Strings.NudgingIntroCaptionHeader1;
			var infoText1 = Strings.NudgingIntroBody1;
			var items = new PageElementViewModel[] {
				// Space
				MessagePageElementViewModel.CreateHeaderMessageWithText(""),
				// Tip 1
				MessagePageElementViewModel.CreateHeaderWithText(headline1),
				MessagePageElementViewModel.CreateHeaderMessageWithText(""),
				MessagePageElementViewModel.CreateHeaderMessageWithText(infoText1),
				MessagePageElementViewModel.CreateHeaderMessageWithText(""),
				// Space to fill the remaining space
				MessagePageElementViewModel.CreateDefaultWithText(""),
				MessagePageElementViewModel.CreateDefaultWithText(""),
				MessagePageElementViewModel.CreateDefaultWithText(""),
				MessagePageElementViewModel.CreateDefaultWithText(""),
				ImagePageElementViewModel.CreateWithImage("image", SharedThemeManager.DarkTheme.Brand, ViewContentMode.Center)
			};
			// The items are built synchronously and returned as an already completed task.
			return Task.FromResult(items);
		}

		protected override void NavigationWillOccur()
		{
			bool hasSetting = persistenceManager.GetUserSettingAsBool("settings.nudging.restart.intro.screens");
			// Only the first intro page to navigate records itself, so later pages keep the
			// original root.
			if (StateData.RootViewModel == null) StateData.RootViewModel = this;
		}
	}

	
}
