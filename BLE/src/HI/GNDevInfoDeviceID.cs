using System;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read device ID
    /// </summary>
    public class GNDevInfoDeviceID : PlatformProperty
    {
        /// <summary>
        /// Reads device info device ID
        /// </summary>
        public uint GetDevInfoDeviceID()
        {
            // Anything other than exactly four bytes yields 0.
            if (Data != null && Data.Length == sizeof (uint))
            {
                return BitConverter.ToUInt32(Data, 0);
            }
            return 0;
        }

        public override string ToString()
        {
            return this.GetDevInfoDeviceID().ToString();
        }

    }
}
