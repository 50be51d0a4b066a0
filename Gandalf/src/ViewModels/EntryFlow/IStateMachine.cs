/*
 * Generic state machine contract that exposes the current state and accepts an event together with
 * its source view model.
 */
namespace Gandalf.ViewModels.EntryFlow
{
    public interface IStateMachine<T, E> where T : FlowStateEnum where E : FlowEventEnum
    {
        T CurrentState { get; }
        void OnEvent(E evnt, StateMachineViewModel sourceModel);
    }
}
