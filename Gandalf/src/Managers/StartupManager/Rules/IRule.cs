using Gandalf.ViewModels;
using System.Threading.Tasks;

namespace Gandalf.Managers.StartupManager.Rules
{
    /// <summary>
    /// A single rule for a startup sequence, e.g. Nudging
    /// </summary>
    public interface IRule
    {
        /// <summary>
        /// Checked on its own, apart from IsMatch, to decide whether the rule runs in demo mode.
        /// </summary>
        bool ShowInDemoMode{get;}

        /// <summary>
        /// Should the rule be included in the current startup
        /// </summary>
        /// <value><c>true</c> if this instance is match; otherwise, <c>false</c>.</value>
        bool IsMatch
        { 
            // Read before Execute to decide whether the rule takes part in this startup.
            get; 
        }

        /// <summary>
        /// Should the managar proceed to the next view in the sequence AFTER we return
        /// if we have successfully performed our task. May return false
        /// if we want to do more, but the execute method is complete
        /// </summary>
        /// <value><c>true</c> if this instance continue; otherwise, <c>false</c>.</value>
        bool Continue
        { 
            // Read after Execute, and separate from Execute's own bool result.
            get; 
        }

        /// <summary>
        /// Executes the rule
        /// </summary>
        /// <returns>If the startup manager should continue.
        /// Returns not continue if EntryFlowManager will handle everything.</returns>
        Task<bool> Execute();
    }
}
