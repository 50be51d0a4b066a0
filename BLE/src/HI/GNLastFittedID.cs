/*
 * Holds the last fitted ID as an 8-byte value decoded with BitConverter in the machine's byte
 * order. Its timestamp and firmware software version string are derived through
 * LastFittedIDUtility.
 */
using System;
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property 
    /// </summary>
    public class GNLastFittedID : ByteArrayProperty
    {
        public ulong GetLastFittedID()
        {
            // Any length other than 8 gives 0, and the timestamp and version are then derived from
            // 0.
            if(Data != null && Data.Length == 8)
            {
                return BitConverter.ToUInt64(Data, 0);
            }
            return 0;

        }

        public uint GetLastFittedIDTimestamp()
        {
            return LastFittedIDUtility.ExtractTimestampFromLastFittedID(GetLastFittedID());
        }

        public string GetLastFittedIDFSWVersion()
        {
             return LastFittedIDUtility.ExtractFSWVersionFromLastFittedID(GetLastFittedID());
        }

        public async Task SetLastFittedID(UInt64 lastFittedID)
        {
            // Writes the 8 bytes from BitConverter.GetBytes, in the same layout GetLastFittedID
            // decodes.
            await Write(BitConverter.GetBytes(lastFittedID));
        }

        public override string ToString()
        {
            return string.Format("Timestamp  : {0}\nFSW Version: {1}", GetLastFittedIDTimestamp(), GetLastFittedIDFSWVersion());
        }
    }
}
