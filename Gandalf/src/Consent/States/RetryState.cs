/*
 * Consent state that shows the progress dialog, saves the user's consent again, and then moves to
 * Failed or Done depending on the result.
 */
using Gandalf.ViewModels;
using Model.Consent;

namespace Gandalf.Consent.States
{
    public class RetryState : ConsentState
    {
        public RetryState(ConsentContext consentContext) : base(consentContext)
        {
        }

        public override void Exit()
        {
        }

        /// <summary>
        /// Enter returns to its caller at the first await, so the change to Failed or Done happens
        /// later, once the save completes.
        /// </summary>
        public async override void Enter()
        {
            await _consentContext.ShowConsentProgressDialog();

            var response = CreateConsentResponse();

            var success = await _consentManager.PersistUserConsent(response);

            HandleConsentResult(success);
        }

        private void HandleConsentResult(ConsentResult result)
        {
            // The result is stored on the context before the state change so that
            // FailedState.Enter can pick its error texts from it.
            _consentContext.ConsentResult = result;

            // As after the first save: the error results go to Failed, every other result is done.
            switch (result)
            {
                case ConsentResult.CloudAccessError:
                case ConsentResult.ServiceError:
                case ConsentResult.ClientError:
                case ConsentResult.NoCloudAccess:
                case ConsentResult.NoNetworkConnection:
                    _consentContext.ChangeState(_consentContext.Failed);
                    break;
                default:
                    _consentContext.ChangeState(_consentContext.Done);
                    break;
            }
        }
    }
}
