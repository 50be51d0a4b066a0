/*
 * Delegate type for an asynchronous factory that takes no arguments and yields a Common.IManager.
 */
using System.Threading.Tasks;

namespace Gandalf.Utils
{
    public delegate Task<Common.IManager> Create();
}
