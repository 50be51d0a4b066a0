using System;
using System.Linq;
using System.Text;

namespace BLE.HI
{
    /// <summary>
    /// Helper class to parse Last Fitted ID 
    /// </summary>
    public static class LastFittedIDUtility
    {
        /// <summary>
        /// Swaping  Hi Word and Low Word, in case of Big Endian
        /// 
        /// Background: Original ID is LittleEndian but it was stored in BigEndian in previous HA builds. This bug is introduced in HA build 1.4.0.
        /// To keep backwards compatibility, we need to detect if ID was stored in BigEndian to Correct it.
        /// 
        /// We know that both times should be bigger than 01 Jan 2013 and less than 01 Jan 2025..This is our build window - 
        /// </summary>
        static private ulong SwapDWordsIfNeeded(ulong lastFittedID)
        {
            // A zero ID is never swapped.
            if (lastFittedID != 0)
            {
                UInt32 loWord = UInt32.Parse((lastFittedID & (0x00000000FFFFFFFF)).ToString());
                // If the low 32 bits fall within these Unix-second bounds, the timestamp was
                // stored in the low word, so the two words are swapped to put it in the high word.
                if (loWord >= 1356998400 && loWord <= 1735689600)
                {
                    // Example: 0x0000000A_5A000000 becomes 0x5A000000_0000000A.
                    ulong swap = (((lastFittedID & (0x00000000FFFFFFFF)) << 32) + (lastFittedID >> 32));
                    return swap;
                }
            }
            return lastFittedID;
        }
        /// <summary>
        /// Extract the timestamp from the Last Fitted ID
        /// </summary>
        static public uint ExtractTimestampFromLastFittedID(ulong lastFittedID)
        {
            ulong finalID = SwapDWordsIfNeeded(lastFittedID);
            var timestamp = (uint)(finalID >> 32);
            return timestamp;
        }
        /// <summary>
        /// Extract Firmware Version from the Last Fitted ID
        /// </summary>
        static public string ExtractFSWVersionFromLastFittedID(ulong lastFittedID)
        {
            ulong finalID = SwapDWordsIfNeeded(lastFittedID);
            uint version = (uint)(((uint)finalID & 0xFFFFFFFF));
            byte[] versionArray = BitConverter.GetBytes(version);
            byte buildNumber = versionArray[3];
            byte fswVersionInt = versionArray[2];
            byte fswVersionDec = versionArray[1];
            byte fswVersionReserved = versionArray[0];
            string fswVersion = $"{buildNumber}.{fswVersionInt}.{fswVersionDec}.{fswVersionReserved}";
            return fswVersion;
        }
    }
}
