/*
 * Runs the consent flow for renewal and version states in two waits. First a dialog with a decline
 * button and a continue button blocks on one event until a button is pressed. Continue loads the
 * latest consent, opens the launch screen and blocks on a second event until UserConsentRegistered
 * or AbortConsentFlow stores a ConsentResponse and sets that event. Decline skips the screen and
 * returns NotSet after updating the consent badge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Common;
using Gandalf.Consent.States;
using Gandalf.Consent.ViewModels;
using Gandalf.ViewModels;
using Model;
using Model.Consent;
using ConsentState = Model.Consent.ConsentState;
using MvvmCross.Core.ViewModels;

namespace Gandalf.Consent
{
    using System.Threading;
    using System.Threading.Tasks;

    public class ConsentHandlerForRenew: IConsentHandler
    {
        #region Constants & Fields

        #region Debug
        
        private const String DebugPrefix = "#### ConsentHandlerForRenew: ";

        #endregion
        
        #endregion

        /// <summary>
        /// The consent manager holding the information
        /// </summary>
        private IConsentManager _consentManager;

        /// <summary>
        /// The handler shown at the start of the consent
        /// </summary>
        private ConsentDialogViewModel _dialog;

        public ConsentHandlerForRenew()
        {
            _dialog = new ConsentDialogViewModel();
        }
        
        /// <summary>
        /// This method handles the launch of the consent flow for existing consent given by the user
        /// </summary>
        public async Task<ConsentResult> HandleConsentNeededAsync(IConsentManager mgr, ConsentState state)
        {
            _consentManager = mgr;

            // ShowConsentUserDialog returns only after the user presses one of its two buttons;
            // true means continue.
            bool proceed = await ShowConsentUserDialog(state);

            _consentManager = mgr;

            try
            {
                if (proceed)
                {
                    // Clears a Set left from an earlier upload or abort made while nothing was
                    // waiting.
                    consentCloudHasResponseSignal.Reset();
                    ConsentInfo consentInfo = await mgr.GetLatestConsentAsync();
                    mgr.ConsentContextInstance = new ConsentContext(consentInfo);

                    NavigationHelper.ShowViewModel<ConsentLaunchViewModel>(new ConsentPageViewModelInitArguments { State = state });                                

                    await Task.Run(() => consentCloudHasResponseSignal.WaitOne());
                    
                    return ConsentResponse.ConsentResult;
                }

                // On decline there may be no stored response yet; SetConsentResult then builds one
                // from the context the manager holds, so the two reads below find a response.
                SetConsentResult(ConsentResult.NotSet);
                // A NotSet result sets the consent badge to 1.
                mgr.UpdateNotificationsCount(ConsentResponse.ConsentResult);
                return ConsentResponse.ConsentResult;
            }
            catch (Exception)
            {
                // The error dialog's button aborts through the manager, which calls
                // AbortConsentFlow on its current handler.
                Action<DialogViewModel> handler = (dlg) =>
                {
                    mgr.AbortConsentFlow();                    
                };

                DialogViewModel.ShowDialog(Resources.Strings.ConsentPopupErrorTitle, Resources.Strings.MyCyvezoCyveZoAssistEndedWithErrorText, float.NaN, DialogPlacement.NotSet, null, false, handler);
                
                return ConsentResult.NotSet;
            }
        }

        private ConsentResponse ConsentResponse { get; set; }

        /// <summary>
        /// Happens when the user proceeds on the dialog for renewal.
        /// </summary>
        public async Task<ConsentResult> UserConsentRegistered(IConsentManager mgr, ConsentResponse response)
        {
            // Given services map to ConsentedExistingToHearingCareProfessional, which
            // GiveConsentAsync sends with SubmitConsent; otherwise the result is
            // ConsentedExistingAsConsentNotGiven, which it sends with UpdateConsent.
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
                // The first failure returns the error to the screen and keeps the flow waiting;
                // once a failure has been recorded, a further failure releases the wait with that
                // error.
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
        

        #region Results

        private ConsentResult CreateConsentResultForExisting(ConsentResponse response)
        {
            ConsentResult result = ConsentResult.NotSet;

            if (response.IsServicesGivenByUser)
            {
                result = ConsentResult.ConsentedExistingToHearingCareProfessional;
            }
            else if (!response.IsServicesGivenByUser)
            {
                result = ConsentResult.ConsentedExistingAsConsentNotGiven;
            }

            return result;
        }

        #region Aborting

        /// <summary>
        /// Handles abort event in consent flow
        /// </summary>
        public void AbortConsentFlow(IConsentManager mgr)
        {
            // The fresh response replaces any earlier one, so the waiting call returns NotSet
            // rather than a stale result.
            ConsentResponse = new ConsentResponse(mgr.ConsentContextInstance);

            SetConsentResult(ConsentResult.NotSet);
            consentCloudHasResponseSignal.Set();
        }

        private void SetConsentResult(ConsentResult result)
        {
            // Creates a response when none exists, so callers such as the decline path can set a
            // result before any response was stored.
            if (ConsentResponse == null)
            {
                ConsentResponse = CreateConsentResponse();
            }

            if (ConsentResponse != null)
            {
                ConsentResponse.ConsentResult = result;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Creating consent response from API data and Consent flow results
        /// </summary>
        /// <returns>The created <see cref="ConsentResponse"/></returns>
        private ConsentResponse CreateConsentResponse()
        {
            // Reads the manager stored at the start of HandleConsentNeededAsync, so that call must
            // have run first.
            return new ConsentResponse(_consentManager.ConsentContextInstance);
        }

        #region User Dialog

        /// <summary>
        /// Released by the dialog buttons; it is kept apart from the cloud event so a button press
        /// cannot end the screen wait.
        /// </summary>
        private AutoResetEvent consentDialogResponseSignal = new AutoResetEvent(false);


        /// <summary>
        /// Set by UserConsentRegistered or AbortConsentFlow to end the wait on the launch screen.
        /// </summary>
        private AutoResetEvent consentCloudHasResponseSignal = new AutoResetEvent(false);

        private bool HasRetriedErrorOnce = false;

        /// <summary>
        /// Shows the consent dialog to the user with an unknown defined by context
        /// </summary>
        /// <returns>The user consent result as Task</returns>
        private async Task<bool> ShowConsentUserDialog(ConsentState state)
        {
            consentDialogResponseSignal.Reset();

            bool proceed = false;

            // The command writes the captured proceed before setting the event, so the read after
            // WaitOne sees the button's choice.
            MvxCommand proceedCmd = new MvxCommand(() =>
                        {
                            proceed = true;
                            consentDialogResponseSignal.Set();
                        });

            MvxCommand exitCmd = new MvxCommand(() =>
                        {
                            proceed = false;
                            consentDialogResponseSignal.Set();
                        });

            // Decline comes first and continue second; the continue label depends on the state.
            List<DialogButtonViewModel> commands = new List<DialogButtonViewModel>
            {
                //Declining the consent handling
                DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.ConsentPopupButtonNoThanks, exitCmd),

                //Accepting the consent handling
                DialogViewModelInitArguments.CreateDefaultButton(ShowContinueButtonText(state), proceedCmd)
            };
            String popupBody = ShowInfoMessage(state);
            DialogViewModel.ShowDialog(Resources.Strings.ConsentPopupTitleExpiredOrRenewal, popupBody, commands);

            // Blocks a pool thread until one of the two commands sets the event.
            await Task.Run(() => consentDialogResponseSignal.WaitOne());

            return proceed;
        }        

        /// <summary>
        /// VersionChange and Renewal have text; NewVersion and Renewing, which ConsentManager also
        /// routes here, get an empty body, and ShowContinueButtonText likewise gives them an empty
        /// label.
        /// </summary>
        private string ShowInfoMessage(ConsentState state)
        {
            if (state == ConsentState.VersionChange)
            {
                return Resources.Strings.ConsentPopupTitleExpiredOrRenewalBody2;
            }
            if (state == ConsentState.Renewal)
            {
                return Resources.Strings.ConsentPopupTitleExpiredOrRenewalBody;
            }
            return string.Empty;
        }

        private string ShowContinueButtonText(ConsentState state)
        {
            if (state == ConsentState.VersionChange)
            {
                return Resources.Strings.ConsentPopupButtonUpdate;
            }
            if (state == ConsentState.Renewal)
            {
                return Resources.Strings.ConsentPopupButtonRenew;
            }
            return string.Empty;
        }
        #endregion
    }
}
