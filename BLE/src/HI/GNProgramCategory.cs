/*
 * Reads the program category as the first byte of the property data, and ToString maps known codes
 * to names.
 */
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read program category
    /// </summary>
    public class GNProgramCategory : PlatformProperty
    {
        /// <summary>
        /// Reads program category
        /// </summary>
        /// <returns>The program category</returns>
        public byte GetProgramCategory()
        {
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        /// <summary>
        /// Refreshes Data from the device with Read before returning the first byte widened to int.
        /// </summary>
        public async Task<int> ReadProgramCategory()
        {
            await Read();
            return GetProgramCategory();
        }

        public override string ToString()
        {
            string category = "";
            // Codes 1, 200, 201 and 255 have names; every other value, including the 0 returned
            // when no data is stored, prints Unknown.
            switch(GetProgramCategory())
            {
                case 1: category = "No Device"; break;
                case 200: category = "Telecoil"; break;
                case 201: category = "SAS/BTB Streaming"; break;
                case 255: category = "DAI/TSG"; break;
                default: category = "Unknown"; break;
            }
            return GetProgramCategory().ToString() + " - " + category;
        }
    }
}
