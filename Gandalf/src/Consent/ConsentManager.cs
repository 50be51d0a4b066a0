using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cloud;
using Common;
using Gandalf.Classes;
using Gandalf.Consent.Proxy;
using Gandalf.Consent.ViewModels;
using Gandalf.ViewModels;
using Model;
using Model.Consent;
using Nito.AsyncEx;
using MvvmCross.Platform;
using Persistence;

namespace Gandalf.Consent
{
    /// <summary>
    /// Central entry point for consent. It keeps a map from ConsentState to IConsentHandler and
    /// remembers the handler last used, so later calls such as PersistUserConsent and
    /// AbortConsentFlow go to the handler that started the current flow.
    /// </summary>
    public class ConsentManager : IManager, IConsentManager
    {
        #region Debug
        
        private const String DebugPrefix = "#### ConsentManager: ";

        #endregion

        #region Private Constants & Fields

        
        private readonly Dictionary<ConsentState, IConsentHandler> consentHandlers = new Dictionary<ConsentState, IConsentHandler>();
        
        /// <summary>
        /// Serialises RequestConsentAsync so that only one handler flow awaits the user at a time.
        /// </summary>
        private readonly AsyncLock requestConsentLock = new AsyncLock();

        /// <summary>
        /// Fix for case where consentstate unhandled the first time the app started enabling the syncing
        /// </summary>
        private bool registerAppSyncOnUnhandledResultNotDoneBefore;
        
        private IHearingModel hearingModel;

        /// <summary>
        /// PersistenceManger
        ///   like all manager objects, don't allow synchronous consumption of Get
        /// </summary>
        private IPersistenceManager persistenceManager;

        /// <summary>
        /// Handler that is used to consent to the CyveZo Assist Terms
        /// </summary>
        private IConsentHandler handler;

        #endregion

        /// <summary>
        /// Each state the cloud or the app can ask consent for goes to the handler of its kind:
        /// missing consent, an existing agreement to review or change, renewal or a new version,
        /// expiry or an update, withdrawal, and the states that need no screen.
        /// </summary>
        public ConsentManager(IPersistenceManager persistenceManager, IHearingModel hearingModel)
        {
            this.persistenceManager = persistenceManager;
            this.hearingModel = hearingModel;
            registerAppSyncOnUnhandledResultNotDoneBefore = true;

            RegisterConsentHandlerForStates(new ConsentHandlerForMissingConsent(), new[] { ConsentState.NotSet, ConsentState.Mandatory, ConsentState.ReAsk, ConsentState.LocalAdhoc });
            RegisterConsentHandlerForStates(new ConsentHandlerForExistingAgreement(), new[] { ConsentState.Change });
            RegisterConsentHandlerForStates(new ConsentHandlerForRenew(), new[] { ConsentState.NewVersion, ConsentState.VersionChange, ConsentState.Renewal, ConsentState.Renewing });
            RegisterConsentHandlerForStates(new ConsentHandlerForExpired(), new[] { ConsentState.Expired, ConsentState.ConsentUpdateNeeded, ConsentState.ConsentRenewalNeeded });
            RegisterConsentHandlerForStates(new ConsentHandlerForWithdrawnNoRegistration(), new[] { ConsentState.Logoff });
            RegisterConsentHandlerForStates(new ConsentHandlerForNoAction(), new[] { ConsentState.OutDatedOrNoConsent, ConsentState.ConsentedExistingAsConsentNotGiven, ConsentState.RenewedAsConsentNotGiven });
        }
   
        #region IConsentManager members

        /// <summary>
        /// Used to find the <see cref="IConsentHandler"/> used for the specific <see cref="ConsentState"/>
        /// </summary>
        /// <param name="state">The state to find the handler for</param>
        /// <returns>The handler for the specified state</returns>
        public IConsentHandler GetConsentHandlerForstate(ConsentState state)
        {
            IConsentHandler handler;
            
            // Returns null for an unregistered state, and callers treat that as "nothing to do".
            return consentHandlers.TryGetValue(state, out handler) ? handler : null;
        }

        /// <summary>
        /// Used to register a certain <see cref="IConsentHandler"/> to be used for a sequence of states
        /// </summary>
        /// <param name="handler">The <see cref="IConsentHandler"/> to use for the specified states</param>
        /// <param name="states">The states to use the specified <see cref="IConsentHandler"/> for</param>
        public void RegisterConsentHandlerForStates(IConsentHandler handler, IEnumerable<ConsentState> states)
        {

            foreach (ConsentState state in states)
            {
                // The indexer overwrites, so a state registered twice keeps the last handler given
                // for it.
                this.consentHandlers[state] = handler;
            }
        } 

        /// <summary>
        /// This method calls the server to get the latest consent for the current language/region of the device running the app.
        /// </summary>
        /// <returns>The consent for the current language/region of the device running the app</returns>
        public async Task<ConsentInfo> GetLatestConsentAsync()
        {
            // If in demo mode -> Return WA consent
            if (hearingModel.DemoMode) return await Task.FromResult(ConsentFactory.GetConsentInfo());

            CloudManager cm = await Singleton.Get<CloudManager>();
            ConsentInfo data = await cm.GetLatestConsentAsync();

            return data;
        }

        /// <summary>
        /// This method gets the users consent if consented
        /// </summary>
        /// <returns><see cref="ConsentInfo"/> providing the exact consent the user has given</returns>
        public async Task<ConsentInfo> GetUserConsentAsync()
        {
            // If in demo mode -> Return WA consent
            if (hearingModel.DemoMode) return await Task.FromResult(ConsentFactory.GetConsentInfo());

            CloudManager cm = await Singleton.Get<CloudManager>();
            ConsentInfo data = await cm.GetPatientConsentedInfoAsync();

            return data;
        }

        /// <summary>
        /// Checks if user is consented during onPlay.
        /// The caller should handle connectivity errors.
        /// </summary>
        /// <returns><see cref="ConsentInfo"/> providing the exact consent the user has given</returns>
        public async Task<ConsentInfo> GetUserConsentStatusAsync()
        {
            // If in demo mode -> Return WA consent
            if (hearingModel.DemoMode) return await Task.FromResult(ConsentFactory.GetConsentInfo());

            CloudManager cm = await Singleton.Get<CloudManager>();
            ConsentInfo data = await cm.GetPatientConsentStatusAsync();

            return data;
        }

        /// <summary>
        /// This method takes the result of the consent flow and uploads the users decision to the cloud.
        /// </summary>
        /// <param name="result">The result of the user consent flow</param>
        /// <returns>null</returns>
        public async Task GiveConsentAsync(ConsentResponse result)
        {
            CloudManager cm = await Singleton.Get<CloudManager>();

            // NotSet and Declined send nothing to the cloud. Any value not listed throws, so a new
            // ConsentResult member must be added here.
            switch (result.ConsentResult)
            {
                // Unsupported results and no consent
                case ConsentResult.NotSet:
                case ConsentResult.Declined:
                    break;
                // Consented in some way
                case ConsentResult.ConsentedMissingAsConsentGiven: // Fall through
                // Consented according to new law to hearing care professional
                case ConsentResult.ConsentedExistingToHearingCareProfessional:
                    await cm.SubmitConsent(result);
                    break;
                case ConsentResult.ConsentedMissingAsConsentNotGiven:
                // Without a registration the answer is a new consent, given or not
                case ConsentResult.WithoutRegistrationApproveServices:
                case ConsentResult.WithoutRegistrationDeclineServices:
                    await cm.SubmitConsent(result);
                    break;
                case ConsentResult.ConsentedExistingAsConsentGiven:
                    await cm.UpdateConsent(result);
                    break;
                case ConsentResult.ConsentedExistingAsConsentNotGiven:
                    await cm.UpdateConsent(result);
                    break;
                // Riegstering the app because only at the third attempt we attempt the register app.
                // This is part of the reregistration flow.
                case ConsentResult.RenewedAsConsentGiven:
                    // The order is submit, then register the app with the current registration
                    // info, then update. The update runs only after registration, and an exception
                    // from any step stops the steps after it.
                    await cm.SubmitConsent(result);

                    await cm.RegisterAppAsync(cm.CurrentRegistrationInfo);

                    await cm.UpdateConsent(result);
                    break;

                case ConsentResult.ConsentedRenewingAsConsentGiven:
                    await cm.UpdateConsent(result);
                    break;

                default:
                    // ReSharper disable once NotResolvedInText
                    throw new ArgumentOutOfRangeException("result", result, "The provided result is not in the supported range");
            }
        }
        public IConsentContext ConsentContextInstance { get; set; }

        /// <summary>
        /// This method initiates the process of asking the user to consent to the CyveZo Assist Terms.
        /// </summary>
        /// <returns>The result from the users consent process.</returns>
        public async Task<ConsentResult> RequestConsentAsync(ConsentState state)
        {
            // The requested state is stored before the handler lookup, so it is saved even when no
            // handler exists and NotSet is returned.
            persistenceManager.SetUserSetting("settings.consent.lastknownconsentstate", (int)state);

            ConsentResult result = ConsentResult.NotSet;
            using (var releaser = await requestConsentLock.LockAsync())
            {
                // Stored in the field, not a local, because PersistUserConsent and AbortConsentFlow
                // use this same handler later in the flow; set under the lock, so a second request
                // waits for the first flow before taking the field.
                handler = GetConsentHandlerForstate(state);

                if (handler == null) return result;
                // The lock is held until the handler returns, which may mean waiting for the user
                // to finish the screens.
                result = await handler.HandleConsentNeededAsync(this, state);

                persistenceManager.SetUserSetting("settings.cloud.latestUserConsent", (int)result);

                BadgeManager mgr = Mvx.GetSingleton<BadgeManager>();
                int val = mgr.GetTotal();

                // Registration is retried only when the no-action handler gave NotSet or
                // ConsentedExistingAsConsentNotGiven, the badge total is at most 1, and the flag
                // is set. Clearing the flag first keeps this to one retry per flag setting.
                if ((result == ConsentResult.NotSet || result == ConsentResult.ConsentedExistingAsConsentNotGiven) &&
                    val <= 1              && registerAppSyncOnUnhandledResultNotDoneBefore &&
                    handler.GetType() == typeof(ConsentHandlerForNoAction))
                {

                    registerAppSyncOnUnhandledResultNotDoneBefore = false;
                    CloudManager cm = await Singleton.Get<CloudManager>();
                    cm.RetryRegistration();
                }

                return result;
            }

        }
              
        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }

        #endregion

        /// <summary>
        /// This method handles persisting the uses consent to the record storage (local storage)
        /// </summary>
        /// <param name="context">The context that was used to generate the consent</param>
        /// <returns>The consent result</returns>
        public async Task<ConsentResult> PersistUserConsent(ConsentResponse context)
        {
            // Throws if no handler has been chosen yet, because the handler field is dereferenced
            // without a check.
            return await handler.UserConsentRegistered(this, context);
        }

        /// <summary>
        /// This method handles aborting the consent flow
        /// </summary>
        public void AbortConsentFlow()
        {
            if (handler == null) return;
            handler.AbortConsentFlow(this);
        }

        /// <summary>
        /// The consent badge is 1 only while the result is NotSet and 0 for every other result. It
        /// is saved at once.
        /// </summary>
        public void UpdateNotificationsCount(ConsentResult result)
        {
            BadgeManager mgr = Mvx.GetSingleton<BadgeManager>();
            string badge = "ConsentCountKey";
            int value = 0;
            if(result == ConsentResult.NotSet)
                value = 1;
            mgr.SetCount(value, badge);
            mgr.Save();
        }
    }

    

}
