/*
 * Reads a platform property holding gain data for several programs and splits it into one
 * GainInfoBLE per program, choosing the per-program decoder from the total payload length.
 * GetGainInfos is the only parser; GetGainInfo and ToString both call it, so each call parses the
 * current Data again. After a disconnect Data is null and default entries are returned.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BLE.HI
{
    /// <summary>
    /// Read service for all gain data
    /// </summary>
    public class GNAllGainData : PlatformProperty
    {
        /// <summary>
        /// Number of HI programs
        /// </summary>
        private const int NB_OF_HI_PROGRAMS = 11;

        /// <summary>
        /// Gain label for each program
        /// </summary>
        private readonly string[] LABELS_FOR_PROGRAMS = new string[NB_OF_HI_PROGRAMS] { "P1", "P2", "P3", "P4", "--", "AP", "SA", "SB", "SC", "IP", "BT" };

        /// <summary>
        /// Read value
        /// </summary>
        /// <returns>All gain data</returns>
        override public Task<byte[]> InternalRead()
        {
            return base.InternalRead();
        }

        /// <summary>
        /// Reset information when device disconnect
        /// </summary>
        internal override void DeviceDisconnected()
        {
            Data = null;
            base.DeviceDisconnected();
        }

        /// <summary>
        /// Get list of gain info for each HI program
        /// </summary>
        public virtual GainInfoBLE[] GetGainInfos()
        {
            // A 132-byte payload (12 bytes times 11 programs) is decoded as 11 consecutive 12-byte
            // blocks with the P6 decoder.
            if ((Data != null) && (Data.Length == 12 * NB_OF_HI_PROGRAMS))
            {
                GainInfoBLE[] gainInfos = new GainInfoBLE[NB_OF_HI_PROGRAMS];
                for (int programIndex = 0; programIndex < gainInfos.Length; programIndex++)
                {
                    // Block programIndex starts at byte programIndex * 12, e.g. program 3 (label
                    // P4) occupies bytes 36 to 47.
                    byte[] gainData = Data.Skip(programIndex * 12).Take(12).ToArray();
                    gainInfos[programIndex] = GainDataUtility.CreateGainInfoFromGainDataP6(gainData);
                }  
                return gainInfos;
            }
            else if ((Data != null) && (Data.Length == 13 * (NB_OF_HI_PROGRAMS - 2)))
            {
                // A 117-byte payload (13 bytes times 9) holds only nine 13-byte blocks, decoded
                // with the D1 decoder; the last two slots are filled afterwards.
                GainInfoBLE[] gainInfos = new GainInfoBLE[NB_OF_HI_PROGRAMS];
                for (int programIndex = 0; programIndex < gainInfos.Length - 2; programIndex++)
                {
                    byte[] gainData = Data.Skip(programIndex * 13).Take(13).ToArray();
                    gainInfos[programIndex] = GainDataUtility.CreateGainInfoFromGainDataD1(gainData);
                }
                // Slots 9 and 10 (labels IP and BT) get defaults, since the 117-byte layout
                // carries no data for them.
                gainInfos[9] = GainInfoBLE.Default(true, 10);
                gainInfos[10] = GainInfoBLE.Default(true, 10);
                return gainInfos;
            }
            else
            {
                // Any other length, including null Data, yields eleven default entries, so every
                // branch returns an array of NB_OF_HI_PROGRAMS entries.
                return new GainInfoBLE[]{
                    GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9),
                    GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9),
                    GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9), GainInfoBLE.Default(true, 9)
                };
            }
        }

        /// <summary>
        /// Get gain info for specific HI program
        /// </summary>
        /// <param name="programIndex">HI program</param>
        // <returns>Gain info</returns>
        public GainInfoBLE GetGainInfo(byte programIndex)
        {
            // Indexes a freshly parsed array of 11 entries; a programIndex of 11 or more throws
            // IndexOutOfRangeException.
            return GetGainInfos()[programIndex];
        }

        /// <summary>
        /// Returns gain info as readable string
        /// </summary>
        /// <returns>Gain info as string</returns>
        public override string ToString()
        {
            GainInfoBLE[] gainInfos = GetGainInfos();
            StringBuilder stringBuilder = new StringBuilder();
            for (int programIndex = 0; programIndex < gainInfos.Length; programIndex++)
            {
                // A newline is added only between programs, so the result has no leading or
                // trailing line break.
                if (stringBuilder.Length > 0)
                    stringBuilder.Append("\n");
                stringBuilder.Append(string.Format("{0}: ", LABELS_FOR_PROGRAMS[programIndex]));
                // Multi-line gain text is split so that each continuation line can be indented
                // four spaces under its program label.
                string[] gainInfoString = gainInfos[programIndex].ToString().Split(new char[] { '\n' });
                for (int value = 0; value < gainInfoString.Length; value++)
                {
                    if (value > 0)
                        stringBuilder.Append("\n");
                    stringBuilder.Append(string.Format("{0}{1}", value == 0 ? "" : "    ", gainInfoString[value]));
                }
            }
            return stringBuilder.ToString();
        }
    }
}
