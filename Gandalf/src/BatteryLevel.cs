using System;

namespace Gandalf
{
    /// <summary>
    /// Values 1 to 10 form an ordered scale that can be compared numerically; NotUsed and
    /// NotConnected sit below it.
    /// </summary>
    public enum BatteryLevel
    {
        /// <summary>
        /// BatteryLvl not used, e.g. for disposables
        /// </summary>
        NotUsed = -1,
        /// <summary>
        /// No connection (Or low battery for Nano setup)
        /// </summary>
        NotConnected = 0,
        /// <summary>
        /// Empty
        /// </summary>
        Empty = 1,
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
        /// <summary>
        /// Battery half full
        /// </summary>
        Half = 5,
        Level6 = 6,
        Level7 = 7,
        Level8 = 8,
        Level9 = 9,
        /// <summary>
        /// Full charged battery
        /// </summary>
        Full = 10
    }
}
