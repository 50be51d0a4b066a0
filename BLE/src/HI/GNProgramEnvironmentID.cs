/*
 * Decodes seven 32-bit environment IDs, one per preset, from exactly 28 bytes of property data.
 * ToString prints one labelled line per preset, in hex and in decimal.
 */
using System.Linq;
using System.Text;


namespace BLE.HI
{
    public class GNProgramEnvironmentID : PlatformProperty
    {
        private const int NbOfHIManualPresets = 4;
        /// <summary>
        /// Four manual presets plus three more gives 7.
        /// </summary>
        private const int NbOfHIPresets = NbOfHIManualPresets + 3; // ManualPrograms + SAS + Clear + BTB Preset

        /// <summary>
        /// Every condition holds because NbOfHIPresets is 7, so all seven labels are set.
        /// </summary>
        private static readonly string[] LABELS_FOR_PRESETS = new string[] {
            NbOfHIPresets > 0 ? "P1" : "",
            NbOfHIPresets > 1 ? "P2" : "",
            NbOfHIPresets > 2 ? "P3" : "",
            NbOfHIPresets > 3 ? "P4" : "",
            NbOfHIPresets > 4 ? "AP" : "",
            NbOfHIPresets > 5 ? "SAS" : "",
            NbOfHIPresets > 6 ? "BTB" : ""  };


        public uint[] GetProgramEnvironmentIDs()
        {
            // Any length other than 28 bytes returns null rather than a partial array.
            if (Data != null && Data.Length == sizeof(uint) * NbOfHIPresets)
            {
                uint[] programEnvironmentIDs = new uint[NbOfHIPresets];
                // BlockCopy copies raw bytes, so each uint is read in the machine's byte order.
                System.Buffer.BlockCopy(Data, 0, programEnvironmentIDs, 0, sizeof(uint) * NbOfHIPresets);
                return programEnvironmentIDs;
            }
            return null;
        }

        public uint GetProgramEnvironmentID(byte presetIndex)
        {
            // An out-of-range index and missing data both return 0, the same value as a stored
            // zero ID.
            if (presetIndex < NbOfHIPresets)
            {
                var programEnvironmentIDs = GetProgramEnvironmentIDs();
                if (programEnvironmentIDs != null && presetIndex < programEnvironmentIDs.Length)
                {
                    return programEnvironmentIDs[presetIndex];
                }
            }
            return 0;
        }

        private string FormatProgramEnvironmentID(byte presetIndex)
        {
            var programEnvironmentID = GetProgramEnvironmentID(presetIndex);
            // For ID 255 at index 0, this gives "P1 : 0x000000FF -     255".
            return string.Format("{0,-3}: {1} - {2,7}", LABELS_FOR_PRESETS[presetIndex], "0x"+programEnvironmentID.ToString("X8"), programEnvironmentID);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            for (byte i = 0; i < NbOfHIPresets; i++)
            {
                sb.Append(FormatProgramEnvironmentID(i));
                // No newline is added after the last preset.
                if (i < NbOfHIPresets - 1)
                {
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }
    }
}
