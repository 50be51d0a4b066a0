using System.Linq;
using System.Text;
using Common;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read critical algorithm status
    /// </summary>
    public class GNCriticalAlgoStatus : PlatformProperty
    {
        /// <summary>
        /// Number of HI programs
        /// </summary>
        const int NB_OF_HI_PROGRAMS = 11;
        /// <summary>
        /// Number of status bits
        /// </summary>
        const int NB_OF_STATUS_BITS = 8;
        /// <summary>
        /// The labels for the programs
        /// </summary>
        private readonly string[] LABELS_FOR_PROGRAMS = new string[] {
            "P1", "P2", "P3", "P4", "--", "AP", "SA", "SB", "SC", "IP", "BT"};
        /// <summary>
        /// The labels for the status bits
        /// </summary>
        private readonly string[] LABELS_FOR_STATUS_BITS = new string[] {
            "TSG", "SAT", "FRQ", "E2V", "TIM", "GAI", "E2P", "EXB"};

        /// <summary>
        /// Returns the critical algo status for a specific program
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The critical algo status</returns>
        public BitVector GetCriticalAlgoStatus(byte programIndex)
        {
            // Expects two bytes per program, 22 bytes for 11 programs; only the first byte of each
            // pair is decoded.
            if (Data != null && Data.Length == 2 * NB_OF_HI_PROGRAMS && programIndex < NB_OF_HI_PROGRAMS)
            {
                // Program n's status comes from byte 2n, e.g. program 3 reads byte 6.
                var requestedProgramData = Data.Skip(programIndex * 2).Take(1).ToArray();
                return new BitVector(requestedProgramData, NB_OF_STATUS_BITS, LABELS_FOR_STATUS_BITS);
            }
            // An invalid index or unexpected data length yields an empty 8-bit vector, so every
            // flag reads false.
            return new BitVector(NB_OF_STATUS_BITS, LABELS_FOR_STATUS_BITS);
        }

        /// <summary>
        /// Gets the Transient Signal Generation status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The TSG status</returns>
        public bool GetTSGEnabled(byte programIndex)
        {
            // Bit 0 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[0];
        }

        /// <summary>
        /// Gets the Satisfy status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The SAT status</returns>
        public bool GetSatisfyEnabled(byte programIndex)
        {
            // Bit 1 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[1];
        }

        /// <summary>
        /// Gets the dynamic frequency lowering status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The FRQ status</returns>
        public bool GetFrequencyLoweringEnabled(byte programIndex)
        {
            // Bit 2 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[2];
        }
        
        /// <summary>
        /// Gets the End To End Volume Sync status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The E2V status</returns>
        public bool GetE2EVolumeSyncEnabled(byte programIndex)
        {
            // Bit 3 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[3];
        }
        
        /// <summary>
        /// Gets the iPhone gain timer status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The TIM status</returns>
        public bool GetTimerEnabled(byte programIndex)
        {
            // Bit 4 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[4];
        }
        
        /// <summary>
        /// Gets the iPhone gain handler status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The GAI status</returns>
        public bool GetIPhoneGainHandlerEnabled(byte programIndex)
        {
            // Bit 5 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[5];
        }

        /// <summary>
        /// Gets the End To End Program Sync status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The E2P status</returns>
        public bool GetE2EProgramSyncEnabled(byte programIndex)
        {
            // Bit 6 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[6];
        }

        /// <summary>
        /// Gets the extended bandwidth status
        /// </summary>
        /// <param name="programIndex">The program index</param>
        /// <returns>The EXB status</returns>
        public bool GetExtendedBandwidthEnabled(byte programIndex)
        {
            // Bit 7 of the program's status byte.
            return GetCriticalAlgoStatus(programIndex)[7];
        }

        private string FormatCriticalAlgoStatus(byte programIndex)
        {
            var criticalAlgoStatus = GetCriticalAlgoStatus(programIndex);
            // Relies on BitVector.ToString producing a label line followed by a value line; fewer
            // than two lines would throw here.
            var values = criticalAlgoStatus.ToString().Split('\n');
            var result = values[1]; // second line contains the values

            // programIndex must be below 11 to index the label array.
            return string.Format("{0}:{1}", LABELS_FOR_PROGRAMS[programIndex], result);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append("    ");
            for (byte i = 0; i < NB_OF_STATUS_BITS; i++)
            {
                sb.Append(LABELS_FOR_STATUS_BITS[i]);
                // The literal 7 is the last status bit index; it keeps a trailing space off the
                // header.
                if (i < 7)
                {
                    sb.Append(" ");
                }
            }
            sb.Append("\n");

            for (byte i = 0; i < NB_OF_HI_PROGRAMS; i++)
            {
                sb.Append(FormatCriticalAlgoStatus(i));
                // The literal 10 is the last program index; it keeps a trailing newline off the
                // output.
                if (i < 10)
                {
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

    }
}
