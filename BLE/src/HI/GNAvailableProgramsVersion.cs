using System;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to provide the Available Programs Version mask
    /// </summary>
    public class GNAvailableProgramsVersion : PlatformProperty
    {
        /// <summary>
        /// Returns the available programs version
        /// </summary>
        /// <returns>The available programs version</returns>
        public uint GetAvailableProgramsVersion()
        {
            // Anything other than exactly four bytes yields 0; the bytes are decoded in the
            // platform's byte order.
            if (Data != null && Data.Length == sizeof(uint))
            {
                return BitConverter.ToUInt32(Data, 0);
            }
            return 0;
        }

        public override string ToString()
        {
            // Shown as eight hex digits, e.g. 0x0000001A.
            return "0x" + GetAvailableProgramsVersion().ToString("X8");
        }
    }
}
