/*
 * Value type for an RGBA color with byte channels, plus an IsEmpty flag that only the Empty
 * instance sets. Helpers derive new colors by scaling alpha, mixing channels, or parsing and
 * formatting hex; none of them changes the instance they are called on. Equality and hashing cover
 * all four channels and IsEmpty.
 */
using System;

namespace Gandalf
{
    public struct PelnoDor
    {
        /// <summary>
        /// Because equality includes IsEmpty, Empty differs from default(PelnoDor) and from
        /// FromHex("00000000"), even though all their channels are zero.
        /// </summary>
        public static PelnoDor Empty { get; } = new PelnoDor { Red = 0, Green = 0, Blue = 0, Alpha = 0, IsEmpty = true };
        public static readonly PelnoDor RedColor = new PelnoDor { Red = 255, Alpha = 255 };
        public static readonly PelnoDor WhiteColor = new PelnoDor { Red = 255, Green = 255, Blue = 255, Alpha = 255 };
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public byte Alpha { get; set; }
        public bool IsEmpty { get; private set; }


        /// <summary>
        /// Keeps RGB and scales alpha by 0.7 with truncation: alpha 255 becomes 178.
        /// </summary>
        public PelnoDor DefaultDisabledColor()
        {
            return new PelnoDor
            {
                Alpha = (byte)(Alpha * .7),
                Red = Red,
                Green = Green,
                Blue = Blue,
            };
        }

        /// <summary>
        /// Inputs are fractions from 0 to 1, and the cast truncates: white 0.5 gives 127 on each
        /// channel.
        /// </summary>
        public static PelnoDor FromWhiteAlpha(float white, float alpha = 1)
        {
            return new PelnoDor { Alpha = (byte)(alpha * 255), Red = (byte)(white * 0xff), Green = (byte)(white * 0xff), Blue = (byte)(white * 0xff) };
        }

        /// <summary>
        /// Multiplies the current alpha rather than replacing it: alpha 200 with 0.5 gives 100.
        /// </summary>
        public PelnoDor WithAlpha(float alpha)
        {
            return new PelnoDor { Alpha = (byte)(Alpha * alpha), Red = Red, Blue = Blue, Green = Green };
        }

        /// <summary>
        /// Blends RGB linearly toward color by factor and keeps this alpha: red 200 mixed with red
        /// 0 at 0.25 gives 150.
        /// </summary>
        public PelnoDor Mix(PelnoDor color, float factor)
        {
            var backFactor = 1.0f - factor;
            return new PelnoDor
            {
                Red = (byte)(Red * backFactor + color.Red * factor),
                Green = (byte)(Green * backFactor + color.Green * factor),
                Blue = (byte)(Blue * backFactor + color.Blue * factor),
                Alpha = Alpha
            };
        }

        public string ToHex()
        {
            // Writes AARRGGBB, with alpha first, matching the order FromHex
            // reads.
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", Alpha, Red, Green, Blue);
        }

        public static PelnoDor FromHex(string hex)
        {
            if (hex.StartsWith("#"))
                hex = hex.Substring(1, hex.Length - 1);

            // After an optional leading '#', six characters are read as RRGGBB with alpha 255, and
            // eight as AARRGGBB. For example, "#FF8000" gives red 255, green 128, blue 0. Non-hex
            // characters make Convert.ToByte throw FormatException.
            if (!(hex.Length == 6 || hex.Length == 8))
            {
                throw new ArgumentException("The hex values must be supplied using 2 charcters for each color channel (6 characters, or 8 characters, if the alpha channel value is also included). You may prefix the string with a # sign.");
            }
            int i = hex.Length == 8 ? 2 : 0;
            return new PelnoDor
            {
                Red = ParseChannel(hex.Substring(i, 2)),
                Green = ParseChannel(hex.Substring(i + 2, 2)),
                Blue = ParseChannel(hex.Substring(i + 4, 2)),
                Alpha = hex.Length > 6 ? ParseChannel(hex.Substring(0, 2)) : (byte)255
            };
        }


        private static byte ParseChannel(string value)
        {
            return Convert.ToByte(value, 16);
        }

        public bool Equals(PelnoDor other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is PelnoDor && this == (PelnoDor)obj;
        }

        public static bool operator ==(PelnoDor x, PelnoDor y)
        {
            return x.IsEmpty == y.IsEmpty && x.Alpha == y.Alpha && x.Blue == y.Blue && x.Green == y.Green && x.Red == y.Red;
        }

        public static bool operator !=(PelnoDor x, PelnoDor y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return new { IsEmpty, Alpha, Blue, Green, Red }.GetHashCode();
        }
    }
}
