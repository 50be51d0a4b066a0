/*
 * Reads two flag bytes, RFT in the first and RFU in the second, and treats any nonzero byte as
 * enabled. A payload that is not exactly two bytes reports both as disabled.
 */
namespace BLE.HI
{
    public class GNRemoteCtrl : PlatformProperty
    {
        public bool GetRFTEnabled()
        {
            if (Data != null && Data.Length == 2)
            {
                return Data[0] != 0;
            }
            return false;
        }

        public bool GetRFUEnabled()
        {
            if (Data != null && Data.Length == 2)
            {
                return Data[1] != 0;
            }
            return false;
        }

        public override string ToString()
        {
            return string.Format("RFT Enabled: {0}, RFU Enabled: {1}",
                GetRFTEnabled(),
                GetRFUEnabled());
        }
    }
}
