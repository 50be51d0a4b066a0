using System.Threading.Tasks;
using Gandalf.Managers.StartupManager.Rules;
using Gandalf.ViewModels;
using MvvmCross.Core.ViewModels;
using Common;

namespace Gandalf.Managers
{
    /// <summary>
    /// Start up manager logic. Handles ShowAndRemove on startup. 
    /// </summary>
    public interface IStartupManager
    {
        /// <summary>
        /// Starts immediately the next view if required.
        /// </summary>
        void ShowNextViewIfRequired();

        /// <summary>
        /// Begins the process of starting the app.
        /// Handles the launch of StartManagerViewModel also known as Splashview.
        /// </summary>
        Task ShowNextViewIfRequiredAsync();

        /// <summary>
        /// Looks a rule up by its type; TRule must implement IRule.
        /// </summary>
        TRule GetRule<TRule>()
            where TRule : IRule;
    }
}
