/*
 * Reads and writes a single LED byte: GetLed returns the first stored byte or 0, and SetLed writes
 * exactly one byte.
 */
using System.Threading.Tasks;


namespace BLE.HI
{
    public class GNLed : PlatformProperty
    {
        public byte GetLed()
        {
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        public async Task SetLed(byte led)
        {
            await Write(new byte[] { led });
        }

        public override string ToString()
        {
            return GetLed().ToString();
        }
    }
}
