/*
 * A platform property that adds nothing but a fixed display label.
 */
namespace BLE.HI
{
    public class GNRFTNotify : PlatformProperty
    {
        public override string ToString()
        {
            return "The RFT Notification";
        }
    }
}
