/*
 * Declares the user's hearing system as a set of instruments. They can be reached as a list, as
 * left and right, by side or by HIID bytes. Queries summarize all instruments at once (paired,
 * connecting, connected, charging, low battery, connectivity), and commands apply one program
 * selection or program name across the system. Configuration and fitting changes come as events.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Model
{
    /// <summary>
    /// The left and right instruments of the user, as HearingSystem models them.
    /// </summary>
    public interface IHearingSystem : INotifyPropertyChanged
    {
        event HearingSystemConfigurationChanged HearingSystemConfigurationChanged;
        event HearingSystemFittingChanged HearingSystemFittingChanged;

        IReadOnlyList<IHearingInstrument> HearingInstruments { get; }
        IHearingInstrument HILeft { get; }
        IHearingInstrument HIRight { get; }
        HearingSystemConfiguration GetHearingSystemConfiguration();
        void ForgetHearingSystemConfiguration();

        IHearingInstrument GetHearingInstrumentForSide(HearingInstrumentSide side);
        IHearingInstrument GetHearingInstrumentWithHIID(byte[] hiid);
        bool AnyPairedHearingInstruments();
        bool AnyConnectingHearingInstruments();
        bool AnyConnectedHearingInstruments();
        bool IsHIsCharging();
        bool HearingSystemFullyConnected();
        /// <summary>
        /// Each singular getter gives one instrument, while its plural partner gives the read-only
        /// list of every instrument in that state.
        /// </summary>
        IHearingInstrument GetPairedHearingInstrument();
        IReadOnlyList<IHearingInstrument> GetPairedHearingInstruments();
        IHearingInstrument GetConnectedHearingInstrument();
        IReadOnlyList<IHearingInstrument> GetConnectedHearingInstruments();
        IHearingInstrument GetHearingInstrumentWithBestAvailableState();
        bool AnyConnectedDevices();
        bool AnyConnectivityIssues();
        bool AnyLowBatteries();

        /// <summary>
        /// forceProgramChange defaults to false, so a plain call selects without forcing.
        /// </summary>
        void SetSelectedProgramIndex(ProgramIndex programIndex, bool forceProgramChange = false);
        /// <summary>
        /// The name goes with an explicit slot, whereas SetSelectedProgramIndex's index is the
        /// selection itself.
        /// </summary>
        void SetProgramName(string programName, ProgramIndex programIndex);
        bool AnyEnabledHighLevelTinnitusManagerFeaturesForStdFeaturesPrograms();
        bool IsFeatureEnabledForAnyStdFeaturesPrograms(string featureName);
    }
}
