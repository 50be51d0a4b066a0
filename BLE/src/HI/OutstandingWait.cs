/*
 * Holds the outcome of one pending operation: result bytes, error code, success and disconnection
 * flags, plus a manual-reset handle to block on.
 */
using System.Threading;

namespace BLE
{
    namespace HI
    {
        internal class OutstandingWait
        {
            internal bool Success { get; set; }
            internal bool Disconnected { get; set; }
            internal byte[] Result { get; set; } = new byte[0];
            internal byte ErrorCode = 0;
            internal EventWaitHandle Handle { get; } = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
    }
}
