/*
 * Reads the device option mask as an 11-bit BitVector labelled for display, and offers one boolean
 * getter per bit. Each getter rebuilds the vector from Data, so it reflects the latest stored
 * value.
 */
using Common;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read device info options mask
    /// </summary>
    public class GNDevInfoOptions : PlatformProperty
    {
        /// <summary>
        /// Only the first 11 bits of the data are used.
        /// </summary>
        private const int NB_OF_OPTION_BITS = 11;
        /// <summary>
        /// Labels are padded to three characters so the columns line up in ToString, and their
        /// order matches bit indices 0 to 10.
        /// </summary>
        private static readonly string[] LABELS_FOR_OPTIONS = new string[] {
            "VC ", "PB ", "DAI", "TC ", "PB2", "NAI", "FS ", "HS ", "LP ", "TSG", "AVC"};

        /// <summary>
        /// Reads device info options mask and returns it
        /// </summary>
        /// <returns>The device info options</returns>
        public BitVector GetDevInfoOptions()
        {
            if (Data != null && Data.Length > 0)
            {
                // Built from the stored bytes; with no data, the vector is built from the bit
                // count and labels alone.
                return new BitVector(Data, NB_OF_OPTION_BITS, LABELS_FOR_OPTIONS);
            }
            return new BitVector(NB_OF_OPTION_BITS, LABELS_FOR_OPTIONS);
        }

        public bool GetVC()
        {
            return GetDevInfoOptions()[0];
        }
        /// <summary>
        /// Bit 1, labelled PB; this is separate from GetPushButton, which reads bit 4 (PB2).
        /// </summary>
        public bool GetPB()
        {
            return GetDevInfoOptions()[1];
        }
        public bool GetDAI()
        {
            return GetDevInfoOptions()[2];
        }
        public bool GetTelecoil()
        {
            return GetDevInfoOptions()[3];
        }
        public bool GetPushButton()
        {
            return GetDevInfoOptions()[4];
        }
        /// <summary>
        /// Bit 5, labelled NAI.
        /// </summary>
        public bool GetNotAnITE()
        {
            return GetDevInfoOptions()[5];
        }
        public bool GetFullShell()
        {
            return GetDevInfoOptions()[6];
        }
        public bool GetHalfShell()
        {
            return GetDevInfoOptions()[7];
        }
        public bool GetLowProfile()
        {
            return GetDevInfoOptions()[8];
        }
        public bool GetTSG()
        {
            return GetDevInfoOptions()[9];
        }
        /// <summary>
        /// Bit 10, the last of the 11 bits.
        /// </summary>
        public bool GetAnalogVolumeControl()
        {
            return GetDevInfoOptions()[10];
        }

        /// <summary>
        /// String representation of the device info options mask
        /// </summary>
        /// <returns>The string representation</returns>
        public override string ToString()
        {
            return this.GetDevInfoOptions().ToString();
        }
    }
}
