/*
 * Counts as paired only when bits 0x01 and 0x04 are both set: 0x05 qualifies, 0x04 does not.
 */
namespace BLE.HI
{
    public class GNSecurityStatusP6 : GNSecurityStatus
    {
        public override bool IsPaired
        {
            get
            {
                byte value = GetSecurityStatus();
                return (value & (0x01 | 0x04)) == (0x01 | 0x04);
            }
        }
    }
}
