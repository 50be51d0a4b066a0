using System;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read device info private label ID
    /// </summary>
    public class GNDevInfoPrivateLabelID : PlatformProperty
    {
        /// <summary>
        /// Reads device info private label ID
        /// </summary>
        public ushort GetDevInfoPrivateLabelID()
        {
            // Anything other than exactly two bytes yields 0.
            if (Data != null && Data.Length == sizeof (ushort))
            {
                return BitConverter.ToUInt16(Data, 0);
            }
            return 0;
        }

        public override string ToString()
        {
            return this.GetDevInfoPrivateLabelID().ToString();
        }

    }
}
