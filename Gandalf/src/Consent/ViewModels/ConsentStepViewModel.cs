/*
 * Shows one step of a multi-step consent at a time, with Decline and Accept buttons around a
 * paginator. OnInitComplete subscribes Consent_Change to the consent's Change event and also calls
 * it once directly, so the first step renders at start and later steps render on each Change.
 * Unless the state is Done, that handler copies the current step's title and HTML into two element
 * view models, which CreateItemsAsync returns by reference. Accepting or declining goes through
 * SubmitStatusForCurrentStep, a required step asks for confirmation in a dialog first, and a Done
 * state cancels the flow.
 */
namespace Gandalf.Consent.ViewModels
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Gandalf.Consent.States;
	using Gandalf.NavigationFlow;
	using Gandalf.ROS.Common;
	using Gandalf.ViewModels;
	using Gandalf.ViewModels.Common;
	using Gandalf.ViewModels.Common.Pages;
	using Model;
	using Model.Consent;
	using MvvmCross.Core.ViewModels;

	[NavigationFlow(true)]
	public class ConsentStepViewModel : BaseConsentViewModel
	{
		private HtmlMessagePageElementViewModel _htmlMessage;
		private MessagePageElementViewModel _htmlTitle;

		public ConsentStepViewModel()
		{
		}

		protected override void OnInitComplete()
		{
			base.OnInitComplete();

			// The commands are created before CreateFooter because the footer buttons are built
			// from these properties, and built earlier they would receive null commands.
			this.DeclineStepCommand = new MvxCommand(this.DeclineStep, this.CanDeclineStep);
			this.AcceptStepCommand = new MvxCommand(this.AcceptStep, this.CanAcceptStep);
			this.Header.ShowView = true;
			this.Header.ShowProgressBar = false;
			this.Footer = this.CreateFooter(this.StateData.Consent.Iterator.TotalSteps);
			this.WizardStatusViewModel = this.Header;

			// Both elements start empty and are kept in fields. Consent_Change fills in their
			// text, and because CreateItemsAsync returns these same instances, the page shows the
			// new step without rebuilding its items.
			this._htmlMessage = HtmlMessagePageElementViewModel.CreateDefaultWithText(this, string.Empty);
			this._htmlTitle = MessagePageElementViewModel.CreateDefaultWithText(string.Empty);

			this.StateData.Consent.Change += this.Consent_Change;
			this.Consent_Change(this, this.StateData.Consent.ConsentState);
		}

		private void Consent_Change(object sender, Model.IConsentState state)
		{
			// Both flags are reset to true for each new step, so CanAcceptStep and CanDeclineStep
			// return true until the view updates them.
			this.IsScrollNecesarry = true;
			this.IsScrollAtBottom = true;
			// The exact type is compared, so a subclass of Done would take the else branch.
			if (state.GetType() == typeof(Done))
			{
				CancelFlow();
			}
			else
			{
				(this.Header as ConsentHeaderWizardViewModel).SetState(this.StateData.Consent.PreviousStep); 
				(this.Header as ConsentHeaderWizardViewModel).SetState(this.StateData.Consent.CurrentStep);

				this.Footer.AddPaginator(this.StateData.Consent.Iterator.TotalSteps, this.StateData.Consent.CurrentStep.StepIndex, 1);

				this._htmlMessage.Message.Text = this.StateData.Consent.CurrentStep.ContentHtml;
				this._htmlTitle.Message.Text = this.StateData.Consent.CurrentStep.Title;
			}
		}

		protected MvvmCross.Core.ViewModels.IMvxCommand DeclineStepCommand
		{ 
			get; 
			private set; 
		}
		protected MvvmCross.Core.ViewModels.IMvxCommand AcceptStepCommand
		{
			get;
			private set;
		}

		protected override Task<PageElementViewModel[]> CreateItemsAsync()
		{
			PageElementViewModel[] items = new PageElementViewModel[] 
			{
				new DividerPageElementViewModel { Height = 10f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageBackgroundColor },				
				this._htmlTitle,
				new DividerPageElementViewModel { Height = 20f, IndentationLevel = -1, BackgroundColor = RosStylingHelper.MessageBackgroundColor },
				this._htmlMessage
			};

			return Task.FromResult(items);
		}

		private Gandalf.ViewModels.Common.FooterViewModel CreateFooter(int steps)
		{
			var footerViewModel = Gandalf.ViewModels.Common.Factories.FooterViewModelFactory.CreateFooter(ColorStyles.Light);

			// Bottom bar with controls.
			footerViewModel.AddButton(ConsentButtonViewModelFactory.Create(ConsentStepState.Declined, this.DeclineStepCommand));
			// The paginator starts at index 0, and Consent_Change later moves it to the current
			// step's StepIndex.
			footerViewModel.AddPaginator(steps, 0);
			footerViewModel.AddButton(ConsentButtonViewModelFactory.Create(ConsentStepState.Accepted, this.AcceptStepCommand));

			return footerViewModel;
		}

		private void AcceptStep()
		{
			// Set accept state
			this.StateData.Consent.SubmitStatusForCurrentStep(ConsentStepState.Accepted);
		}

		private bool CanAcceptStep()
		{
			// Enabled when no scrolling is needed or the user has scrolled to the bottom; for
			// example, scrolling needed and not at the bottom gives false.
			return this.IsScrollNecesarry == false || this.IsScrollAtBottom;
		}

		private void DeclineStep()
		{
			// If it's a requested step, we need to show user a dialog
			if (this.StateData.Consent.CurrentStep.IsRequired)
			{
				this.ShowDeclineUserDialog();
			}
			else
			{
				// Else we can go ahead decline it and move to the next.
				this.StateData.Consent.SubmitStatusForCurrentStep(ConsentStepState.Declined); 
			}
		}

		private bool CanDeclineStep()
		{
			return this.IsScrollNecesarry == false || this.IsScrollAtBottom;
		}

		private void ShowDeclineUserDialog()
		{
			// Create user response from dialog
			bool stay = true;
			// stay starts true, and only the button labelled Yes sets it to false. The dismiss
			// handler therefore declines the step only after that button; No, or a dismissal where
			// neither command ran, keeps the user on the step.
			var yesButtonCommand = new MvxCommand(() => { stay = true; });
			var noButtonCommand = new MvxCommand(() => { stay = false; });
	
			Action<DialogViewModel> dismissAction = new Action<DialogViewModel>((dlg) => 
								{
									// If it's another reponse than staying on the last step, set new decline state 
									if (stay == false)
									{
										this.StateData.Consent.SubmitStatusForCurrentStep(ConsentStepState.Declined);
									}
								});

			List<DialogButtonViewModel> buttons = new List<DialogButtonViewModel>()
			{
				DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConsentPopupButtonNo, yesButtonCommand),
				DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConsentPopupButtonYes, noButtonCommand)
			};

            // Show dialog
            string message = this.ShowDeclineMessage();
			// The outcome is handled only in dismissAction.
			DialogViewModel.ShowDialog( Resources.Strings.ConsentPopupTitleAgreeToDecline, message, buttons, completionHandler: dismissAction);
		}

        private string ShowDeclineMessage()
        { 
            if (this.StateData.Consent.ConsentInfo.Origin == ConsentOrigin.New)
                return Resources.Strings.ConsentPopupBodyAgreeToDecline;
            else
                return Resources.Strings.ConsentPopupBodyAgreeToDecline;
        }
	}
}
