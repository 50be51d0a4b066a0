/*
 * Runs a three-write sequence: write a zero byte, wait for a notification, write 1, wait again,
 * then write 1 once more. FirstStep is subscribed together with creating the event on the first
 * call, and it signals each wait.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BLE.HI
{
    public class GNStartDFU : PlatformProperty
    {
        private ManualResetEvent mre;

        public override string ToString()
        {
            return "Start DFU property";
        }

        public async Task StartDFUMode()
        {
            if (mre == null)
            {
                OnPropertyChanged += FirstStep;
                mre = new ManualResetEvent(false);
            }
            mre.Reset();
            // First step: send command without data byte
            await Write(new byte[1]);
            // Check for notification
            await Task.Run(() => mre.WaitOne(12000));
            mre.Reset();
            // Second step: send an extra byte
            await Write(new byte[1] { 1 });
            // Check for notification
            await Task.Run(() => mre.WaitOne(12000));
            // Last step
            await Write(new byte[1] { 1 });
        }

        public override bool PreventNotification
        {
            get { return false; }
        }

        private void FirstStep(IHIProperty prop)
        {
            mre.Set();
        }
    }
}
