/*
 * Caches a one-byte table offset set through this property and shows it as a number plus a short
 * label. Until a value has been set here, the cache counts as invalid and the text form is "N/A".
 */
using System.Threading.Tasks;

namespace BLE.HI
{
    public class GNProximityPairingOffset : PlatformProperty
    {
        private bool lastKnownValueValid = false;
        /// <summary>
        /// The getter returns this 0xff default even before any set, and the valid flag is private,
        /// so callers cannot tell unset from a stored 0xff.
        /// </summary>
        private byte lastKnownValue = 0xff;
        
        public byte GetLastKnownProximityPairingTableOffset()
        {
            return lastKnownValue;
        }

        public override string ToString()
        {
            if (!lastKnownValueValid)
            {
                return "N/A";
            }
            string[] offsetList = {
                "RC",
                "BTB",
                "SASA",
                "SASB",
                "SASC"
            };

            string offsetName = "Unknown";
            byte offset = GetLastKnownProximityPairingTableOffset();
            // Offsets 0 to 4 map to a label: 2 gives "2 - SASA", and 7 gives "7 - Unknown".
            if (offset < offsetList.Length)
            {
                offsetName = offsetList[offset];
            }
            return offset + " - " + offsetName;
        }

        public async Task SetProximityPairingTableOffset(byte offset)
        {
            // The cache is updated before the write is awaited, so it keeps the requested value
            // even if the write throws.
            lastKnownValueValid = true;
            lastKnownValue = offset;
            await Write(new byte[] { offset });
        }
    }
}
