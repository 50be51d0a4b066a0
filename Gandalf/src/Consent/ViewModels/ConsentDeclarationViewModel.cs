/*
 * Shows the declaration page of a consent flow. OnInitComplete picks a header text from the
 * consent state, copies the consent body HTML from the flow's state data, and adds cancel buttons
 * plus a Next button in the footer. CreateItemsAsync then lays those two stored strings out
 * between dividers, so it depends on OnInitComplete having run first. Next opens
 * ConsentStepViewModel with the arguments from CreateNextPageArgs.
 */
namespace Gandalf.Consent.ViewModels
{
	using System.Linq;
	using System.Threading.Tasks;
	using Gandalf.ROS.Common;
	using Gandalf.ViewModels;
	using Gandalf.ViewModels.Common;
	using Gandalf.ViewModels.Common.Pages;
	using Model.Consent;
	using MvvmCross.Core.ViewModels;

	public class ConsentDeclarationViewModel : BaseConsentViewModel
    {
		private string declarationHeader;
		private string declarationMessage;
        protected override void OnInitComplete()
        {
            base.OnInitComplete();

			// Update title based on current page state 
			if (this.State == ConsentState.Renewing)
			{
				this.declarationHeader = Resources.Strings.ConsentExpiredRenewalTitleRenewal;
			}
			else if (this.State == ConsentState.Expired)
			{
				this.declarationHeader = Resources.Strings.ConsentExpiredRenewalTitleExpired;
			}
			else
			{
				this.declarationHeader = Resources.Strings.ConsentDefaultTitle;
			}

			// Get consent body message from current consent state.
			this.declarationMessage = this.StateData.Consent.ConsentInfo.BodyHtml;

			// Set buttons at begining
			Buttons.Add(CreateCancelButton());
			// Each list gets its own button instance from a separate CreateCancelButton call.
			Header.ButtonList.Add(CreateCancelButton());

			// The Next command's can-execute check is CanNavigateToConsentStep, so the button's
			// availability follows the scroll state.
			Footer.ButtonList.Add(CreateButton(new SimplePageButtonCommand(m => this.NavigateToConsentStep(), m => this.CanNavigateToConsentStep(m)), CreateButtonLabel(Resources.Strings.ConsentPopupToolbarItemNext, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight)));
        }
		
        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
			PageElementViewModel[] items = new PageElementViewModel[]
			{
				new DividerPageElementViewModel { Height = 20f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageTitleBackgroundColor },
				MessagePageElementViewModel.CreateHeaderWithText(this.declarationHeader),
				new DividerPageElementViewModel { Height = 10f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageTitleBackgroundColor },

				new DividerPageElementViewModel { Height = 10f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageBackgroundColor },
				HtmlMessagePageElementViewModel.CreateDefaultWithText(this, this.declarationMessage)
			};
			return Task.FromResult(items);
        }
   
        private void NavigateToConsentStep()
        {
			this.ShowViewModel<ConsentStepViewModel>(CreateNextPageArgs());
        }

		/// <summary>
		/// Blocks Next only while the page needs scrolling and the user has not reached the bottom:
		/// needed and not at bottom gives false, and every other combination gives true.
		/// </summary>
		private bool CanNavigateToConsentStep(PageViewModelBase viewmodel)
		{
			if (this.IsScrollNecesarry)
			{
				if (this.IsScrollAtBottom)
				{
					return true;
				}
				return false;
			}
			return true;			
		}
	}
}
