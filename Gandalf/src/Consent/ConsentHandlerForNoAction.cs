/*
 * Handles consent states that need no screen: both result methods hand back an already completed
 * task through a TaskCompletionSource, and aborting does nothing because no wait is ever started.
 */
using System.Threading.Tasks;
using Common;
using Model;
using Model.Consent;
using Persistence;

namespace Gandalf.Consent
{
    public class ConsentHandlerForNoAction : IConsentHandler
    {
        private static IPersistenceManager PersistenceManager { get; }

        static ConsentHandlerForNoAction()
        {
            Task<IPersistenceManager> task = Singleton.Get<IPersistenceManager>();
            task.Wait();
            PersistenceManager = task.Result;
        }


        public void AbortConsentFlow(IConsentManager mgr)
        {
            
        }

        public Task<ConsentResult> HandleConsentNeededAsync(IConsentManager mgr, ConsentState state)
        {
            ConsentResult result = ConsentResult.NotSet;
            
            TaskCompletionSource<ConsentResult> tsc = new TaskCompletionSource<ConsentResult>();

            // Maps the state straight to a result: RenewedAsConsentNotGiven gives
            // ConsentedMissingAsConsentNotGiven, and OutDatedOrNoConsent or any other state gives
            // NotSet.
            if (state == ConsentState.ConsentedExistingAsConsentNotGiven)
                result = ConsentResult.ConsentedExistingAsConsentNotGiven;
            else if (state == ConsentState.RenewedAsConsentNotGiven)
                result = ConsentResult.ConsentedMissingAsConsentNotGiven;
            else if (state == ConsentState.OutDatedOrNoConsent)
                result = ConsentResult.NotSet;
                

            // ConsentManager.RequestConsentAsync checks for this handler type, and a NotSet or
            // ConsentedExistingAsConsentNotGiven result from it can trigger one registration
            // retry.
            tsc.SetResult(result);
            return tsc.Task;
        }

        public Task<ConsentResult> UserConsentRegistered(IConsentManager mgr, ConsentResponse context)
        {
            TaskCompletionSource<ConsentResult> tsc = new TaskCompletionSource<ConsentResult>();

            // Echoes the result already on the response; a null response yields NotSet.
            if (context != null)
            {
                tsc.SetResult(context.ConsentResult);
            }
            else
            {
                tsc.SetResult(ConsentResult.NotSet);
            }
            
            return tsc.Task;
        }
    }
}
