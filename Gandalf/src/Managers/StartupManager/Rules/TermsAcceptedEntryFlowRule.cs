/*
 * A startup rule that brings up the entry flow once terms are accepted. IsMatch combines a
 * persisted completion flag, the live hearing system's configuration and terms acceptance, and
 * Execute hands off to the entry flow manager. ShowInDemoMode reports false.
 */
using System.Threading.Tasks;
using Gandalf.Classes;
using Gandalf.Managers.TermsManager;
using Model;
using Persistence;

namespace Gandalf.Managers.StartupManager.Rules
{
    public class TermsAcceptedEntryFlowRule : IRule
    {
        private readonly IEntryFlowManager _entryFlowManager;
        private readonly IPersistenceManager _persistenceManager;
        private readonly ITermsManager _termsManager;
        private readonly IHearingModel _hearingModel;

        public TermsAcceptedEntryFlowRule(IEntryFlowManager entryFlowManager,
            IPersistenceManager persistenceManager,
            ITermsManager termsManager,
            IHearingModel hearingModel)
        {
            _entryFlowManager = entryFlowManager;
            _persistenceManager = persistenceManager;
            _termsManager = termsManager;
            _hearingModel = hearingModel;
        }

        public bool ShowInDemoMode => false;

        public bool IsMatch
        {
            get
            {
                var entryFlowCompleted = _persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed");
                // Any configuration other than None counts as configured, so a configured system
                // alone does not clear the match while the completion flag is false.
                var hearingSystemConfigured =
                    _hearingModel.LiveHearingSystem.GetHearingSystemConfiguration() !=
                    HearingSystemConfiguration.None;

                // Matches after acceptance while the entry flow is incomplete or the live system
                // configuration is still None.
                return ((!hearingSystemConfigured) || (!entryFlowCompleted)) && _termsManager.IsTermsAccepted();
            }
        }

        /// <summary>
        /// Stops the startup sequence, so later rules wait until the entry flow is done.
        /// </summary>
        public bool Continue => false;

        public Task<bool> Execute()
        {
            // The manager decides whether to show the flow, and null is passed as its argument.
            // Execute always reports true, whether or not the flow was shown.
            _entryFlowManager.PresentEntryFlowIfRequired(null);
            return Task.FromResult(true);
        }
    }
}
