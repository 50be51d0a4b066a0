/*
 * Startup rule with IsMatch always true and ShowInDemoMode false. Execute resolves the
 * FinderLocationManager singleton from the Mvx container and completes synchronously with true.
 */
using System.Threading.Tasks;
using MvvmCross.Platform;
using Gandalf.Location;

namespace Gandalf.Managers.StartupManager.Rules
{
    public class FinderLocationRule : IRule, IExecuteOnce
    {
        public bool ShowInDemoMode => false;
        public bool IsMatch => true;
        public bool Continue => true;

        public Task<bool> Execute()
        {
            var finderLocationManager = Mvx.GetSingleton<FinderLocationManager>();

            return Task.FromResult(true);
        }

        public bool IsExecuted { get; set; }
    }
}
