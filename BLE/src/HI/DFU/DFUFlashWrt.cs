/*
 * Write encodes payloads through the handle-based platform, while InternalWrite passes bytes
 * straight to the inherited implementation.
 */
using System.Threading.Tasks;

namespace BLE.HI.DFU
{
    public class DFUFlashWrt : PlatformProperty
    {
        public override Task Write(byte[] data)
        {
            return base.Write((platform as HandleBasedPlatform).Encode(data));
        }

        public override Task InternalWrite(byte[] data)
        {
            return base.InternalWrite(data);
        }
    }
}
