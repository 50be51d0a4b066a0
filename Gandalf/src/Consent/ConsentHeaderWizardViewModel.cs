/*
 * Wizard header for the consent steps. It updates one step's displayed state and makes that step
 * current, from either a checkbox record or an explicit state and index.
 */
using System.Collections.Generic;
using System.Linq;
using Gandalf.ViewModels.Common;
using Model;
using Model.Consent;

namespace Gandalf.Consent
{
	public class ConsentHeaderWizardViewModel : WizardStatusViewModel
	{
		public ConsentHeaderWizardViewModel(List<WizardStepViewModel> steps, bool showProgressBar = true) : base(steps, showProgressBar)
		{

		}

		public void SetState(ConsentCheckboxInfo checkbox)
		{
            if (checkbox == null) return;

            // ElementAt throws for an index outside Steps. Only a step that is not a
            // ConsentWizardStepViewModel is skipped silently, and in that case CurrentStep is left
            // unchanged.
            var step = Steps.ElementAt(checkbox.StepIndex) as ConsentWizardStepViewModel;

            if (step == null) return;

            step.UpdateStepState(checkbox.StepState);
            CurrentStep = checkbox.StepIndex;
		}

        public void SetCurrentState(ConsentStepState state, int step)
        {
            var viewModel = Steps.ElementAt(step) as ConsentWizardStepViewModel;
            if (viewModel == null) return;

            viewModel.UpdateStepState(state);
            CurrentStep = step;
        }
	}
}
