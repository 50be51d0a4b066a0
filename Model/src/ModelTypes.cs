/*
 * Small shared model types: a left/right data pair, the bimodal side and consent step enums, and
 * the delegate signatures for model events and callbacks.
 */
using BLE.HI;

namespace Model
{
    public class DataPair<TData>
    {
        /// <summary>
        /// Left and Right are readonly and set once in the constructor; null values are accepted
        /// for either side.
        /// </summary>
        public readonly TData Left;
        public readonly TData Right;

        public DataPair(TData left, TData right)
        {
            Left = left;
            Right = right;
        }
    }

    public enum BimodalSide
    {
        /// <summary>
        /// None is 0, so a default BimodalSide means no side; the persistence extension also
        /// returns None when nothing is stored.
        /// </summary>
        None = 0,
        Left = 1,
        Right = 2
    }

    public enum ConsentStepState
    {
        Pending = 0,
        Declined = 1,
        Accepted = 2,
        Selected = 3,
        NeedsReAsk = 4
    }

    internal delegate void AppStateChanged(bool isActive);
    public delegate void BatteryLowMelodyPlayed();
    public delegate void ConnectionProgressChanged(IHearingInstrument instrument);
    public delegate void CurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem);
    public delegate string GetDemoModeProgramName(int unifiedEnvId, ProgramAccessoryType accessoryType);
    public delegate void HearingSystemConfigurationChanged(HearingSystemConfiguration hearingSystemConfiguration);
    public delegate void HearingSystemFittingChanged();
    /// <summary>
    /// Picks the platform properties that IPlatformHolder.Map returns.
    /// </summary>
    internal delegate bool MapMethod(IPlatformHolder holder, IHIProperty property);
    public delegate void TrustedBondRequired();
    public delegate void ProgramChangeInitiated();
    public delegate void ProgramChangeCompleted();
}
