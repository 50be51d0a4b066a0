/*
 * Hosts the RFU installation page, whose work is driven by a state machine created once
 * initialization completes. The first state is the real installation or, in demo mode, a demo
 * installation. Both receive the state machine, this view model and the flow's StateData. Back
 * navigation is hidden, and the page items are a copy of Elements taken when CreateItemsAsync
 * runs.
 */
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ROS.RFU.States;
using Gandalf.ViewModels.Common.Pages;
using Common;
using System.Linq;
using System.Threading.Tasks;

namespace Gandalf.ROS.RFU
{
    [NavigationFlow(true)]
    public class RfuInstallViewModel : AbstractRfuPageViewModel
    {
        private InstallationStateMachine stateMachine;

        public RfuInstallViewModel()
        {
            HidesBackNavigation = true;
        }

        protected override void OnInitComplete()
        {
            stateMachine = SetupStateMachine();
        }

        private InstallationStateMachine SetupStateMachine()
        {
            var stateMachine = new InstallationStateMachine("RfuInstallation", false);

            var initialState = (!IsInDemoMode) 
                ? new RfuInstallation(stateMachine, this, StateData) as AbstractRfuInstallation
                : new DemoRfuInstallation(stateMachine, this, StateData) as AbstractRfuInstallation;

            stateMachine.Initialise(initialState, true);

            return stateMachine;
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            return Task.FromResult(Elements.ToArray());
        }

        protected override string LeaveView()
        {
            return "RfuInstallation";
        }
    }
}
