/*
 * Declares an asynchronous check of whether streaming mode is on.
 */
using System.Threading.Tasks;

namespace Gandalf.ROS
{
    public interface IStreamingModeChecker
    {
        Task<bool> IsInStreamingModeAsync();
    }
}
