/*
 * Runs the consent flow for a user who already has an agreement: it loads that user's current
 * consent, opens the consent launch screen and then waits on an event until the screen reports
 * back. UserConsentRegistered uploads the user's choice and releases the wait, and
 * AbortConsentFlow releases it with a NotSet result. Both go through the ConsentResponse property,
 * which the waiting call reads once the event fires. The first failed upload returns an error
 * result without releasing the wait, so the screen can submit again.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Gandalf.Consent.States;
using Gandalf.Consent.ViewModels;
using Gandalf.ViewModels;
using Model;
using Model.Consent;
using ConsentState = Model.Consent.ConsentState;
using MvvmCross.Core.ViewModels;
using Persistence;

namespace Gandalf.Consent
{
    public class ConsentHandlerForExistingAgreement : IConsentHandler
    {
        private const String DebugPrefix = "#### ConsentHandlerForExistingAgreement: ";
        /// <summary>
        /// Starts unsignalled; being auto-reset, one Set releases one waiter and then clears
        /// itself.
        /// </summary>
        private readonly AutoResetEvent consentCloudHasResponseSignal = new AutoResetEvent(false);

        private bool HasRetriedErrorOnce = false;

        static ConsentHandlerForExistingAgreement()
        {
        }
        
       

        /// <summary>
        /// This method handles the launch of the consent flow for existing consent given by the user
        /// </summary>
        public async Task<ConsentResult> HandleConsentNeededAsync(IConsentManager mgr, ConsentState state)
        {
            try
            {
                // Clears any Set left from an earlier abort or upload that happened while nothing
                // was waiting, so the wait below does not end at once.
                consentCloudHasResponseSignal.Reset();
                ConsentInfo consentInfo = await mgr.GetUserConsentAsync();
                mgr.ConsentContextInstance = new ConsentContext(consentInfo);

                NavigationHelper.ShowViewModel<ConsentLaunchViewModel>(new ConsentPageViewModelInitArguments { State = state });

                // WaitOne blocks, so it runs on a thread-pool thread to keep the caller's thread
                // free while the screen is open.
                await Task.Run(() => consentCloudHasResponseSignal.WaitOne());

                // Whichever of UserConsentRegistered or AbortConsentFlow set the event assigned
                // ConsentResponse just before, so this reads that call's result.
                return ConsentResponse.ConsentResult;
            }
            catch (Exception)
            {
                Action<DialogViewModel> handler = (dlg) =>
                {
                    mgr.AbortConsentFlow();
                };

                
                DialogViewModel.ShowDialog(Resources.Strings.ConsentPopupErrorTitle, Resources.Strings.MyCyvezoCyveZoAssistEndedWithErrorText, 
                    float.NaN, DialogPlacement.NotSet, null, false, handler);
                
                return ConsentResult.NotSet;
            }
        }

        private ConsentResponse ConsentResponse { get; set; }

        /// <summary>
        /// This method handles the flow after the user has pressed the continue button on the <see cref="ConsentConfirmationViewModel"/> screen
        /// </summary>
        /// <param name="mgr">The consent manager</param>
        /// <param name="response">The consent context</param>
        /// <returns>ConsentResult</returns>
        public async Task<ConsentResult> UserConsentRegistered(IConsentManager mgr, ConsentResponse response)
        {            
            // map till consent context
            response.ConsentResult = CreateConsentResultForExisting(response);
                        
            ConsentResponse = response;

            try
            {
                await mgr.GiveConsentAsync(ConsentResponse);
                consentCloudHasResponseSignal.Set();
            }
            catch (WebException e)
            {
                
                SetConsentResult(ConsentResult.ConnectionError);
                // On the first failure the error result goes back to the screen but the event
                // stays unset, so HandleConsentNeededAsync keeps waiting for another attempt; once
                // a failure is recorded, a further failure releases the wait with the error.
                if (HasRetriedErrorOnce)
                {
                    consentCloudHasResponseSignal.Set();
                }
                HasRetriedErrorOnce = true;

                return ConsentResponse.ConsentResult;
            }
            catch (Exception e)
            {
                SetConsentResult(ConsentResult.Error);
                if (HasRetriedErrorOnce)
                {
                    consentCloudHasResponseSignal.Set();
                }
                HasRetriedErrorOnce = true;

                return ConsentResponse.ConsentResult;
            }

            return ConsentResponse.ConsentResult;
        }

        /// <summary>
        /// Change the result of current event
        /// </summary>
        /// <param name="result">New result</param>
        private void SetConsentResult(ConsentResult result)
        {
            if (ConsentResponse != null)
            {
                ConsentResponse.ConsentResult = result;
            }
        }

        private ConsentResult CreateConsentResultForExisting(ConsentResponse response)
        {
            ConsentResult result = ConsentResult.NotSet;

            // The two branches cover both values of the flag, so NotSet never comes back: true
            // gives ConsentedExistingAsConsentGiven, false gives
            // ConsentedExistingAsConsentNotGiven.
            if (response.IsServicesGivenByUser)
            {
                result = ConsentResult.ConsentedExistingAsConsentGiven;
            }
            else if (!response.IsServicesGivenByUser)
            {
                result = ConsentResult.ConsentedExistingAsConsentNotGiven;
            }

            return result;
        }

        /// <summary>
        /// Handles cancel or close event
        /// </summary>
        public void AbortConsentFlow(IConsentManager mgr)
        {
            // The response is replaced before the signal is set, so the waiting thread reads the
            // new NotSet response.
            ConsentResponse = new ConsentResponse(mgr.ConsentContextInstance);
            SetConsentResult(ConsentResult.NotSet);
            consentCloudHasResponseSignal.Set();
        }
    }
}
