/*
 * A platform property whose only override is a fixed display label.
 */
namespace BLE.HI
{
    public class GNRFTWrite : PlatformProperty
    {
        public override string ToString()
        {
            return "GNR Write";
        }
    }
}
