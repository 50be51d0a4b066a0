/*
 * Exposes the first byte of the property data as the battery level, and returns 0 when no data is
 * stored.
 */
namespace BLE.HI
{
    public class GNBatteryLevel : PlatformProperty
    {
        public byte GetBatteryLevel()
        {
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        public override string ToString()
        {
            return GetBatteryLevel().ToString();
        }
    }
}
