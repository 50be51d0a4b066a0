/*
 * Runs the consent flow for an expired consent or one due for renewal. A Yes/No popup comes first;
 * if the user continues, the latest consent is fetched, stored as the manager's context and the
 * consent pages are shown. HandleConsentNeededAsync then waits on consentCloudHasResponseSignal
 * until UserConsentRegistered or AbortConsentFlow sets it, and returns the ConsentResult left in
 * ConsentResponse. The popup is awaited the same way through a second event, which its button
 * commands set. After a first failed submission UserConsentRegistered keeps the flow open, and it
 * releases the waiter on a success or on any later failure.
 */
using Common;
using Gandalf.Consent.States;
using Gandalf.Consent.ViewModels;
using Gandalf.ViewModels;
using Model;
using Model.Consent;
using ConsentState = Model.Consent.ConsentState;
using MvvmCross.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Gandalf.Consent
{
    public class ConsentHandlerForExpired: IConsentHandler
    {
        ConsentResponse ConsentResponse { get; set; }
        private const string DebugPrefix = "#### ConsentHandlerForExpired: ";
        private IConsentManager _consentManager;
        private ConsentState _state;
        private ConsentDialogViewModel _dialog;

        /// <summary>
        /// Set when the flow ends: after a successful submission, a failure following an earlier
        /// failure, or an abort. HandleConsentNeededAsync waits on it, and as an AutoResetEvent one
        /// Set releases one wait and then clears itself.
        /// </summary>
        AutoResetEvent consentCloudHasResponseSignal = new AutoResetEvent(false);
        AutoResetEvent consentDialogResponseSignal = new AutoResetEvent(false);
        /// <summary>
        /// Becomes true after the first failed submission and is never cleared in this class, so on
        /// this instance only the first failure leaves the consent pages waiting for another
        /// attempt.
        /// </summary>
        private bool HasRetriedErrorOnce = false;

        public ConsentHandlerForExpired()
        {
            _dialog = new ConsentDialogViewModel();
        }

        public async Task<ConsentResult> HandleConsentNeededAsync(IConsentManager mgr, ConsentState state)
        {
            //Show dialog box
            _consentManager = mgr;
            // _consentManager must be set before SetConsentResult can run, because
            // CreateConsentResponse reads its ConsentContextInstance.
            _state = state;
            bool proceed = await ShowConsentUserDialog(state);
            _consentManager = mgr;

            //If user chose to proceed, show the consent flow
            try
            {

                if (proceed)
                {
                    // Clears any Set left over from an earlier run, so the wait below ends only on
                    // a response to this flow.
                    consentCloudHasResponseSignal.Reset();
                    ConsentInfo consentInfo = await mgr.GetLatestConsentAsync();
                    mgr.ConsentContextInstance = new ConsentContext(consentInfo);
                    NavigationHelper.ShowViewModel<ConsentLaunchViewModel>(new ConsentPageViewModelInitArguments { State = state });

                    // The blocking WaitOne runs on a pool thread, so the caller's context is not
                    // held while the user goes through the pages.
                    await Task.Run(() =>
                    {
                        consentCloudHasResponseSignal.WaitOne();
                    });

                    // By now ConsentResponse has been stored by UserConsentRegistered or
                    // AbortConsentFlow, since both assign it before signalling.
                    return ConsentResponse.ConsentResult;
                }
                else
                {
                    // Declining the popup shows no pages; a ConsentResponse is created from the
                    // manager's current context if none exists and is marked GotConsentNo.
                    SetConsentResult(ConsentResult.GotConsentNo);
                    mgr.UpdateNotificationsCount(ConsentResponse.ConsentResult);
                    return ConsentResponse.ConsentResult;
                }
            }
            catch (Exception)
            {
                // The manager's AbortConsentFlow is called only after the error popup closes,
                // while the caller gets GotConsentNo right away.
                Action<DialogViewModel> handler = m => mgr.AbortConsentFlow();
                DialogViewModel.ShowDialog(Resources.Strings.ConsentPopupErrorTitle, Resources.Strings.MyResoundReSoundAssistEndedWithErrorText, float.NaN, completionHandler: handler);
                return ConsentResult.GotConsentNo;
            }
        }

        public async Task<ConsentResult> UserConsentRegistered(IConsentManager mgr, ConsentResponse response)
        {
            // The result is chosen from IsServicesGivenByUser before sending, so a successful
            // submission returns ExpirationReapproveServices or ExpirationDeclineServices.
            response.ConsentResult = CreateConsentResultForExisting(response);
            ConsentResponse = response;
            try
            {
                await mgr.GiveConsentAsync(ConsentResponse);
                consentCloudHasResponseSignal.Set();
            }
            catch (WebException)
            {
                // On a first failure NoCommunication is returned to the submitting page while
                // HandleConsentNeededAsync keeps waiting; a second failure also sets the signal,
                // so that wait ends with NoCommunication.
                SetConsentResult(ConsentResult.NoCommunication);
                if (HasRetriedErrorOnce)
                {
                    consentCloudHasResponseSignal.Set();
                }
                HasRetriedErrorOnce = true;
                return ConsentResponse.ConsentResult;
            }
            catch (Exception)
            {
                // Same two-step handling as above, with ConsentFailure for any other exception.
                SetConsentResult(ConsentResult.ConsentFailure);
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
        /// Maps the user's services choice to an expiration result: true gives
        /// ExpirationReapproveServices, false gives ExpirationDeclineServices.
        /// </summary>
        private ConsentResult CreateConsentResultForExisting(ConsentResponse response)
        {
            ConsentResult result = ConsentResult.GotConsentNo;

            if (response.IsServicesGivenByUser)
            {
                result = ConsentResult.ExpirationReapproveServices;
            }
            else if (!response.IsServicesGivenByUser)
            {
                result = ConsentResult.ExpirationDeclineServices;
            }

            return result;
        }

        /// <summary>
        /// Replaces any existing response with a fresh one from the manager's context and marks it
        /// GotConsentNo. It then releases the waiting HandleConsentNeededAsync, which returns
        /// GotConsentNo.
        /// </summary>
        public void AbortConsentFlow(IConsentManager mgr)
        {
            ConsentResponse = new ConsentResponse(mgr.ConsentContextInstance);
            SetConsentResult(ConsentResult.GotConsentNo);
            consentCloudHasResponseSignal.Set();
        }

        /// <summary>
        /// Creates ConsentResponse when none exists yet, as on the declined-popup path, where
        /// UserConsentRegistered never ran.
        /// </summary>
        private void SetConsentResult(ConsentResult result)
        {
            if (ConsentResponse == null)
            {
                ConsentResponse = CreateConsentResponse();
            }

            if (ConsentResponse != null)
            {
                ConsentResponse.ConsentResult = result;
            }
        }

        ConsentResponse CreateConsentResponse()
        {
            return new ConsentResponse(_consentManager.ConsentContextInstance);
        }

        /// <summary>
        /// Shows the popup and waits for one of its two buttons. Each command writes the choice to
        /// proceed before setting the event, so the read after the wait sees that choice.
        /// </summary>
        async Task<bool> ShowConsentUserDialog(ConsentState state)
        {
            consentDialogResponseSignal.Reset();

            bool proceed = false;
            MvxCommand proceedCmd = new MvxCommand(() => { proceed = true; consentDialogResponseSignal.Set(); });
            MvxCommand exitCmd = new MvxCommand(() => { proceed = false; consentDialogResponseSignal.Set(); });

            List<DialogButtonViewModel> commands = new List<DialogButtonViewModel>
            {
                DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConsentPopupButtonNoThanks , exitCmd, true),
                DialogViewModelInitArguments.CreateDefaultButton(ShowContinueButtonText(state), proceedCmd, true)
            };

            // Body and continue-button text both follow state: ConsentUpdateNeeded gives the
            // update texts, ConsentRenewalNeeded the renew texts, and any other state an empty
            // string.
            string popupBody = ShowInfoMessage(state);

            DialogViewModel.ShowDialog(Resources.Strings.ConsentPopupTitleExpiredOrRenewal, popupBody, commands);

            await Task.Run(() =>
            {
                consentDialogResponseSignal.WaitOne();
            });

            return proceed;
        }

        private string ShowInfoMessage(ConsentState state)
        {
            if (state == ConsentState.ConsentUpdateNeeded)
            {
                return Resources.Strings.ConsentPopupTitleExpiredOrRenewalBody2;
            }
            else if(state == ConsentState.ConsentRenewalNeeded)
            {
                return Resources.Strings.ConsentPopupTitleExpiredOrRenewalBody;
            }

            return string.Empty;
        }

        private string ShowContinueButtonText(ConsentState state)
        {
            if (state == ConsentState.ConsentUpdateNeeded)
            {
                return Resources.Strings.ConsentPopupButtonUpdate;
            }
            else if (state == ConsentState.ConsentRenewalNeeded)
            {
                return Resources.Strings.ConsentPopupButtonRenew;
            }

            return string.Empty;
        }
    }
}
