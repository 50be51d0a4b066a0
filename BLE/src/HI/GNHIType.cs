using Common;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read HI type mask
    /// </summary>
    public class GNHIType : PlatformProperty
    {
        /// <summary>
        /// Two flags, VA and PC, taken from the first data bytes.
        /// </summary>
        private const int NB_OF_HI_TYPE_BITS = 2;
        private static readonly string[] LABELS_FOR_TYPES = new string[] {
            "VA", "PC"};

        /// <summary>
        /// Returns the HI type
        /// </summary>
        /// <returns>The HI type</returns>
        public BitVector GetHIType()
        {
            // Missing data yields an empty vector, so both flags read false.
            if (Data != null && Data.Length > 0)
            {
                return new BitVector(Data, NB_OF_HI_TYPE_BITS, LABELS_FOR_TYPES);
            }
            return new BitVector(NB_OF_HI_TYPE_BITS, LABELS_FOR_TYPES);
        }

        public bool GetVADevice()
        {
            // Bit 0 is the VA flag.
            return GetHIType()[0];
        }
        public bool GetPasscodeEnabled()
        {
            // Bit 1 is the passcode-enabled flag.
            return GetHIType()[1];
        }


        /// <summary>
        /// String representation of the HI type property
        /// </summary>
        /// <returns>The string representation</returns>
        public override string ToString()
        {
            return GetHIType().ToString();
        }
    }
}
