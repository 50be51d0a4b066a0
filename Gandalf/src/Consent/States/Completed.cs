/*
 * Final consent state. A step submitted here advances the iterator, shows the wait dialog, builds
 * a response from the context and persists it through the consent manager. Error results switch
 * the context to the failed state. Any other result turns the already open dialog into a success
 * message, and closing that message moves the context to Done and exits.
 */
using System;
using System.Collections.Generic;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Model;
using Model.Consent;
using MvvmCross.Platform;
using Resources;
using GlobalStrings = Resources.Strings;

namespace Gandalf.Consent.States
{
	public class Completed : ConsentState
    {
		public Completed(ConsentContext consentContext) : base(consentContext)
        {
        }

		/// <summary>
		/// The method is async void, so the context's SubmitStatusForCurrentStep returns before the
		/// consent has been persisted.
		/// </summary>
		public async override void StepState(ConsentStepState state)
		{
			_consentContext.Iterator.MoveNext(state);
			await _consentContext.ShowConsentProgressDialog();

			ConsentResponse response = CreateConsentResponse();
			ConsentResult result = await _consentManager.PersistUserConsent(response);

			HandleConsentResult(result, response);
		}

		private void HandleConsentResult(ConsentResult result, ConsentResponse response)
		{
			_consentContext.ConsentResult = result;
			
			// Only these three results go to the failed state. Every other value, including any
			// not named here, is handled as success.
			switch(result)
			{
				case ConsentResult.CloudAccessError:
				case ConsentResult.ServiceError:
				case ConsentResult.ClientError:
					_consentContext.ChangeState(_consentContext.Failed);
					break;

				default:
             		ShowConsentSuccessResultDialog(response);
					break;
			}
		}
		private void ShowConsentSuccessResultDialog(ConsentResponse response)
		{
			var title_message = ConsentStatusMessages.CompletedTitleAndMessage(response);

			var commands = new List<DialogButtonViewModel>()
            {
                DialogViewModelInitArguments.CreateDefaultButton(GlobalStrings.ConsentPopupButtonOK, isCloseButton: true),
            };

			// Runs after the dialog's close button has run its own command and closed the dialog.
			// It switches to Done first, so the Exit call reaches Done's Exit rather than this
			// state's.
			Action<DialogViewModel> HandleSuccesResult =
(dlg) =>
{
	_consentContext.ChangeState(_consentContext.Done);
	_consentContext.Exit();
};

			_consentContext.ConsentDialog.BuildSuccesResponse(title_message.Item1, title_message.Item2, commands, HandleSuccesResult);

		}

    }
}
