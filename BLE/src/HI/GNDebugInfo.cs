using System;
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read and write debug information
    /// </summary>
    public class GNDebugInfo : PlatformProperty
    {
        /// <summary>
        /// Reads the debug info and returns it
        /// </summary>
        public uint GetDebugInfo()
        {
            // Anything other than exactly four bytes yields 0.
            if (Data != null && Data.Length == sizeof(uint))
            {
                return BitConverter.ToUInt32(Data, 0);
            }
            return 0;
        }

        public override string ToString()
        {
            return "0x" + GetDebugInfo().ToString("X8");
        }

        /// <summary>
        /// Writes the debug info
        /// </summary>
        public async Task SetDebugInfo(uint debugInfo)
        {
            // Written as four bytes in the platform's byte order, the same order the getter reads.
            await Write(BitConverter.GetBytes(debugInfo));
        }
    }
}
