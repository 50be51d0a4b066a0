/*
 * Hosts the page that resumes an RFU installation through an RfuResumeStateMachine, built after
 * base initialization. Its first state, RfuResumeInstance, receives the state machine, this view
 * model and the flow's StateData. The page items are a copy of Elements taken when
 * CreateItemsAsync runs.
 */
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ROS.RFU.States;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using Common;
using System.Linq;
using System.Threading.Tasks;

namespace Gandalf.ROS.RFU
{
    [NavigationFlow(true)]
    public class RfuResumeViewModel : AbstractRfuPageViewModel
    {
        private RfuResumeStateMachine stateMachine;

        protected override string LeaveView()
        {
            return "RfuResumeScreen";
        }

        protected override void OnInitComplete()
        {
            base.OnInitComplete();
            // The state machine is built only after the base initialization has finished.
            stateMachine = SetupStateMachine();
        }

        private RfuResumeStateMachine SetupStateMachine()
        {
            var stateMachine = new RfuResumeStateMachine("RfuResumeInstallation");
            AbstractRfuResumeInstance initialState = new RfuResumeInstance(stateMachine, this, StateData);
            stateMachine.Initialise(initialState, true);

            return stateMachine;
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            return Task.FromResult(Elements.ToArray());
        }
    }
}
