/*
 * Holds a current and a moving-average signal strength in dB, each clamped to -108..-32 whenever
 * it is set. Percentages are derived from them linearly, and equality compares only the two dB
 * values.
 */
using System;

namespace Model
{
    public struct RSSIInfo
    {
        private int currentValuedB;
        public int CurrentValuedB
        {
            get { return currentValuedB; }
            set { currentValuedB = ConvertdBValueToValidRange(value); }
        }

        public int CurrentValuePercent
        {
            get { return ConvertRSSIdBToPercent(CurrentValuedB); }
        }

        private int movingAveragedB;
        public int MovingAveragedB
        {
            get { return movingAveragedB; }
            set { movingAveragedB = ConvertdBValueToValidRange(value); }
        }

        public int MovingAveragePercent
        {
            get { return ConvertRSSIdBToPercent(MovingAveragedB); }
        }

        public RSSIInfo(int currentValuedB, int movingAveragedB)
        {
            this.currentValuedB = ConvertdBValueToValidRange(currentValuedB);
            this.movingAveragedB = ConvertdBValueToValidRange(movingAveragedB);
        }

        public static RSSIInfo Default()
        {
            return new RSSIInfo(currentValuedB: -108, movingAveragedB: -108);
        }

        /// <summary>
        /// Identical to Default, so no signal reads as 0%.
        /// </summary>
        public static RSSIInfo NoSignal()
        {
            return Default();
        }

        public static RSSIInfo FullSignal()
        {
            return new RSSIInfo(currentValuedB: -32, movingAveragedB: -32);
        }

        public override string ToString()
        {
            return string.Format("(CurrentValuedB={0}dB, CurrentValuePercent={1}%, MovingAveragedB={2}dB, MovingAveragePercent={3}%)",
                CurrentValuedB, CurrentValuePercent,
                MovingAveragedB, MovingAveragePercent);
        }

        /// <summary>
        /// Values below -108 become -108 and values above -32 become -32, so -120 is stored as
        /// -108.
        /// </summary>
        private static int ConvertdBValueToValidRange(int dBValue)
        {
            if (dBValue < -108) return -108;
            if (dBValue > -32) return -32;

            return dBValue;
        }

        /// <summary>
        /// Maps -108..-32 onto 0..100: -70 gives 100 × 38 / 76 = 50, -32 gives 100 and -108 gives
        /// 0. A default-initialized struct holds 0 dB without passing the clamp, and this check
        /// makes it report 0%.
        /// </summary>
        private static int ConvertRSSIdBToPercent(int valuedB)
        {
            if (valuedB == 0) return 0; // Requirement spec. says that 0% will signal 0dB 

            return (int)Math.Round(100.0 * ((valuedB - -108)/(double)76));
        }

        public bool Equals(RSSIInfo other)
        {
            return this == other;
        }
        public override bool Equals(object obj)
        {
            return obj is RSSIInfo && this == (RSSIInfo)obj;
        }
        public static bool operator ==(RSSIInfo x, RSSIInfo y)
        {
            return (x.CurrentValuedB == y.CurrentValuedB)
                   &&
                   (x.MovingAveragedB == y.MovingAveragedB)
                   ;
        }
        public static bool operator !=(RSSIInfo x, RSSIInfo y)
        {
            return !(x == y);
        }
        public override int GetHashCode()
        {
            return new { CurrentValuedB, MovingAveragedB }.GetHashCode();
        }
    }
}
