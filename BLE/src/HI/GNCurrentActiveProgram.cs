using System.Threading;
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read the current program
    /// </summary>
    public class GNCurrentActiveProgram : ProgramIndexSelectorProperty
    {
        /// <summary>
        /// A ManualResetEvent to provide sync when waiting for change
        /// </summary>
        private ManualResetEvent waitingForChange = new ManualResetEvent(false);

        /// <summary>
        /// Reads the current active program from the device and returns it
        /// </summary>
        /// <returns>The current active program</returns>
        public byte GetCurrentActiveProgram()
        {
            return GetProgramIndexSelector();
        }

        /// <summary>
        /// Gets called when data changes on the device.
        /// Triggers any hanging gets
        /// </summary>
        protected override void DataChanged(System.Guid uuid, byte[] newValue)
        {
            // The program is captured before the base class stores the new value so the two can be
            // compared.
            byte oldProgram = GetCurrentActiveProgram();
            base.DataChanged(uuid, newValue);
            // The wait handle is released only when the reported program equals the one held
            // before the notification.
            if (oldProgram == GetCurrentActiveProgram())
                waitingForChange.Set();
        }
        
        /// <summary>
        /// Sets the program
        /// </summary>
        /// <param name="programIndex">The program index</param>
        public Task SetCurrentActiveProgram(byte programIndex)
        {
            return SetProgramIndexSelector(programIndex);
        }

        /// <summary>
        /// Each write blocks for up to 3 seconds waiting for a change notification; if none arrives
        /// it returns anyway.
        /// </summary>
        public async override Task InternalWrite(byte[] data)
        {
            // reset the wait handle so the write below waits for the change
            waitingForChange.Reset();
            await base.InternalWrite(data);
            // wait for the change
            await Task.Run(() => waitingForChange.WaitOne(3000));
        }
    }
}
