/*
 * Startup rule that matches whenever the assistant manager reports support, demo mode included.
 * Execute returns the manager's authorization result, and Continue is true.
 */
using Gandalf.Managers.AIAssistantManager;
using System;
using System.Threading.Tasks;

namespace Gandalf.Managers.StartupManager.Rules
{
    public class AIAssistantRule : IRule, IExecuteOnce
    {
        private readonly IAIAssistantManager _aiAssistantManager;

        public AIAssistantRule(IAIAssistantManager aiAssistantManager)
        {
            // Rejecting a null manager here keeps IsMatch and Execute from dereferencing null
            // later.
            _aiAssistantManager = aiAssistantManager ?? throw new ArgumentNullException(nameof(aiAssistantManager));
        }

        public bool ShowInDemoMode => true;

        public bool IsMatch => _aiAssistantManager.IsSupported;

        public bool Continue => true;

        public async Task<bool> Execute()
        {
            return await _aiAssistantManager.RequestAuthorization();
        }

        public bool IsExecuted { get; set; }
    }
}
