using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to play melody
    /// </summary>
    public class GNMelody : PlatformProperty
    {
        /// <summary>
        /// Queries the current melody
        /// </summary>
        /// <returns>The current melody</returns>
        public byte GetMelody()
        {
            // Last melody value stored, or 0 when no data is present.
            if (Data != null && Data.Length > 0)
                return Data[0];
            return 0;
        }

        /// <summary>
        /// Plays a melody
        /// </summary>
        /// <param name="melody">The melody</param>
        public async Task SetMelody(byte melody)
        {
            // Writing the one-byte melody value triggers playback on the device.
            await Write(new byte[] { melody });
        }

        public override string ToString()
        {
            return GetMelody().ToString();
        }
    }
}
