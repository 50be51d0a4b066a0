/*
 * Shows the intro page that starts a consent flow. CreateItemsAsync returns a fixed list of
 * headers, an image and text blocks taken from resources. The Start button calls StartConsent,
 * which opens a new flow through StateDataManager and attaches the consent manager's current
 * consent context to it. It then navigates to ConsentDeclarationViewModel with the new flow's id
 * and this page's state, which the declaration page uses to choose its title.
 */
namespace Gandalf.Consent.ViewModels
{
	using System;
	using System.Threading.Tasks;
	using Gandalf.NavigationFlow;
	using Gandalf.ROS.Common;
	using Gandalf.ViewModels;
	using Gandalf.ViewModels.Common;
	using Gandalf.ViewModels.Common.Pages;
	using Model;
	using Model.Consent;
	using MvvmCross.Core.ViewModels;

	[NavigationFlow(true)]
	public class ConsentLaunchViewModel : BaseConsentViewModel
	{
		protected async override Task<PageElementViewModel[]> CreateItemsAsync()
		{
			PageElementViewModel[] result = new PageElementViewModel[] { };
			
			result = NewConsentIntro();
			
			// Task.FromResult is already complete, so the await returns at once and the method
			// does no real asynchronous work.
			return await Task.FromResult(result);
		}
		protected override void OnInitComplete()
		{
			base.OnInitComplete();

			Buttons.Add(CreateCancelButton());
            Header.ButtonList.Add(CreateCancelButton());
            
			// The can-execute lambda always returns true, so Start does not wait on scrolling,
			// unlike the Next button on the declaration page.
			Footer.AddButton(CreateButton(new SimplePageButtonCommand(m => this.StartConsent(), m => true), CreateButtonLabel(Resources.Strings.ConsentPopupToolbarItemStart, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight)));
		}

		private void StartConsent()
		{
			ConsentFlow flow = this.StateDataManager.StartNewConsentFlow(this);
			// The declaration page reads StateData.Consent.ConsentInfo when it initialises, so the
			// consent is attached to the flow before navigating.
			flow.Consent = _consentManager.ConsentContextInstance;

			this.ShowViewModel<ConsentDeclarationViewModel>(new ConsentPageViewModelInitArguments() { FlowId = flow.Id, State = this.State});
		}
		
		private static PageElementViewModel[] NewConsentIntro()
		{
			return new PageElementViewModel[]
			{
				new DividerPageElementViewModel { Height = 10f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageTitleBackgroundColor },
				MessagePageElementViewModel.CreateHeaderWithText(Resources.Strings.ConsentPopupCaptionHeader1),
				MessagePageElementViewModel.CreateHeaderMessageWithText(Resources.Strings.ConsentPopupCaption),

				new DividerPageElementViewModel { Height = 10f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageBackgroundColor },
				ImagePageElementViewModel.CreateWithImage("consent_intro", SharedThemeManager.LightTheme.Element, Gandalf.ViewModels.ViewContentMode.Center),
				MessagePageElementViewModel.CreateDefaultWithCenteredText(Resources.Strings.ConsentIntroCaptionHeader2),
				MessagePageElementViewModel.CreateDefaultWithText(Resources.Strings.ConsentIntroCaptionHeader3),
				MessagePageElementViewModel.CreateDefaultWithText(Resources.Strings.ConsentIntroBody3),
				new DividerPageElementViewModel { Height = 10f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageBackgroundColor },
				MessagePageElementViewModel.CreateDefaultWithText(Resources.Strings.ConsentIntroCaptionHeader4),
				MessagePageElementViewModel.CreateDefaultWithText(Resources.Strings.ConsentIntroBody4)
			};
			
		}
	}
}
