/*
 * Typed views over the raw Data of platform properties: UTF-8 strings, colon-separated hex, an
 * 11-entry program mask, attenuation, the selected program index and network IDs. Getters decode
 * the last-read Data and fall back to empty or zero values when it is missing. Setters encode a
 * value and send it through Write. AttenuationProperty also fetches the platform's current-program
 * property, so that two-byte values carry the active program index.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace BLE.HI
{
    public class StringProperty : PlatformProperty
    {
        /// <summary>
        /// Formats bytes as upper-case hex pairs joined by colons; for example, {0x0A, 0x1B} gives
        /// 0A:1B. A null array makes BitConverter throw.
        /// </summary>
        static public string GetNetworkAddressFromBytes(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", ":");
        }

        /// <summary>
        /// Decodes UTF-8 up to the first zero byte; for example, {0x41, 0x42, 0x00, 0x43} gives AB.
        /// A null array, an empty array or a leading zero gives an empty string.
        /// </summary>
        static public string GetStringFromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes[0] == 0)
            {
                return "";
            }
            else
            {
                int len = bytes.Length;
                for (int i = 1; i < bytes.Length; i++)
                {
                    if (bytes[i] == 0)
                    {
                        len = i;
                        break;
                    }
                }
                return Encoding.UTF8.GetString(bytes, 0, len);
            }
        }

        public virtual string GetString()
        {
            return GetStringFromBytes(Data);
        }

        public override string ToString()
        {
            return "\"" + GetString() + "\"";
        }

        public virtual async Task<string> ReadString()
        {
            await Read();
            return GetString();
        }

        /// <summary>
        /// Null is passed to Write as is. An empty string is written as one zero byte, which
        /// GetStringFromBytes reads back as empty. Other strings are written as UTF-8 without a
        /// terminator.
        /// </summary>
        public virtual async Task SetString(string str)
        {
            if (str == null)
            {
                await Write(null);
            }
            else
            {
                if (str.Length == 0)
                {
                    await Write(new byte[1]);
                }
                else
                {
                    await Write(Encoding.UTF8.GetBytes(str));
                }
            }
        }
    }

    public class ByteArrayProperty : PlatformProperty
    {
        /// <summary>
        /// Uses the same colon hex format as GetNetworkAddressFromBytes, but null or empty Data
        /// gives an empty string.
        /// </summary>
        public string GetByteArray()
        {
            if (Data == null || Data.Length == 0)
            {
                return "";
            }
            else
            {
                return BitConverter.ToString(Data).Replace("-", ":");
            }
        }
        public override string ToString()
        {
            return GetByteArray();
        }
    }

    public class ProgramMaskProperty : PlatformProperty
    {
        /// <summary>
        /// Number of bits the BitVector exposes, one per label below.
        /// </summary>
        private const int NB_OF_HI_PROGRAMS = 11;
        private readonly string[] LABELS_FOR_PROGRAMS = new string[]
        {   "P1",
            "P2",
            "P3",
            "P4",
            "--",
            "AP",
            "SA",
            "SB",
            "SC",
            "IP",
            "BT"
        };

        private UInt32 bitSwap1(UInt32 x)
        {
            UInt32 m1 = 0x55555555;
            return ((x & m1) << 1) | ((x & ~m1) >> 1);
        }

        private UInt32 bitSwap2(UInt32 x)
        {
            UInt32 m2 = 0x33333333;
            return ((x & m2) << 2) | ((x & ~m2) >> 2);
        }

        private UInt32 bitSwap4(UInt32 x)
        {
            UInt32 m3 = 0x0F0F0F0F;
            return ((x & m3) << 4) | ((x & ~m3) >> 4);
        }

        /// <summary>
        /// Reverses the bit order of a byte by swapping adjacent bits, then pairs, then nibbles;
        /// for example, 0x01 becomes 0x02, then 0x08, then 0x80.
        /// </summary>
        private byte swapBits(byte value)
        {
            return (byte)bitSwap4(bitSwap2(bitSwap1(value)));
        }

        /// <summary>
        /// Needs exactly four bytes; any other length yields a mask with no bit set. When the first
        /// two bytes are zero, the 32-bit value is fully bit-reversed by reversing both byte order
        /// and each byte's bits, so {00, 00, 00, 03} becomes {C0, 00, 00, 00}. Otherwise Data is
        /// used as it is.
        /// </summary>
        public Common.BitVector GetProgramMask()
        {
            if (Data != null && Data.Length == 4)
            {
                if (Data[0] == 0 && Data[1] == 0)
                {
                    byte[] swapped = new byte[4];
                    for (int i = 0; i < 4; i++)
                        swapped[4 - i - 1] = swapBits(Data[i]);
                    return new Common.BitVector(swapped, NB_OF_HI_PROGRAMS, LABELS_FOR_PROGRAMS);
                }
                else
                {
                    return new Common.BitVector(Data, NB_OF_HI_PROGRAMS, LABELS_FOR_PROGRAMS);
                }
            }
            else
                return new Common.BitVector(new byte[4], NB_OF_HI_PROGRAMS, LABELS_FOR_PROGRAMS);
        }
        public override string ToString()
        {
            return GetProgramMask().ToString();
        }
    }


    /**
     * The attenuation property reads and writes the attenuation for a given program
     * 
     * The actual BLE property is a byte array.
     * 
     */
    public class AttenuationProperty : PlatformProperty
    {
        /// <summary>
        /// Fetched lazily from the platform and then kept. A two-byte Data value is read as program
        /// index then attenuation, and a one-byte value as the attenuation alone.
        /// </summary>
        GNCurrentActiveProgram currentProgram;
        /// <summary>
        /// Returns the second byte of a two-byte value, otherwise the first byte, and 0 when Data
        /// is null or empty.
        /// </summary>
        public byte GetAttenuation()
        {
            if (Data != null && Data.Length != 0)
            {
                if (Data.Length == 2)
                    return Data[1];
                else
                    return Data[0];
            }
            else
                return 0;
        }

        /// <summary>
        /// The written shape follows the cached Data: two bytes if the last read had two, otherwise
        /// a single byte.
        /// </summary>
        public async Task SetAttenuation(byte attenuation)
        {
            if (currentProgram == null) currentProgram = await platform.Get<GNCurrentActiveProgram>();

            if (Data != null && Data.Length == 2)
                await Write(new byte[] { currentProgram.GetCurrentActiveProgram(), attenuation });
            else
                await Write(new byte[] { attenuation });
        }

        /// <summary>
        /// Fetches the current-program property before reading, so that a later synchronous
        /// GetProgramIndex finds it cached.
        /// </summary>
        public override async Task<byte[]> InternalRead()
        {
            if(currentProgram==null) currentProgram = await platform.Get<GNCurrentActiveProgram>();
            return await base.InternalRead();
        }

        /// <summary>
        /// For a single-byte value, the index comes from the current-program property, blocking the
        /// calling thread on the lookup if that property is not cached yet.
        /// </summary>
        public byte GetProgramIndex()
        {
            if (Data != null && Data.Length == 2)
                return Data[0];
            else
            {
                if (currentProgram == null) currentProgram = platform.Get<GNCurrentActiveProgram>().Result;
                return currentProgram.GetCurrentActiveProgram();
            }
        }

        public override string ToString()
        {
            return GetAttenuation().ToString();
        }


        /// <summary>
        /// When the cached Data has two bytes, the first byte of the given array is overwritten
        /// with the current program, so the caller's array is modified and must hold at least one
        /// byte.
        /// </summary>
        public override async Task Write(byte[] data)
        {
            if (Data != null && Data.Length == 2)
            {
                if (currentProgram == null) currentProgram = await platform.Get<GNCurrentActiveProgram>();
                data[0] = currentProgram.GetCurrentActiveProgram();
            }
            await base.Write(data);
        }

        /// <summary>
        /// Only values of length one or two that match the cached length are compared; if either
        /// side is null, the write always goes ahead.
        /// </summary>
        public override async Task InternalWrite(byte[] data)
        {
            // If the new attenuation is the same, we don't need to write anything
            if (data != null && Data != null)
            {
                if (data.Length == 1 && Data.Length == 1 && data[0] == Data[0])
                    return;
                if (data.Length == 2 && Data.Length == 2 && data[0] == Data[0] && data[1] == Data[1])
                    return;
            }

            await base.InternalWrite(data);

        }

    }

    /**
     * The ProgramIndexSelector contains the currently selected program
     * 
     * 
     * The actual BLE property is a single byte.
     * 
     */
    public class ProgramIndexSelectorProperty : PlatformProperty
    {
        public byte GetProgramIndexSelector()
        {
            if (Data != null && Data.Length != 0)
                return Data[0];
            else
                return 0;
        }

        /// <summary>
        /// Shows the index with its label; for example, 5 gives "5 - AutoPhone". Indexes past the
        /// 11 labels show Unknown, and missing Data shows "0 - P1".
        /// </summary>
        public override string ToString()
        {
            string[] displayStrings = new string[]
            {
                "P1",
                "P2",
                "P3",
                "P4",
                "N/A",
                "AutoPhone",
                "SASA",
                "SASB",
                "SASC",
                "iPhone",
                "BTB"
            };

            string content = "Unknown";
            byte v = GetProgramIndexSelector();
            if (v < displayStrings.Length)
            {
                content = displayStrings[v];
            }
            return v + " - " + content;
        }

        /// <summary>
        /// Writes the index as a single byte.
        /// </summary>
        public async Task SetProgramIndexSelector(byte programIndex)
        {
            await Write(new byte[1] { programIndex });
        }



    }

    /**
     * NetworkIDs are byte arrays
     * 
     * 
     */
    public class NetworkIDProperty : ByteArrayProperty
    {
        public string GetNetworkID()
        {
            return GetByteArray();
        }


        /**
         * IsSet returns true if non-zero...
         * 
         */
        public bool IsSet
        {
            // Null or empty Data counts as not set.
            get
            {
                if (Data != null && Data.Length != 0)
                {
                    foreach (byte b in Data)
                        if (b != 0)
                            return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads Data big-endian with the first byte most significant; for example, {0x01, 0x02}
        /// gives 258, and null or empty Data gives 0.
        /// </summary>
        public virtual UInt64 ToLong()
        {
            UInt64 result = 0;
            if (Data != null)
            {
                for (int i = 0; i < Data.Length; i++)
                {
                    result |= (UInt64)Data[i] << (8 * (Data.Length - 1 - i)); ;
                }
            }
            return result;
        }
    }
}
