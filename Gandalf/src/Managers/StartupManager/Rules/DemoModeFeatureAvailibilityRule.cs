/*
 * Startup rule that shows the demo-mode dialog once. It matches only in demo mode while the price
 * point flag is unset, and setting that flag in Execute keeps it from matching again. Continue is
 * false, so a rule loop like StartupManager's stops after running it.
 */
using System.Threading.Tasks;
using Gandalf.Classes;
using Gandalf.Extensions;
using Gandalf.ViewModels;
using Persistence;
using Resources;

namespace Gandalf.Managers.StartupManager.Rules
{
    public class DemoModeFeatureAvailibilityRule : IRule
    {
        private readonly IPersistenceManager _persistenceManager;

        public DemoModeFeatureAvailibilityRule(IPersistenceManager persistenceManager)
        {
            _persistenceManager = persistenceManager;
        }

        public bool ShowInDemoMode => true;

        public bool IsMatch => DemoModeHelper.IsInDemoMode
                               && !_persistenceManager.HasShownPricePointDifferentiation();

        public bool Continue => false;

        public Task<bool> Execute()
        {
            DialogViewModel.ShowDialog(Strings.AdvTitleDemo, Strings.AdvDemo);
            // The dialog call is not awaited, so the flag is set right after the dialog is
            // requested.
            _persistenceManager.SetShownPricePointDifferentiation(true);
            return Task.FromResult(true);
        }
    }
}
