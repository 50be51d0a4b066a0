/*
 * Declares a runnable assistant command that reports whether it is stale or executed.
 */
using MvvmCross.Platform;

namespace Gandalf.Managers.AIAssistantManager
{
    public interface IAIAssistantCommand
    {
        bool IsStale { get; }
        bool IsExecuted { get; }

        void Execute();
    }

}
