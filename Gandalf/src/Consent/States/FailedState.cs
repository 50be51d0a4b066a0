/*
 * Consent state that shows an error dialog built from the ConsentResult stored on the context. The
 * first dialog shown by an instance offers Cancel and Retry, and Retry moves the context to its
 * retry state. Later dialogs from the same instance offer only OK, which aborts the consent flow
 * like Cancel. The close action closes the dialog and moves the context to Done.
 */
using Model.Consent;
using Gandalf.ViewModels;
using MvvmCross.Core.ViewModels;
using Resources;
using System;
using System.Collections.Generic;

namespace Gandalf.Consent.States
{
    public class FailedState : ConsentState
    {
        public FailedState(ConsentContext consentContext) : base(consentContext)
        {
            // Starts true so the first dialog from this instance offers a retry; nothing sets it
            // back to true.
            IsFirstError = true;
            RetryCommand = new MvxCommand(Retry);
            CancelCommand = new MvxCommand(Cancel);
        }
        private MvxCommand RetryCommand { get; set; }

        private MvxCommand CancelCommand { get; set; }

        private bool IsFirstError { get; set; }

        public override void Enter()
        {
            ShowConsentErrorResultDialog(_consentContext.ConsentResult);
        }

        private void SetFirstTimeError()
        {
            IsFirstError = false;
        }

        private void Retry()
        {
            _consentContext.ChangeState(_consentContext.Retry);
        }

        private void Cancel()
        {
            _consentManager.AbortConsentFlow();
        }

        private void ShowConsentErrorResultDialog(ConsentResult result)
        {
            var titleAndMessage = ConsentStatusMessages.FailedTitleAndMessage(result, IsFirstError);

            var commands = FailedStateCommands();

            // Texts and buttons are built while IsFirstError is still true, and only then is it
            // cleared, so the second-error variant appears from the next Enter onwards.
            SetFirstTimeError();

            _consentContext.ConsentDialog.BuildSuccesResponse(
                                    titleAndMessage.Item1,
                                    titleAndMessage.Item2,
                                    commands,
                                    CloseDialogAndSetToDone());
        }

        private Action<DialogViewModel> CloseDialogAndSetToDone()
        {
            return new Action<DialogViewModel>((dlg) =>
            {
                _consentContext.ConsentDialog.Close();
                _consentContext.ChangeState(_consentContext.Done);
            });
        }

        private List<DialogButtonViewModel> FailedStateCommands()
        {
            List<DialogButtonViewModel> commands = new List<DialogButtonViewModel>();
            if (IsFirstError)
            {
                commands = new List<DialogButtonViewModel>()
                {
                    DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonCancel,CancelCommand, true),
                    DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonRetry,RetryCommand, false),
                };
            }
            else
            {
                commands = new List<DialogButtonViewModel>()
                {
                    DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonOK,CancelCommand, true),
                };
            }

            return commands;
        }
    }
}
