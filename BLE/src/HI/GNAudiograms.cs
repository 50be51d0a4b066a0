namespace BLE.HI
{
    /// <summary>
    /// Platform Property for reading the audiograms
    /// </summary>
    public class GNAudiograms : ByteArrayProperty
    {
        /// <summary>
        /// Reads the audiograms
        /// </summary>
        /// <returns>The audiograms</returns>
        public string GetAudiograms()
        {
            // Returns the raw audiogram bytes as text, exactly as the base property formats them.
            return GetByteArray();
        }
    }
}
