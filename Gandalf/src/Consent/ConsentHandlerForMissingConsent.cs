/*
 * Runs the consent flow for a user with no valid consent: it loads the latest consent terms, opens
 * the consent launch screen, and waits on an event that UserConsentRegistered or AbortConsentFlow
 * sets after storing their ConsentResponse. When the wait ends, the result also sets the consent
 * badge count through the manager. Each abort raises a decline counter kept in user settings, and
 * the constructor reads that counter and a grace-handler index back from those settings. Upload
 * failures follow a two-strike rule: the first returns an error while the flow keeps waiting, and
 * a later one releases it.
 */
using System;
using Common;
using Gandalf.Consent.States;
using Gandalf.Consent.ViewModels;
using Gandalf.ViewModels;
using IConsentManager = Model.Consent.IConsentManager;
using Model;
using Model.Consent;
using ConsentState = Model.Consent.ConsentState;
using MvvmCross.Core.ViewModels;
using Persistence;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Gandalf.Consent
{
    public class ConsentHandlerForMissingConsent : IConsentHandler
    {
        private const String DebugPrefix = "#### ConsentHandlerForMissingConsent: ";

        private const string CurrentGraceHandlerIndexKey = "Gandalf.Consent.ConsentHandlerForMissingConsent.CurrentGraceHandlerIndexKey";
        private const string NumberOfConsentDeclinesKey = "settings.consent.numberofdeclines";
        /// <summary>
        /// Auto-reset: each Set releases one pending wait and clears itself.
        /// </summary>
        private readonly AutoResetEvent consentCloudHasResponseSignal = new AutoResetEvent(false);

        private int currentGraceHandlerIndex;
        private int currentConsentAbortCount;

        /// <summary>
        /// The grace interval handlers that will be checked when a HandleConsentNeeded is occuring.
        /// </summary>
        private IConsentGracePeriodHandler[] graceHandlers =
        {
            new CountBasedConsentGracePeriodHandler { NumberOfChecks = 2 },
            new IntervalBasedConsentGracePeriodHandler { Interval = TimeSpan.FromDays(14) }
        };

        /// <summary>
        /// Blocks type initialisation until the persistence singleton resolves, because the
        /// instance constructor reads settings from it straight away.
        /// </summary>
        static ConsentHandlerForMissingConsent()
        {
            Task<IPersistenceManager> task = Singleton.Get<IPersistenceManager>();
            task.Wait();
            PersistenceManager = task.Result;
        }

        public ConsentHandlerForMissingConsent()
        {
            int graceHandlerIndex = PersistenceManager.GetUserSettingAsInt(CurrentGraceHandlerIndexKey);
            // Math.Max clamps a negative stored value to 0, so a stored -1 becomes 0 and neither
            // counter starts below zero.
            currentGraceHandlerIndex = Math.Max(graceHandlerIndex, 0);
            int abortCount = PersistenceManager.GetUserSettingAsInt(NumberOfConsentDeclinesKey);
            currentConsentAbortCount = Math.Max(abortCount, 0);
        }

        private static IPersistenceManager PersistenceManager { get; }

        public bool ForceConsentHandling { get; set; }

        #region Presentation

        private bool HasRetriedErrorOnce = false;

        /// <summary>
        /// This method handles the launching of the process that asks the user to consent to the CyveZo Assist Terms. 
        /// </summary>
        public async Task<ConsentResult> HandleConsentNeededAsync(IConsentManager mgr, ConsentState state)
        {
            // HandleConsentNeededInternalAsync resolves Default to ViewModel, so this path opens
            // the launch screen.
            ConsentPresentationType presentation = ConsentPresentationType.Default;
            
            bool handleConsentNeeded = true;

            // Clears a Set left by an abort or upload that happened while nothing was waiting, so
            // the coming wait does not end at once.
            consentCloudHasResponseSignal.Reset();

            if (handleConsentNeeded)
                return await HandleConsentNeededInternalAsync(mgr, state, presentation);

            return ConsentResult.NotSet;
        }

        private IConsentGracePeriodHandler GetCurrentGraceHandler()
        {
            if (currentGraceHandlerIndex > graceHandlers.Length - 1) return null;
            return graceHandlers[currentGraceHandlerIndex];
        }

        private void IncrementCurrentGraceHandler()
        {
            currentGraceHandlerIndex++;

            PersistenceManager.SetUserSetting(CurrentGraceHandlerIndexKey, currentGraceHandlerIndex);
        }

        private void IncrementConsentAbortCount()
        {
            currentConsentAbortCount++;
            PersistenceManager.SetUserSetting(NumberOfConsentDeclinesKey, currentConsentAbortCount);
        }

        private async Task<ConsentResult> HandleConsentNeededInternalAsync(IConsentManager mgr, ConsentState state, ConsentPresentationType presentation)
        {
            try
            {

                presentation = ResolvePresentationType(presentation);

                ConsentInfo consentInfo = await mgr.GetLatestConsentAsync();
                mgr.ConsentContextInstance = new ConsentContext(consentInfo);

                switch (presentation)
                {
                    case ConsentPresentationType.ViewModel:
                        Gandalf.ViewModels.NavigationHelper.ShowViewModel<ConsentLaunchViewModel>(new ConsentPageViewModelInitArguments { State = state });
                        break;

                    // There is no navigation here, so the wait below ends only when
                    // UserConsentRegistered or AbortConsentFlow sets the event.
                    case ConsentPresentationType.Dialog:
                    default:
                        break;
                }

                // WaitOne blocks, so it runs on a pool thread; the caller's thread stays free
                // while the screen is shown.
                await Task.Run(() => consentCloudHasResponseSignal.WaitOne());
                // ConsentManager.UpdateNotificationsCount sets the consent badge to 1 for a NotSet
                // result, as after an abort, and to 0 for any other result.
                mgr.UpdateNotificationsCount(ConsentResponse.ConsentResult);
                return ConsentResponse.ConsentResult;
            }
            catch (Exception)
            {
                // Pressing the error dialog's button aborts through the manager, which calls
                // AbortConsentFlow on its current handler.
                Action<DialogViewModel> handler = (dlg) =>
                                                  {
                                                      mgr.AbortConsentFlow();
                                                  };

                
                DialogViewModel.ShowDialog(Resources.Strings.ConsentPopupErrorTitle, Resources.Strings.MyCyvezoCyveZoAssistEndedWithErrorText, float.NaN, DialogPlacement.NotSet, null, false, handler);
                
                SetConsentResult(ConsentResult.NotSet);
                // ConsentResponse can still be null when the failure came before any response was
                // stored, hence the fallback to NotSet.
                return ConsentResponse != null ? ConsentResponse.ConsentResult : ConsentResult.NotSet;
            }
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

        /// <summary>
        /// Happens when the user aborts the flow
        /// </summary>
        public void AbortConsentFlow(IConsentManager mgr)
        {
            ConsentResponse = new ConsentResponse(mgr.ConsentContextInstance);

            // The count is written to user settings at once, so the constructor of the next
            // instance reads it back.
            IncrementConsentAbortCount();

            SetConsentResult(ConsentResult.NotSet);

            consentCloudHasResponseSignal.Set();
        }

        private ConsentResponse ConsentResponse { get; set; }

        /// <summary>
        /// Happens when the user has given the consent response.
        /// </summary>
        public async Task<ConsentResult> UserConsentRegistered(IConsentManager mgr, ConsentResponse response)
        {
            // Maps the flag to ConsentedMissingAsConsentGiven or
            // ConsentedMissingAsConsentNotGiven; ConsentManager.GiveConsentAsync sends both with
            // SubmitConsent.
            response.ConsentResult = CreateConsentResultForMissing(response);
            ConsentResponse = response;

            


            try
            {
                await mgr.GiveConsentAsync(ConsentResponse);
                
                // Success releases the flow at once; the failure paths below decide whether to
                // release it.
                consentCloudHasResponseSignal.Set();
            }
            catch (WebException)
            {
                
                SetConsentResult(ConsentResult.ConnectionError);
                // The first failure returns the error to the screen and leaves the wait running
                // for another submit; once a failure has been recorded, any further failure also
                // releases the waiting flow with that error.
                if (HasRetriedErrorOnce)
                {
                    consentCloudHasResponseSignal.Set();
                }
                HasRetriedErrorOnce = true;

                return ConsentResponse.ConsentResult;
            }
            catch (Exception)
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

        #endregion

        #region Helpers

        /// <summary>
        /// Resolving the <see cref="ConsentPresentationType"/>
        /// </summary>
        /// <param name="requestedType">The requested type</param>
        /// <returns>The resolved <see cref="ConsentPresentationType"/></returns>
        private ConsentPresentationType ResolvePresentationType(ConsentPresentationType requestedType)
        {
            ConsentPresentationType resolvedPresentationType = requestedType;
            switch (requestedType)
            {
                // Only Default is rewritten; ViewModel and Dialog pass through unchanged.
                case ConsentPresentationType.Default:
                    resolvedPresentationType = ConsentPresentationType.ViewModel;
                    break;
            }

            return resolvedPresentationType;
        }


        /// <summary>
        /// Finding the correct consent result
        /// </summary>
        /// <param name="response">Consent response</param>
        /// <returns>correct consent result</returns>
        private ConsentResult CreateConsentResultForMissing(ConsentResponse response)
        {
            ConsentResult result = ConsentResult.NotSet;

            // Both values of the flag are covered, so NotSet is never returned.
            if (response.IsServicesGivenByUser)
            {
                result = ConsentResult.ConsentedMissingAsConsentGiven;
            }
            else if (!response.IsServicesGivenByUser)
            {
                result = ConsentResult.ConsentedMissingAsConsentNotGiven;
            }

            return result;
        }

        #endregion
    }
}
