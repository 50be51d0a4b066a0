using System;

namespace BLE.HI
{
    /// <summary>
    /// Decodes the data log area; its layout is told apart only by length: 40 bytes for P4/P5, 12
    /// for P6.
    /// </summary>
    public class GNReadDatalogAreaResult : PlatformProperty
    {
        private const int NB_OF_HI_PRESETS = 7;
        private const byte DATA_LOGGING_AREA_LENGTH_P4_P5 = 40; // Size of DataLogging area on Chili P4/P5
        
        private const byte DATA_LOGGING_AREA_LENGTH_P6 = 12; // Size of DataLogging area on Chili P6
        
        private const byte TOTAL_USE_TIME_DWORD_OFFSET = 0; // Offset (32-bit word) of Total Use Time
        
        private const byte USE_TIME_PER_PRESET_DWORD_OFFSET = 1; // Offset (32-bit word) of Use Time per HI Preset
        
        private const byte TIMER_PROGRESS_DWORD_OFFSET = 1; // Offset (32-bit word) of Timer Progress
        
        private const byte SATISFY_PROGRESS_DWORD_OFFSET_P4_P5 = 9; // Offset (32-bit word) of Satisfy Progress
        
        private const byte SATISFY_PROGRESS_DWORD_OFFSET_P6 = 2; // Offset (32-bit word) of Satisfy Progress
        
        private const uint SATISFY_PROGRESS_LOCAL_MASK = 0x0000FFFF; // Mask Local  for Satisfy Progress Status, register 0x6C
        
        private const uint SATISFY_PROGRESS_REMOTE_MASK = 0xFFFF0000; // Mask Remote for Satisfy Progress Status, register 0x6C

        private static readonly String[] LABELS_FOR_PRESETS = { "P1", "P2", "P3", "P4", "AP", "SAS", "BTB" };
        
        // Swaps 16-bit Local and Remote words
        private uint SwapWords(uint value)
        {
            // Swaps the two 16-bit halves, e.g. 0x12345678 becomes 0x56781234.
            return ((value & SATISFY_PROGRESS_LOCAL_MASK) << 16) + ((value & SATISFY_PROGRESS_REMOTE_MASK) >> 16);
        }
        
        // Crops min/max value to signed int representation.
        private uint Crop32Bit(uint value)
        {
            // Any value with the top bit set is clamped to 0x7FFFFFFF before scaling.
            return (value & 0x80000000) != 0 ? 0x7FFFFFFF : value;
        }
        
        // Converts DataLogging duration (Coyote format) back to number of seconds
        private uint CoyoteTime2Seconds(uint coyoteTime)
        {
            // Each unit is about 5 seconds, e.g. 720 units give 3599 seconds.
            return (uint)(Crop32Bit(coyoteTime) * 4.99968);
        }
        
        // Returns Total Use Time of HI
        public uint GetTotalUseTime()
        {
            // Any other length returns 0, which looks the same as zero use time.
            if (Data != null && (IsP4P5() || IsP6()))
            {
                // Total Use Time is the same on P5 & P6 => Total Use Time is at index 0
                uint coyoteTime = BitConverter.ToUInt32(Data, 0); // Value in Coyote format, stored LSB first
                uint coyoteTimeCorrectlyOrdered = SwapWords(coyoteTime);
                return CoyoteTime2Seconds(coyoteTimeCorrectlyOrdered);
            }
            return 0;
        }

        private bool IsP4P5()
        {
            return Data != null && Data.Length == DATA_LOGGING_AREA_LENGTH_P4_P5;
        }
        
        private bool IsP6()
        {
            return Data != null && Data.Length == DATA_LOGGING_AREA_LENGTH_P6;
        }

        public bool IsUseTimePerPresetSupported
        {
            get { return IsP4P5(); } // Not available on P6
        }
        
        // Returns Use Time Per Preset of HI
        public uint GetUseTimePerPreset(byte presetIndex)
        {
            if (IsUseTimePerPresetSupported && (presetIndex < NB_OF_HI_PRESETS))
            {
                // Preset i is read from word 1+i, e.g. preset 0 at byte 4 and preset 6 at byte 28.
                uint coyoteTime = BitConverter.ToUInt32(Data, (USE_TIME_PER_PRESET_DWORD_OFFSET + presetIndex) * 4); // Value in Coyote format, stored LSB first
                uint coyoteTimeCorrectlyOrdered = SwapWords(coyoteTime);
                return CoyoteTime2Seconds(coyoteTimeCorrectlyOrdered);
            }
            return 0;
        }

        public bool IsTimerProgressSupported
        {
            get { return IsP6(); }
        }

        public uint GetTimerProgress()
        {
            if (IsTimerProgressSupported)
            {
                // Word 1 on P6, with halves swapped but not scaled to seconds.
                return SwapWords(BitConverter.ToUInt32(Data, 4));
            }

            return 0;
        }

        private uint GetSatisfyProgress()
        {
            if (IsP4P5())
            {
                // Word 9 at byte 36, the last word of the 40-byte area.
                return BitConverter.ToUInt32(Data, 36);
            }
            else if (IsP6())
            {
                // Word 2 at byte 8, the last word of the 12-byte area.
                return BitConverter.ToUInt32(Data, SATISFY_PROGRESS_DWORD_OFFSET_P6 * 4);
            }
            return 0;
        }
        
        // Returns Satisfy Progress of HI
        public ushort GetSatisfyProgressLocal()
        {
            // The low half holds this instrument's progress.
            return (ushort)(GetSatisfyProgress() & SATISFY_PROGRESS_LOCAL_MASK);
        }
        
        // Returns Satisfy Progress for partner ear
        public ushort GetSatisfyProgressRemote()
        {
            // The high half holds the partner ear's progress, moved down by the swap.
            return (ushort)(SwapWords(GetSatisfyProgress()) & SATISFY_PROGRESS_LOCAL_MASK);
        }

        private string FormatUseTime(uint useTime)
        {
            // The seconds are printed with h/m/s, e.g. 3725 gives "  1h02m05s".
            return string.Format("{0,6} {1,3}h{2,2}m{3,2}s", useTime, (int)useTime / 3600, ((int)useTime % 3600 / 60).ToString("D2"), ((int)useTime % 60).ToString("D2"));
        }

        public override string ToString()
        {
            var buffer = new System.Text.StringBuilder();

            buffer.AppendFormat("Use Time Tot.: {0}\n", FormatUseTime(GetTotalUseTime()));
            if (IsUseTimePerPresetSupported)
            {
                // The loop bound must match the label array length, 7.
                for (byte i = 0; i < NB_OF_HI_PRESETS; i++)
                {
                    buffer.AppendFormat("Use Time {0,-3} : {1}\n", LABELS_FOR_PRESETS[i], FormatUseTime(GetUseTimePerPreset(i)));
                }
            }
            if (IsTimerProgressSupported)
            {
                buffer.AppendFormat("Timer Progr. : 0x{0}\n", GetTimerProgress().ToString("X8"));
            }
            buffer.AppendFormat("Sat Progr Loc: 0x{0}\n", GetSatisfyProgressLocal().ToString("X4"));
            buffer.AppendFormat("Sat Progr Rem: 0x{0}", GetSatisfyProgressRemote().ToString("X4"));

            return buffer.ToString();
        }
    }
}
