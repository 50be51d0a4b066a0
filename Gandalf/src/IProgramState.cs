using Model;

namespace Gandalf
{
    /// <summary>
    /// All relevant states in the program state machine.
    ///
    /// Note.
    /// The handling of state machine could probably have been implemented better.
    /// The Accept is very complicated, but at least it is handled in the state class.
    /// Also, maybe the connection and disconnection should be outside of the state machine. Or the state machine should not handle the connection and disconnecten at all. In that case only a single pair of statuses are needed.
    /// </summary>
    public interface IProgramState
    {
        /// <summary>
        /// Takes the concrete ProgramManager, not IProgramManager, so states depend on that
        /// implementation.
        /// </summary>
        void TransitionToNextState(ProgramManager manager, HearingInstrumentSide side);

        void Accept(IProgramState previousState);

        void ResetStateMachine();
    }
}
