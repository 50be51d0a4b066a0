/*
 * A platform property whose only own behaviour is a fixed display label.
 */
namespace BLE.HI
{
    public class GNRFTCertificate : PlatformProperty
    {
        public override string ToString()
        {
            return "The RFT Certificate";
        }
    }
}
