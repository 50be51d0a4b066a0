/*
 * Provides an awaitable delay that can end early: Continue releases it normally, while Interrupt
 * releases it and makes the pending Delay throw a disconnection exception.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace BLE
{
    namespace HI
    {
        internal class DelayWait
        {
            internal EventWaitHandle Handle { get; } = new EventWaitHandle(false, EventResetMode.ManualReset);
            private bool interrupted = false;
            private IBLEDevice device;
            public DelayWait(IBLEDevice device)
            {
                this.device = device;
            }
                
            internal async Task Delay(int delay)
            {
                // Both the flag and the manual-reset handle are cleared on each call, so a Set
                // left over from an earlier wait does not end this one.
                interrupted = false;
                Handle.Reset();
                await Task.Run(new Action(() =>
                {
                    Handle.WaitOne(delay);
                }));
                if(interrupted)
                {
                    throw new BLEDeviceDisconnectedException(device);
                }
            }

            internal void Continue()
            {
                Handle.Set();
            }

            internal void Interrupt()
            {
                interrupted = true;
                Handle.Set();
            }
        }
    }
}
