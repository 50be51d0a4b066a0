/*
 * Named wrappers over the base attenuation getter and setter, with no logic of their own.
 */
using System.Threading.Tasks;

namespace BLE.HI
{
    public class GNStreamAttenuation : AttenuationProperty
    {
        public byte GetStreamAttenuation()
        {
            return GetAttenuation();
        }

        public async Task SetStreamAttenuation(byte attenuation)
        {
            await SetAttenuation(attenuation);
        }
    }
}
