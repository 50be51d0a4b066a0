/*
 * Encodes payloads through the handle-based platform before the inherited write sends them.
 */
using BLE.GATT;
using System.Threading.Tasks;

namespace BLE.HI.DFU
{
	public class DFUCertificateWrt : PlatformProperty
    {
		public override Task Write (byte[] data)
		{
			return base.Write ((platform as HandleBasedPlatform).Encode (data));
		}
    }
}
