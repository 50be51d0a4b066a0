/*
 * Formats a volume table as text in three sections, no streaming, BTB streaming and iPhone
 * streaming, each listing mic, stream and unmute values per program.
 */
using System.Text;

namespace BLE.HI
{
    public class GNAllVolumes : PlatformProperty
    {
        /// <summary>
        /// One label per 9-byte block; a block holds three mic, stream, unmute triples, one for
        /// each streaming mode in section order.
        /// </summary>
        private readonly string[] LABELS_FOR_PROGRAMS = new string[]{ "P1", "P2", "P3", "P4", "--", "AP", "SA", "SB", "SC" };


        public override string ToString()
        {
            if (Data == null || Data.Length == 0)
                return "NoData";

            int len = Data.Length;
            StringBuilder bld = new StringBuilder();
            bld.AppendLine("No Streaming:");
            bld.AppendLine("    Mic | Stream | Unmute");
            for (int i = 0; i < len; i += 9)
            {
                bld.AppendLine(string.Format("{0, 3} {1,3} |    {2, 3} |    {3, 3}", 
                    LABELS_FOR_PROGRAMS[i/9] + ":", Data[i], Data[i+1], Data[i+2]));
            }

            bld.AppendLine("\nBTB Streaming:");
            bld.AppendLine("    Mic | Stream | Unmute");
            // Starting at offset 3 and stepping by 9 picks each block's second triple; for i = 12
            // the label index is 12 / 9 = 1, giving P2.
            for (int i = 3; i < len; i += 9)
            {
                bld.AppendLine(string.Format("{0, 3} {1,3} |    {2, 3} |    {3, 3}", 
                    LABELS_FOR_PROGRAMS[i / 9] + ":", Data[i], Data[i + 1], Data[i + 2]));
            }

            bld.AppendLine("\niPhone Streaming:");
            bld.AppendLine("    Mic | Stream | Unmute");
            for (int i = 6; i < len; i += 9)
            {
                bld.AppendLine(string.Format("{0, 3} {1,3} |    {2, 3} |    {3, 3}",
                    LABELS_FOR_PROGRAMS[i / 9] + ":", Data[i], Data[i + 1], Data[i + 2]));
            }

            return bld.ToString();
        }
    }
}
