/*
 * Wraps a caller-supplied delegate as a streaming-mode check. Each call invokes it synchronously
 * and returns its result as an already-completed task.
 */
using System;
using System.Threading.Tasks;

namespace Gandalf.ROS
{
    public class SimulationStreamingModeChecker : IStreamingModeChecker
    {
        private Func<bool> IsInStreamingModeFunc { get; }

        public SimulationStreamingModeChecker(Func<bool> isInStreamingModeFunc)
        {
            IsInStreamingModeFunc = isInStreamingModeFunc;
        }

        public Task<bool> IsInStreamingModeAsync() => Task.FromResult(IsInStreamingModeFunc());
    }
}
