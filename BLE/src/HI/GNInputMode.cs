using System.Text;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read the input mode
    /// </summary>
    public class GNInputMode : PlatformProperty
    {
        /// <summary>
        /// The number of HI programs (P1-P4, IP, BT, AP, SAS, BTB)
        /// </summary>
        const int NB_OF_HI_PROGRAMS = 11;

        /// <summary>
        /// The labels for the HI programs when used on P5 and P6
        /// </summary>
        private readonly string[] LABELS_FOR_PROGRAMS = new string[] {
            "P1", "P2", "P3", "P4", "--", "AP", "SA", "SB", "SC", "IP", "BT"};

        /// <summary>
        /// The labels for the HI programs when used on P7 and later
        /// </summary>
        private readonly string[] LABELS_FOR_PROGRAMS_D = new string[] {
            "P1", "P2", "P3", "P4", "--", "AP", "SA", "SB", "SC"};

        /// <summary>
        /// Returns the input modes for all programs
        /// </summary>
        /// <returns>The input modes</returns>
        public byte[] GetInputModes()
        {
            // Returns the live data array, or null when nothing has been read, not a copy.
            return Data;
        }

        /// <summary>
        /// Returns the input mode for a specific program
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The input mode</returns>
        public byte GetInputMode(byte programIndex)
        {
            // Out-of-range indexes and missing data both read as 0.
            if (Data != null && programIndex < Data.Length)
            {
                return Data[programIndex];
            }
            return 0;
        }

        private string FormatInputMode(byte programIndex, string[] labels)
        {
            byte mode = GetInputMode(programIndex);
            return string.Format("{0}:{1,3}", labels[programIndex], mode);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            // Interface types below 5 use the 11-label list; all others use the 9-label list.
            var labels = (int)platform.InterfaceType < 5 ? LABELS_FOR_PROGRAMS : LABELS_FOR_PROGRAMS_D;
            for (byte i = 0; i < labels.Length; i++)
            {
                sb.Append(FormatInputMode(i, labels));
                // Line breaks after P4, AP and SC group the programs into rows, with two spaces
                // between entries otherwise.
                if (i == 3 || i == 5 || i == 8)
                {
                    sb.Append("\n");
                }
                else if (i < 10)
                {
                    sb.Append("  ");
                }
            }
            return sb.ToString();
        }

    }
}
