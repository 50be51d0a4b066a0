/*
 * Exposes the first status byte, or 0 when there is none, and treats every value other than 0 and
 * 1 as paired. IsPaired is virtual so subclasses can redefine the rule.
 */
namespace BLE.HI
{
    public class GNSecurityStatus : PlatformProperty
    {
        public byte GetSecurityStatus()
        {
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        public virtual bool IsPaired
        {
            get
            {
                byte value = GetSecurityStatus();
                return value != 0 && value != 1;
            }
        }

        public override string ToString()
        {
            return GetSecurityStatus() + " - " + (IsPaired? "Paired" : "Unpaired");
        }
    }
}
