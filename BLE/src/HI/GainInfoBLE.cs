using System;
using System.Linq;

namespace BLE.HI
{
    /// <summary>
    /// One gain handle: the offsets for soft and for loud sounds, in the units of the bands.
    /// </summary>
    public struct GainHandle
    {
        public sbyte SoftOffset { get; set; }
        public sbyte LoudOffset { get; set; }

        public static GainHandle Default()
        {
            return new GainHandle();
        }

        public static GainHandle[] DefaultGainHandles(byte count)
        {
            return new GainHandle[count];
        }

        public static bool operator ==(GainHandle a, GainHandle b) => a.SoftOffset == b.SoftOffset && a.LoudOffset == b.LoudOffset;
        public static bool operator !=(GainHandle a, GainHandle b) => !(a == b);
        public override bool Equals(object obj) => obj is GainHandle && this == (GainHandle)obj;
        public override int GetHashCode() => SoftOffset * 256 + LoudOffset;
    }

    /// <summary>
    /// The tone of one program. P4/P5 instruments have bass and treble with a cutoff selector;
    /// P6 and D1 instruments have bass, middle and treble, two crossover selectors and 9 (P6) or
    /// 10 (D1) gain handles.
    /// </summary>
    public class GainInfoBLE
    {
        // Selector defaults: cutoff 1500 Hz, crossovers 1000 Hz and 3000 Hz.
        private const byte DefaultCutoffFrequencySelector = 5;
        private const byte DefaultCrossoverFrequencyLowSelector = 3;
        private const byte DefaultCrossoverFrequencyHighSelector = 6;

        public GainInfoBLE(sbyte bass, sbyte treble, byte cutoffFrequencySelector)
        {
            Bass = bass;
            Treble = treble;
            CutoffFrequencySelector = cutoffFrequencySelector;
            GainHandles = new GainHandle[0];
        }

        public GainInfoBLE(sbyte bass, sbyte middle, sbyte treble, byte crossoverFrequencyLowSelector, byte crossoverFrequencyHighSelector, GainHandle[] gainHandles)
        {
            Bass = bass;
            Middle = middle;
            Treble = treble;
            CrossoverFrequencyLowSelector = crossoverFrequencyLowSelector;
            CrossoverFrequencyHighSelector = crossoverFrequencyHighSelector;
            GainHandles = gainHandles;
        }

        public static GainInfoBLE Default(bool isP6D1, byte nbOfGainHandles = 0)
        {
            if (!isP6D1)
                return new GainInfoBLE(0, 0, DefaultCutoffFrequencySelector);
            return new GainInfoBLE(0, 0, 0, DefaultCrossoverFrequencyLowSelector, DefaultCrossoverFrequencyHighSelector, GainHandle.DefaultGainHandles(nbOfGainHandles));
        }

        public sbyte Bass { get; set; }
        public sbyte Middle { get; set; }
        public sbyte Treble { get; set; }
        public byte CutoffFrequencySelector { get; set; }
        public byte CrossoverFrequencyLowSelector { get; set; }
        public byte CrossoverFrequencyHighSelector { get; set; }
        public GainHandle[] GainHandles { get; private set; }

        public bool IsP4P5 => GainHandles.Length == 0;
        public bool IsP6 => GainHandles.Length == 9;
        public bool IsD1 => GainHandles.Length == 10;
        public bool MiddleSupported => !IsP4P5;
        public bool CutoffFrequencySelectorSupported => IsP4P5;
        public bool CrossoverFrequencySelectorsSupported => !IsP4P5;
        public bool GainHandlesSupported => !IsP4P5;

        public override bool Equals(object obj)
        {
            var other = obj as GainInfoBLE;
            return other != null && Bass == other.Bass && Middle == other.Middle && Treble == other.Treble
                && CutoffFrequencySelector == other.CutoffFrequencySelector
                && CrossoverFrequencyLowSelector == other.CrossoverFrequencyLowSelector
                && CrossoverFrequencyHighSelector == other.CrossoverFrequencyHighSelector
                && GainHandles.SequenceEqual(other.GainHandles);
        }

        public override int GetHashCode() => GainDataUtility.CreateGainDataFromGainInfo(this).Aggregate(17, (hash, b) => hash * 31 + b);
        public static bool operator ==(GainInfoBLE a, GainInfoBLE b) => Equals(a, b);
        public static bool operator !=(GainInfoBLE a, GainInfoBLE b) => !Equals(a, b);

        /// <summary>
        /// One line for the bands and selectors and, where there are gain handles, a second line
        /// with each handle as soft/loud.
        /// </summary>
        public override string ToString()
        {
            if (IsP4P5)
                return string.Format("Bass={0} Treble={1} Cutoff={2}", Bass, Treble, CutoffFrequencySelector);
            return string.Format("Bass={0} Middle={1} Treble={2} Crossover={3}/{4}\nHandles={5}", Bass, Middle, Treble,
                CrossoverFrequencyLowSelector, CrossoverFrequencyHighSelector, string.Join(" ", GainHandles.Select(h => h.SoftOffset + "/" + h.LoudOffset)));
        }
    }

    /// <summary>
    /// Converts tone settings to and from the bytes the instruments keep.
    /// P4/P5: [bass, treble, cutoff selector], the bands as signed bytes.
    /// P6 (12 bytes) and D1 (13 bytes): a 3-byte head, then one byte per gain handle. Head: byte 0
    /// bass (low nibble) and middle (high nibble), byte 1 treble (low nibble) and low crossover
    /// (high nibble), byte 2 high crossover. Handle: soft offset (low nibble), loud offset (high
    /// nibble). Bands and offsets go in steps of 4 as signed nibbles, e.g. -8 is stored as 0xE.
    /// </summary>
    public static class GainDataUtility
    {
        private const int HeadLength = 3;
        private const int Step = 4;

        /// <summary>
        /// The number of P6/D1 steps nearest to a P4/P5 value, e.g. 6 gives 2 and -5 gives -1.
        /// </summary>
        public static int ConvertValueFromP4P5RangeToP6D1Range(int value)
        {
            return (int)Math.Round(value / (double)Step, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Data shorter than 3 bytes gives the default.
        /// </summary>
        public static GainInfoBLE CreateGainInfoFromGainDataP4P5(byte[] data)
        {
            if (data == null || data.Length < 3)
                return GainInfoBLE.Default(false);
            return new GainInfoBLE((sbyte)data[0], (sbyte)data[1], data[2]);
        }

        public static GainInfoBLE CreateGainInfoFromGainDataP6(byte[] data)
        {
            return CreateGainInfoFromGainDataP6D1(data, 9);
        }

        public static GainInfoBLE CreateGainInfoFromGainDataD1(byte[] data)
        {
            return CreateGainInfoFromGainDataP6D1(data, 10);
        }

        /// <summary>
        /// Data of another length than head plus handles gives the default.
        /// </summary>
        private static GainInfoBLE CreateGainInfoFromGainDataP6D1(byte[] data, byte nbOfGainHandles)
        {
            if (data == null || data.Length != HeadLength + nbOfGainHandles)
                return GainInfoBLE.Default(true, nbOfGainHandles);
            var handles = new GainHandle[nbOfGainHandles];
            for (int i = 0; i < handles.Length; i++)
                handles[i] = new GainHandle { SoftOffset = Low(data[HeadLength + i]), LoudOffset = High(data[HeadLength + i]) };
            return new GainInfoBLE(Low(data[0]), High(data[0]), Low(data[1]), (byte)(data[1] >> 4), data[2], handles);
        }

        public static byte[] CreateGainDataFromGainInfo(GainInfoBLE gainInfo)
        {
            if (gainInfo.IsP4P5)
                return new byte[] { (byte)gainInfo.Bass, (byte)gainInfo.Treble, gainInfo.CutoffFrequencySelector };
            var data = new byte[HeadLength + gainInfo.GainHandles.Length];
            data[0] = Nibbles(gainInfo.Bass, gainInfo.Middle);
            data[1] = (byte)(Nibble(gainInfo.Treble) | gainInfo.CrossoverFrequencyLowSelector << 4);
            data[2] = gainInfo.CrossoverFrequencyHighSelector;
            for (int i = 0; i < gainInfo.GainHandles.Length; i++)
                data[HeadLength + i] = Nibbles(gainInfo.GainHandles[i].SoftOffset, gainInfo.GainHandles[i].LoudOffset);
            return data;
        }

        private static byte Nibbles(sbyte low, sbyte high) => (byte)(Nibble(low) | Nibble(high) << 4);
        private static int Nibble(sbyte value) => (value / Step) & 0x0F;
        private static sbyte Low(byte b) => Signed(b & 0x0F);
        private static sbyte High(byte b) => Signed(b >> 4);
        private static sbyte Signed(int nibble) => (sbyte)(((nibble ^ 8) - 8) * Step);
    }
}
