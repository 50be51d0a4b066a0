/*
 * Holds one firmware update snapshot: the phase, completion as a fraction from 0 to 1, and the
 * seconds remaining. Equality compares the double with a float.Epsilon tolerance, and
 * FirmwareUpdateProgressHelper uses it to raise change events only when a value differs.
 */
using System;
using Newtonsoft.Json;

namespace Model
{
    public struct FirmwareUpdateProgress
    {
        [JsonProperty]
        public FirmwareUpdateManagerFirmwareUpdatePhase Phase { get; set; }

        [JsonProperty]
        public double PercentageCompleted { get; set; }

        [JsonProperty]
        public int EstimatedTimeToComplete { get; set; }

        public FirmwareUpdateProgress(FirmwareUpdateManagerFirmwareUpdatePhase phase, double percentageCompleted, int estimatedTimeToComplete)
        {
            Phase = phase;
            PercentageCompleted = percentageCompleted;
            EstimatedTimeToComplete = estimatedTimeToComplete;
        }

        public override string ToString()
        {
            // The percentage is shown as the fraction times 100, truncated to an int, so 0.5
            // prints as 50%.
            return string.Format("(Phase={0}, PercentageCompleted={1}%, EstimatedTimeToComplete={2}s)",Phase, (int) (PercentageCompleted * 100),EstimatedTimeToComplete);
        }

        #region -- overrides --

        public bool Equals(FirmwareUpdateProgress other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is FirmwareUpdateProgress && this == (FirmwareUpdateProgress)obj;
        }

        public static bool operator==(FirmwareUpdateProgress x, FirmwareUpdateProgress y)
        {
            // float.Epsilon is the smallest positive float, so only practically identical doubles
            // count as equal.
            return  x.Phase == y.Phase &&
                    Math.Abs(x.PercentageCompleted - y.PercentageCompleted) < float.Epsilon &&
                    x.EstimatedTimeToComplete == y.EstimatedTimeToComplete;
        }

        public static bool operator!=(FirmwareUpdateProgress x, FirmwareUpdateProgress y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            // The hash combines the three fields through a Tuple, so equal fields give the same
            // hash.
            var tuple = new Tuple<FirmwareUpdateManagerFirmwareUpdatePhase, double, int>(Phase, PercentageCompleted, EstimatedTimeToComplete);
            return tuple.GetHashCode();
        }
        #endregion -- overrides --
    }
}
