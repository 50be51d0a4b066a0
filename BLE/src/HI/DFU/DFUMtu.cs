/*
 * Reads the MTU as a little-endian 16-bit value from the first two bytes and maps a reported zero
 * to 23.
 */
using System;
using System.Threading.Tasks;
using BLE.GATT;

namespace BLE.HI.DFU
{
	public class DFUMtu : PlatformProperty
    {
		public async Task<ushort> ReadMTU()
		{
			await Read();

			ushort mtu = (ushort)((Data[1] << 8) | Data[0]);

			if (mtu == 0)
			{
				mtu = 23;
			}
			return mtu;
		}
    }
}
