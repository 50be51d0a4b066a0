namespace BLE.HI
{
    /// <summary>
    /// Platform Property to handle the ear piece config (vent configuration, tube length and dome size)
    /// </summary>
    public class GNEarPieceConfiguration : PlatformProperty
    {
        /// <summary>
        /// Returns vent configuration
        /// </summary>
        /// <returns>vent configuration</returns>
        public int GetVentConfiguration()
        {
            // The three fields are returned only when the data is exactly three bytes; otherwise
            // each reads 0.
            if (Data != null && Data.Length == 3)
                return Data[0];
            return 0;
        }

        /// <summary>
        /// Returns tube length
        /// </summary>
        /// <returns>tube length</returns>
        public int GetTubeLength()
        {
            // Byte 1 holds the tube length.
            if (Data != null && Data.Length == 3)
                return Data[1];
            return 0;
        }

        /// <summary>
        /// Returns dome size
        /// </summary>
        /// <returns>dome size</returns>
        public int GetDomeSize()
        {
            // Byte 2 holds the dome size.
            if (Data != null && Data.Length == 3)
                return Data[2];
            return 0;
        }

        /// <summary>
        /// String representation of the ear piece configuration property
        /// </summary>
        /// <returns>The string representation</returns>
        public override string ToString()
        {
            return string.Format("Vent Configuration: {0,3}\nTube Length       : {1,3}\nDome Size         : {2,3}", GetVentConfiguration(), GetTubeLength(), GetDomeSize());
        }
    }
}
