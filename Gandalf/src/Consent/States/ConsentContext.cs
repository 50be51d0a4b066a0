/*
 * Holds one consent session: the consent info, a step iterator, one shared dialog and a single
 * instance of each state, starting in the in-progress state. Callers pass each step decision to
 * SubmitStatusForCurrentStep, which forwards it to whichever state is current. States move the
 * session forward by calling ChangeState on each other's shared instances. Each ChangeState enters
 * the new state and then raises Change with it, and the dialog object is replaced once when the
 * progress dialog is first shown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Gandalf.Consent.ViewModels;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Model;
using Model.Consent;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.Consent.States
{
	public class ConsentContext : IConsentContext
    {
		public readonly ConsentState InStepProgress;
		public readonly ConsentState Completed;
		public readonly ConsentState Done;
		public readonly ConsentState Failed;
		public readonly ConsentState Retry;

		private readonly ConsentInfo _consentInfo;
		private readonly IStateIterator _stateIterator;
		private ConsentState _consentState;
		private ConsentDialogViewModel _dialog;
		/// <summary>
		/// Only ever set to true here. After the first progress dialog, later calls rewrite the
		/// existing dialog instead of opening a new one.
		/// </summary>
		private bool isConsentDialogOpen = false;

		public event EventHandler<IConsentState> Change;

		public ConsentContext(ConsentInfo consentInfo)
		{
			_consentInfo = consentInfo;
			// The iterator must exist before the states are built, because the InStepProgress
			// constructor already calls Iterator.MoveNext.
			_stateIterator = new StateIterator(this);
			_dialog = new ConsentDialogViewModel();

			InStepProgress = new InStepProgress(this);
			Completed = new Completed(this);
			Done = new Done(this);
			Failed = new FailedState(this);
			Retry = new RetryState(this);

			_consentState = InStepProgress;
		}

		public ConsentCheckboxInfo CurrentStep { get; private set; }
		public ConsentInfo ConsentInfo => _consentInfo;
		public IStateIterator Iterator => _stateIterator;
		public IConsentState ConsentState => _consentState;
		public ConsentResult ConsentResult { get; set; }

		public void SubmitStatusForCurrentStep(ConsentStepState state)
		{
			_consentState.StepState(state);
		}

		public void SetCurrentStep(ConsentCheckboxInfo newStep)
		{
			CurrentStep = newStep;
		}

		public ConsentCheckboxInfo PreviousStep
		{
			get
			{
				int currentIndex = GetIndex(CurrentStep);

				// The first checkbox has no predecessor, so it is its own previous step.
				// Otherwise, for checkbox index 2 the entry at position 1 of Iterator.ConsentSteps
				// is returned, so both sequences must share one order.
				if (currentIndex == 0) return CurrentStep;

				return Iterator.ConsentSteps.ElementAtOrDefault(currentIndex - 1).Key;
			}
		}

		public void ChangeState(ConsentState state)
		{
			// The field is assigned before Enter, so Enter and the Change handlers both see the
			// new state as current.
			_consentState = state;
			_consentState.Enter();
			Change?.Invoke(this, state);
		}

		public void Exit()
		{
			_consentState.Exit();
		}

		private int GetIndex(ConsentCheckboxInfo item)
		{
			return _consentInfo.Checkboxes.IndexOf(item);
		}

		public async Task ShowConsentProgressDialog()
		{
			var commands = new System.Collections.Generic.List<DialogButtonViewModel>()
			{
				DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonOK, null, isCloseButton: true),
			};
			// The first call opens the wait dialog and keeps the instance it returns. Later calls
			// reset that same dialog to the wait title, body and OK button, with the spinner shown
			// and no finish handler.
			if(!isConsentDialogOpen)
			{
				isConsentDialogOpen = true;
				_dialog = await _dialog.ShowProgressDialog(Strings.ConsentPopupTitlePleaseWait, Strings.ConsentPopupBodyPleaseWait, commands);
			} else {
				_dialog.BuildSuccesResponse(Strings.ConsentPopupTitlePleaseWait, Strings.ConsentPopupBodyPleaseWait, commands, null, showSpinner: true);
			}
		}
		public ConsentDialogViewModel ConsentDialog => _dialog;
	}
}
