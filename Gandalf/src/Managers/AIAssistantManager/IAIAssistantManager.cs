using System;
using System.Threading.Tasks;
using Common;
using MvvmCross.Platform;

namespace Gandalf.Managers.AIAssistantManager
{

    /// <summary>
    /// AIAssistantManager combines several managers to communicate
    /// with Apple Intelligence in a structural matter.
    /// </summary>
    public interface IAIAssistantManager : IAIShortcutManager
    {
        bool IsSupported { get; }
        bool IsEnabled { get; }
        Task<bool> RequestAuthorization();

        /// <summary>
        /// Plain EventHandler; handlers read IsEnabled again after it fires.
        /// </summary>
        event EventHandler AuthorizationChanged;
    }
}
