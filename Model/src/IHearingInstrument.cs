/*
 * Declares the contract for one hearing instrument: its identity, side and connection state,
 * battery and charging, its program slots and the selected one, microphone and device volumes,
 * streaming and pairing status, gain, melody and LED, and the asynchronous calls that read data
 * from the instrument or apply a remote fine-tuning package. Because it is an
 * INotifyPropertyChanged, views can watch these properties. Connection progress, RSSI updates and
 * the battery-low melody come through their own events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Model
{
    /// <summary>
    /// One hearing instrument of a hearing system, as HearingInstrument models it.
    /// </summary>
    public interface IHearingInstrument : INotifyPropertyChanged
    {
        string UUID { get; }
        HearingInstrumentSide Side { get; }
        HearingInstrumentState State { get; }
        bool IsInUse { get; }
        bool IsBatchUpdating { get; }
        double ConnectingProgress { get; }
        event ConnectionProgressChanged ConnectionProgressChanged;
        event EventHandler<RSSIUpdatedEventArgs> RSSIUpdated;
        HearingInstrumentInfo Info { get; }

        byte BatteryLevel { get; }
        bool IsBatteryLevelLow { get; }
        bool BatteryChargingSupported { get; }
        HIBatteryChargerState BatteryChargerState { get; }
        HILLBondState LLBondState { get; }

        IReadOnlyList<IProgram> AllPrograms { get; }
        IReadOnlyList<IProgram> ManualPrograms { get; }
        IReadOnlyList<IProgram> StreamingPrograms { get; }
        IReadOnlyList<IProgram> AutoPrograms { get; }
        IReadOnlyList<IProgram> StdFeaturesPrograms { get; }
        IReadOnlyList<IProgram> FittedPrograms { get; }
        IReadOnlyList<IProgram> AvailablePrograms { get; }
        byte NbOfFittedManualPrograms { get; }
        bool OngoingProgramChange { get; }
        /// <summary>
        /// Both read and written. The value is a ProgramIndex: the eleven slots run from First (0)
        /// to BTB (10), and Undefined (0xFF) lies outside them.
        /// </summary>
        ProgramIndex SelectedProgramIndex { get; set; }
        uint AvailableProgramsVersion { get; }
        UInt64 LastFittedId { get; set; }
        /// <summary>
        /// The argument is a slot of ProgramIndex, not a position in one of the lists above, and
        /// slot 4 is NotUsed.
        /// </summary>
        IProgram GetProgramForIndex(ProgramIndex programIndex);
        IProgram GetSelectedProgram();
        bool IsSelectedProgramAtFittedValues();
        /// <summary>
        /// playMelody defaults to true, so a caller that wants a silent reset must pass false.
        /// </summary>
        void ResetSelectedProgramToFittedValues(bool playMelody = true);
        uint[] GetNativeEnvironmentIdsArray();
        byte[] GetAllStdFeaturesArray();

        Volume DefaultMicrophoneVolume { get; }
        Volume DefaultDeviceVolume { get; }
        /// <summary>
        /// Unlike the two default volumes above, these two can be set as well as read.
        /// </summary>
        Volume MicrophoneVolume { get; set; }
        Volume DeviceVolume { get; set; }

        bool HasDevice { get; }
        bool IsDeviceConnected { get; }
        bool MixInSupported { get; }
        HIMixInState MixInState { get; set; }
        bool IsStreamingAudio { get; }
        bool IsRemoteControlPaired { get; }
        bool IsBTBPaired { get; }

        bool SatisfyActivated { get; }
        ushort SatisfyProgress { get; }
        bool OngoingSatisfy { get; }
        bool GainInfoEnabled { get; }
        GainInfo GainInfo { get; set; }
        /// <summary>
        /// As with the reset above, playMelody defaults to true, so a silent change needs false.
        /// </summary>
        void SetGainInfo(GainInfo gainInfoParam, bool playMelody = true);
        HearingInstrumentMelody Melody { get; set; }
        event BatteryLowMelodyPlayed BatteryLowMelodyPlayed;
        HearingInstrumentLed Led { get; set; }

        bool IsRFTEnabled { get; }
        bool IsRFUEnabled { get; }
        bool GettingDeviceHistoryRecord { get; }
        bool ApplyingRemoteFineTuningPackage { get; }
        Place LastKnownLocation { get; set; }

        Task<byte[]> GetAllGainDataArrayAsync();
        Task<ADLInfo> GetADLInfoAsync();
        Task<byte[]> GetChallengeResponseAsync(byte[] challenge);
        Task<byte[]> GetDeviceHistoryRecordAsync(byte[] challenge);
        /// <summary>
        /// Both optional arguments default to null. Because the token is a nullable
        /// CancellationToken, a caller that leaves it out passes no token at all rather than
        /// CancellationToken.None.
        /// </summary>
        Task ApplyRemoteFineTuningPackageAsync(byte[] rftInitialAuthenticationPackage, byte[] encryptedFittingBlock, IProgress<double> progressObserver = null, CancellationToken? token = null);
    }
}
