/*
 * Decodes two bytes of device information: byte 0 is the brand id, and byte 1 is the receiver
 * configuration, stored one above the value the code reports. ToString maps each number to a text
 * name for display.
 */
using Common;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read brand id and receiver configuration
    /// </summary>
    public class GNDevInfoBrandID : PlatformProperty
    {
        /// <summary>
        /// Gets brand id. 
        /// </summary>
        public byte GetBrandId()
        {
            // No data gives brand id 0.
            if (Data != null && Data.Length >= 1)
            {
                return Data[0];
            }
            return 0;
        }

        /// <summary>
        /// Gets receiver configuration. Values are the following:
        /// -1 = Unknown
        /// 0  = NormalPowerClosed
        /// 1  = NormalPowerOpen
        /// 2  = HighPowerOpen
        /// 3  = HighPowerClosed
        /// 4  = LowPowerLowNoiseClosed
        /// 5  = LowPowerLowNoiseOpen
        /// 6  = ExtendedBandWidthClosed
        /// 7  = ExtendedBandWidthOpen
        /// </summary>
        public int GetReceiverConfiguration()
        {
            if (Data != null && Data.Length >= 2)
            {
                // Subtracts one, so a stored 0 becomes -1 (Unknown) and a stored 3 becomes 2
                // (HighPowerOpen); the result ranges from -1 to 254.
                return Data[1]-1;
            }
            // With fewer than two bytes the result is 0, which ToString shows as the first named
            // configuration.
            return  0;
        }

        public override string ToString()
        {
            string brand = "";
            // Brand ids 0 to 5 have names; any other value is shown as Unknown.
            switch (GetBrandId())
            {
                case 0: brand = "GNHearing"; break;
                case 1: brand = "ReSound"; break;
                case 2: brand = "Obrirex"; break;
                case 3: brand = "Fenvora"; break;
                case 4: brand = "CochlearCbas"; break;
                case 5: brand = "CochlearCil"; break;
                default: brand = "Unknown"; break;
            }

            string receiverConfig = "";
            // Values 0 to 7 have names; -1 and anything above 7 print Unknown.
            switch (GetReceiverConfiguration())
            {
                case -1: receiverConfig = "Unknown"; break;
                case 0: receiverConfig = "NormalPowerClosed"; break;
                case 1: receiverConfig = "NormalPowerOpen"; break;
                case 2: receiverConfig = "HighPowerOpen"; break;
                case 3: receiverConfig = "HighPowerClosed"; break;
                case 4: receiverConfig = "LowPowerLowNoiseClosed"; break;
                case 5: receiverConfig = "LowPowerLowNoiseOpen"; break;
                case 6: receiverConfig = "ExtendedBandWidthClosed"; break;
                case 7: receiverConfig = "ExtendedBandWidthOpen"; break;
                default: receiverConfig = "Unknown"; break;
            }

            // Two lines, each giving the raw number, a dash and the name.
            return GetBrandId().ToString() + " - " + brand + "\n" 
                + GetReceiverConfiguration().ToString() + " - " + receiverConfig;
        }
    }
}
