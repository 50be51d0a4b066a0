/*
 * Default assistant manager that reports unsupported and disabled, refuses authorization and has
 * no shortcut for any program; the properties and methods returning these defaults are virtual.
 */
using System.Threading.Tasks;

namespace Gandalf.Managers.AIAssistantManager
{
    public class AIAssistantManager : IAIAssistantManager, IAIShortcutManager
    {
        #region IAIAssistantManager Members

        public virtual bool IsSupported => false;

        /// <summary>
        /// A subclass that overrides only IsSupported to true is enabled too.
        /// </summary>
        public virtual bool IsEnabled => IsSupported;

        public virtual Task<bool> RequestAuthorization()
        {
            return Task.FromResult(false);
        }

        public event System.EventHandler AuthorizationChanged;

        protected void OnAuthorizationChanged()
        {
            AuthorizationChanged?.Invoke(this, System.EventArgs.Empty);
        }

        #endregion IAIAssistantManager Members

        #region IAIShortcutManager Members

        public virtual Task<AIShortcut> GetShortcutForProgramInformation(
            ProgramInformation information)
        {
            return Task.FromResult<AIShortcut>(null);
        }

        #endregion IAIShortcutManager Members
    }
}
