/*
 * Runs the consent flow for a withdrawn consent with no registration. It fetches the latest
 * consent, stores it as the manager's context, shows the consent pages and waits on an event until
 * UserConsentRegistered or AbortConsentFlow sets it. It then passes the result to the manager's
 * notification count and returns it. Each abort increments a decline counter kept as a persisted
 * user setting, which is read back whenever an instance is created. Submission failures follow a
 * retry-once pattern: the first keeps the pages waiting, and a later one ends the wait.
 */
using Common;
using Gandalf.Consent.States;
using Gandalf.Consent.ViewModels;
using Gandalf.ViewModels;
using Model;
using Model.Consent;
using ConsentState = Model.Consent.ConsentState;
using Persistence;
using MvvmCross.Core.ViewModels;
using System;
using System.Threading;
using System.Net;
using System.Threading.Tasks;

namespace Gandalf.Consent
{
    public class ConsentHandlerForWithdrawnNoRegistration: IConsentHandler
    {
        private static readonly IPersistenceManager PersistenceManager;
        private const string DebugPrefix = "#### ConsentHandlerForWithdrawnNoRegistration: ";

        /// <summary>
        /// Resolves the persistence manager once for the type, blocking until the Singleton lookup
        /// task finishes.
        /// </summary>
        static ConsentHandlerForWithdrawnNoRegistration()
        {
            var task = Singleton.Get<IPersistenceManager>();
            task.Wait();
            PersistenceManager = task.Result;
        }

        ConsentResponse ConsentResponse { get; set; }
        int currentConsentAbortCount;
        AutoResetEvent consentCloudHasResponseSignal = new AutoResetEvent(false);
        private bool HasRetriedErrorOnce = false;

        public ConsentHandlerForWithdrawnNoRegistration()
        {
            // A negative stored count is clamped to 0; for example, -1 is read as 0, so the first
            // abort stores 1.
            var count = PersistenceManager.GetUserSettingAsInt("settings.consent.numberofdeclines");
            currentConsentAbortCount = Math.Max(count, 0);
        }

        /// <summary>
        /// Updates the in-memory count and writes it back, so the next instance starts from the new
        /// total.
        /// </summary>
        void IncrementConsentAbortCount()
        {
            currentConsentAbortCount++;

            PersistenceManager.SetUserSetting("settings.consent.numberofdeclines", currentConsentAbortCount);
        }

        public async Task<ConsentResult> HandleConsentNeededAsync(IConsentManager mgr, ConsentState state)
        {
            // Reset the signal
            consentCloudHasResponseSignal.Reset();

            // Do the handling
            return await HandleConsentNeededInternalAsync(mgr, state);
        }

        async Task<ConsentResult> HandleConsentNeededInternalAsync(IConsentManager mgr, ConsentState state)
        {
            try
            {
                ConsentInfo consentInfo = await mgr.GetLatestConsentAsync();
                mgr.ConsentContextInstance = new ConsentContext(consentInfo);
                NavigationHelper.ShowViewModel<ConsentLaunchViewModel>(new ConsentPageViewModelInitArguments { State = state });

                // Blocks a pool thread rather than the caller until the flow signals its end.
                await Task.Run(() =>
                {
                    consentCloudHasResponseSignal.WaitOne();
                });

                // ConsentResponse has been stored by UserConsentRegistered or AbortConsentFlow
                // before they signalled.
                mgr.UpdateNotificationsCount(ConsentResponse.ConsentResult);
                return ConsentResponse.ConsentResult;
            }
            catch(Exception)
            {
                Action<DialogViewModel> handler = m => mgr.AbortConsentFlow();
                DialogViewModel.ShowDialog(Resources.Strings.ConsentPopupErrorTitle, Resources.Strings.MyResoundReSoundAssistEndedWithErrorText, float.NaN, completionHandler: handler);
                // Here SetConsentResult only changes an existing response, so when none exists the
                // null check below falls back to GotConsentNo.
                SetConsentResult(ConsentResult.GotConsentNo);
                return ConsentResponse != null ? ConsentResponse.ConsentResult : ConsentResult.GotConsentNo;
            }
        }

        void SetConsentResult(ConsentResult result)
        {
            if (ConsentResponse != null)
            {
                ConsentResponse.ConsentResult = result;
            }
        }

        /// <summary>
        /// Counts the abort as a decline, marks a fresh response GotConsentNo and releases the
        /// waiter.
        /// </summary>
        public void AbortConsentFlow(IConsentManager mgr)
        {
            ConsentResponse = new ConsentResponse(mgr.ConsentContextInstance);
            IncrementConsentAbortCount();
            SetConsentResult(ConsentResult.GotConsentNo);
            consentCloudHasResponseSignal.Set();
        }

        public async Task<ConsentResult> UserConsentRegistered(IConsentManager mgr, ConsentResponse response)
        {
            // Chooses WithoutRegistrationApproveServices or WithoutRegistrationDeclineServices
            // from IsServicesGivenByUser before sending.
            response.ConsentResult = CreateConsentResultForMissing(response);
            ConsentResponse = response;
            try
            {
                await mgr.GiveConsentAsync(ConsentResponse);
                consentCloudHasResponseSignal.Set();
            }
            catch (WebException)
            {
                // A first failure returns NoCommunication but leaves the pages waiting; once
                // HasRetriedErrorOnce is true, a failure also ends the flow with that result.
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
                // Same handling as above, with ConsentFailure for any other exception.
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

        private ConsentResult CreateConsentResultForMissing(ConsentResponse response)
        {
            ConsentResult result = ConsentResult.GotConsentNo;

            if (response.IsServicesGivenByUser)
            {
                result = ConsentResult.WithoutRegistrationApproveServices;
            }
            else if (!response.IsServicesGivenByUser)
            {
                result = ConsentResult.WithoutRegistrationDeclineServices;
            }

            return result;
        }
    }
}
