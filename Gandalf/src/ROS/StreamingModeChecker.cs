using System.Linq;
using System.Threading.Tasks;

using Model;

namespace Gandalf.ROS
{
    public class StreamingModeChecker : IStreamingModeChecker
    {
        public async Task<bool> IsInStreamingModeAsync()
        {
            IHearingModel hm = await global::Common.Singleton.Get<IHearingModel>();
            // The list is copied first so that a change to the connected set cannot break the
            // loop. With no connected instruments the result is false.
            foreach (IHearingInstrument hi in hm.CurrentHearingSystem.GetConnectedHearingInstruments().ToArray()) // array because a currently fitting streaming iteration could potentially through if the current collection is modified
            {
                IProgram prog = hi.GetSelectedProgram();
                // An automatic program also counts as streaming mode.
                if (prog.IsStreamingProgram || prog.IsAutoProgram)
                    return true;
            }
            return false;
        }
    }
}
