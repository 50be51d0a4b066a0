using System;
using System.Threading.Tasks;
using BLE.HI;
using Common;

namespace Model
{
    /// <summary>
    /// UC has the same value, 0x02, as HO, so converting 0x02 to a name can give either one.
    /// </summary>
    internal enum DeviceConfigurationToken
    {
        None = 0x00,
        HC = 0x01,
        HO = 0x02,
        NC = 0x03,
        NO = 0x04,
        LC = 0x05,
        LO = 0x06,
        UC = 0x02,
        EC = 0x07,
        EO = 0x08
    }

    /// <summary>
    /// Letters map to consecutive values starting at 0x00, for example O is 0x0E (14).
    /// </summary>
    internal enum ExtensionToken
    {
        A = 0x00,
        B = 0x01,
        C = 0x02,
        D = 0x03,
        E = 0x04,
        F = 0x05,
        G = 0x06,
        H = 0x07,
        I = 0x08,
        J = 0x09,
        K = 0x0A,
        L = 0x0B,
        M = 0x0C,
        N = 0x0D,
        O = 0x0E
    }

    /// <summary>
    /// Three-letter price point codes, matched by name (case-sensitive). Each family's codes stay
    /// together in this order: GetPricePointFamily picks the family by range.
    /// </summary>
    internal enum PricePointToken
    {
        None,
        Top, Prp, Pls, Prm, Bas, Bst, Bsp, Bsl, Bsb, Bdg, Bdt, Bdp, Bdb, Bdl,
        TST, TSP, TSB, TBT, TBP, TBL, TBB, TSL, TGT, TGP, TGB, TGL,
        PDT, PDP, PDB, PBT, PBP, PBL, PBB, PDL, PGT, PGP, PGB, PGL,
        STO, SPL, SBA, SBT, SBP, SBL, SBB, SBG, SGT, SGP, SGB, SGL,
        STT, STP, STB, STH, STM, STL, STV, STG, SHT, SMT, SLT, SVT,
        SPT, SPP, SPB, PSH, PSM, PSL, PSV, SPG, SHP, SMP, SLP, SVP
    }

    /// <summary>
    /// Two-letter project codes; the values are those of ProductInformationProject.
    /// </summary>
    internal enum ProjectToken
    {
        None = ProductInformationProject.None,
        Be = ProductInformationProject.Be
    }

    /// <summary>
    /// One-letter codes; the values are those of ProductInformationMicrophoneConfiguration.
    /// </summary>
    internal enum MicrophoneConfigurationToken
    {
        None = ProductInformationMicrophoneConfiguration.None,
        S = ProductInformationMicrophoneConfiguration.Single,
        D = ProductInformationMicrophoneConfiguration.Dual
    }

    /// <summary>
    /// One-letter codes; the values are those of ProductInformationWirelessConfiguration.
    /// </summary>
    internal enum WirelessConfigurationToken
    {
        None = ProductInformationWirelessConfiguration.None,
        W = ProductInformationWirelessConfiguration.Wireless
    }

    /// <summary>
    /// Hearing system battery setup
    /// </summary>
    [Flags]
    public enum HearingSystemBatterySetup
    {
        /// <summary>
        /// No battery used
        /// </summary>
        NoBatteries = 0,

        /// <summary>
        /// Rechargeable batteries only
        /// </summary>
        RechargeableOnly = 1 << 0,

        /// <summary>
        /// Normal non-rechargeable battery in use
        /// </summary>
        NonRechargeableOnly = 1 << 1,

        /// <summary>
        /// Mixed use of batteries of mixed types (no good)
        /// </summary>
        MixedBatteryTypes = RechargeableOnly | NonRechargeableOnly
    }

    /// <summary>
    /// Hearing system supports status
    /// </summary>
    public enum HearingSystemSupportedStatus
    {
        /// <summary>
        /// Not yet known = not received yet
        /// </summary>
        Undecided,

        /// <summary>
        /// Yes - the hearing system hardware is supported and we will allow sessions on it
        /// </summary>
        Supported,

        /// <summary>
        /// No - the hearing system hardware is not supported for this app but maybe for others
        /// </summary>
        OnlySupportedByOtherApp,

        /// <summary>
        /// No - the hearing system hardware is not supported at all
        /// </summary>
        NotSupported
    };

    /// <summary>
    /// Status of a discovered Hearing System.
    /// </summary>
    public enum DiscoveredHearingSystemStatus
    {
        /// <summary>
        /// Both sides were discovered.
        /// </summary>
        Complete,

        IncompleteLeftSideMissing,

        IncompleteRightSideMissing,

        /// <summary>
        /// Neither side was discovered.
        /// </summary>
        IncompleteBothSidesMissing
    }

    /// <summary>
    /// Describes the state of the trusted boot sequence.
    /// </summary>
    public enum ConnectionManagerTrustedBondPhase
    {
        /// <summary>
        /// No trusted boot in progress.
        /// </summary>
        None,

        /// <summary>
        /// A not trusted connection has been established, trusted boot not started yet.
        /// </summary>
        Connecting,

        /// <summary>
        /// Trusted boot process started.
        /// </summary>
        NotTrustedConnected,

        /// <summary>
        /// The request to start the trusted bond is in progress.
        /// </summary>
        StartingTrustedBond,

        /// <summary>
        /// Trusted boot send, waiting for response.
        /// </summary>
        WaitingForBoot,

        /// <summary>
        /// The instrument disconnected during booting, before the not-trusted reconnection.
        /// </summary>
        BootingDisconnected,

        /// <summary>
        /// Not trusted connection established after HI was disconnected after a request from device.
        /// </summary>
        BootingNotTrustedConnected,

        /// <summary>
        /// Trusted connection established - HIs are booting.
        /// </summary>
        TrustedConnected
    }

    /// <summary>
    /// The current state of discovery
    /// </summary>
    public enum ConnectionManagerDiscoverState
    {
        /// <summary>
        /// Unknown state.
        /// </summary>
        Undecided,

        /// <summary>
        /// Reconnecting to previously discovered hearing systems.
        /// </summary>
        Initialising,

        /// <summary>
        /// Reconnecting to previously discovered hearing systems (should not be counted, if system is paired to another iOS instance)
        /// </summary>
        DiscoverKnownHIs,

        /// <summary>
        /// Discovering previously unknown hearing systems.
        /// </summary>
        DiscoverUnknownHIs,

        /// <summary>
        /// Discovery has completed.
        /// </summary>
        Idle,

        /// <summary>
        /// Hearing instruments have been paired with the phone.
        /// </summary>
        Paired
    }

    /// <summary>
    /// The result of a discovery of the hearing system.
    /// </summary>
    public enum ConnectionManagerDiscoverIdleStatus
    {
        /// <summary>
        /// Currently not idle, discovery in process.
        /// </summary>
        NotIdle,

        /// <summary>
        /// Complete system found.
        /// </summary>
        OkCompleteSystem,

        /// <summary>
        /// Failed because bluetooth off.
        /// </summary>
        FailedBluetoothOff,

        /// <summary>
        /// Failed because no paired HIs found.
        /// </summary>
        FailedNoPairedHIs,

        /// <summary>
        /// Failed due to unsupported hearing instrument.
        /// </summary>
        FailedUnsupportedHIs,

        /// <summary>
        /// System partially discovered, but no more hearing instruments were found.
        /// </summary>
        FailedIncompleteSystem,

        /// <summary>
        /// Failed to create a trusted boot connection to the hearing system.
        /// </summary>
        FailedTrustedBondCreation,

        /// <summary>
        /// Failed because no trusted bond information could be found for one or more hearing instruments.
        /// </summary>
        FailedNoTrustedBondInformation,

        /// <summary>
        /// Failed to establish a trusted boot
        /// </summary>
        FailedTrustedBondEstablishment,

        /// <summary>
        /// Failed because trusted bond was aborted by user
        /// </summary>
        FailedTrustedBondAborted,

        /// <summary>
        /// Failed because the hearing instruments were disconnected.
        /// </summary>
        FailedHIsDisconnected,

        /// <summary>
        /// Failed because some unexpected error.
        /// </summary>
        FailedUnexpectedError,

        /// <summary>
        /// Timeout while searching for Hearing System
        /// </summary>
        FailedTimeout
    }

    /// <summary>
    /// Describes the active hearing instrument.
    /// </summary>
    public enum HearingInstrumentState
    {
        /// <summary>
        /// Hearing instrument is not used, e.g. it is not fitted.
        /// </summary>
        NotUsed,

        /// <summary>
        /// Hearing instrument is paired.
        /// </summary>
        Paired,

        /// <summary>
        /// Hearing instrument is connecting to BLE.
        /// </summary>
        Connecting,

        /// <summary>
        /// Hearing instrument is connected.
        /// </summary>
        Connected,

        /// <summary>
        /// Hearing instrument is in debug mode.
        /// </summary>
        DebugMode
    }

    /// <summary>
    /// Describes which side of a discovered Hearing System.
    /// </summary>
    public enum HearingInstrumentSide
    {
        /// <summary>
        /// Left hearing instrument.
        /// </summary>
        Left,

        /// <summary>
        /// Right hearing instrument.
        /// </summary>
        Right
    }

    /// <summary>
    /// Describes the hearing instrument channel. The name is based on the underlying key value coding.
    /// </summary>
    public enum HearingInstrumentMelody
    {
        /// <summary>
        /// Stop playing all melodies.
        /// </summary>
        Idle = 0x00,

        /// <summary>
        /// Disconnect
        /// </summary>
        Kill = 0x16,

        /// <summary>
        /// Busy signal
        /// </summary>
        Busy = 0x17,

        /// <summary>
        /// Volume has changed.
        /// </summary>
        VolumeChange = 0x05,

        /// <summary>
        /// Maximum or minimum volume has been reached.
        /// </summary>
        VolumeLimitReached = 0x06,

        /// <summary>
        /// Program 1 has been selected on both hearings instruments.
        /// </summary>
        Program1Selected = 0x01,

        /// <summary>
        /// Program 2 has been selected on both hearings instruments.
        /// </summary>
        Program2Selected = 0x02,

        /// <summary>
        /// Program 3 has been selected on both hearings instruments.
        /// </summary>
        Program3Selected = 0x03,

        /// <summary>
        /// Program 4 has been selected on both hearings instruments.
        /// </summary>
        Program4Selected = 0x04,

        /// <summary>
        /// Program 5 has been selected on both hearings instruments.
        /// </summary>
        DAIProgramSelected = 0x0B,

        /// <summary>
        /// Program 6 has been selected on both hearings instruments.
        /// </summary>
        AutoPhoneProgramSelected = 0x0A,

        /// <summary>
        /// Wireless connection is established and stream types are enabled.
        /// </summary>
        StreamingEnabled = 0x0C,

        /// <summary>
        /// Melody overlay started when streaming has been enabled from incoming Bluetooth Basic Pairing
        /// </summary>
        BTBStreamingEnabled = 0x10,

        /// <summary>
        /// Indicates someone wants to reach through the Hearing Instruments.
        /// </summary>
        BTPhoneRinging = 0x0E,

        /// <summary>
        /// Plays 5 seconds before activation.
        /// </summary>
        DelayedActivation5Sec = 0x15,

        /// <summary>
        /// Plays 10 seconds before activation.
        /// </summary>
        DelayedActivation10Sec = 0x09,

        /// <summary>
        /// Plays 20 seconds before activation.
        /// </summary>
        DelayedActivation20Sec = 0x13,

        /// <summary>
        /// Plays 30 seconds before activation.
        /// </summary>
        DelayedActivation30Sec = 0x14,

        /// <summary>
        /// Two melodies repeating.
        /// </summary>
        DeviceDiagnostics = 0x11,

        /// <summary>
        /// Flight mode has been activated.
        /// </summary>
        FlightMode = 0x0F,

        /// <summary>
        /// 75% Battery capacity has been reached
        /// </summary>
        LowBatteryWarning = 0x07,

        /// <summary>
        /// Power Down has been detected
        /// </summary>
        PowerDown = 0x08,

        /// <summary>
        /// Wireless pairing mode has been initiated and HIs are ready
        /// </summary>
        WirelessPairingSucceeded = 0x0D,

        /// <summary>
        /// Wireless mixin feature has been activated
        /// </summary>
        WirelessExit = 0x12,

    };

    /// <summary>
    /// Describes the hearing instrument channel. The name is based on the underlying key value coding.
    /// </summary>
    public enum HearingInstrumentLed
    {
        /// <summary>
        /// LED turned Off
        /// </summary>
        Idle = 0x00,

        /// <summary>
        /// Volume has changed.
        /// </summary>
        VolumeChange = 0x01,

        /// <summary>
        /// Maximum or minimum volume has been reached.
        /// </summary>
        VolumeMaxMin = 0x02,

        /// <summary>
        /// The HIs status has changed to Off
        /// </summary>
        Status1 = 0x03,

        /// <summary>
        /// The HIs status has changed to Initialisation
        /// </summary>
        Status2 = 0x04,

        /// <summary>
        /// The HIs status has changed to Ready
        /// </summary>
        Status3 = 0x05,

        /// <summary>
        /// 75% Battery capacity has been reached
        /// </summary>
        Status4 = 0x06,

        /// <summary>
        /// The HIs status has changed to Power Down
        /// </summary>
        Status5 = 0x07,

        /// <summary>
        /// Streaming 1 is on
        /// </summary>
        StatusStream = 0x08,

        /// <summary>
        /// Program 1 has been selected on both hearings instruments.
        /// </summary>
        Program1 = 0x09,

        /// <summary>
        /// Program 2 has been selected on both hearings instruments.
        /// </summary>
        Program2 = 0x0A,

        /// <summary>
        /// Program 3 has been selected on both hearings instruments.
        /// </summary>
        Program3 = 0x0B,

        /// <summary>
        /// Program 4 has been selected on both hearings instruments.
        /// </summary>
        Program4 = 0x0C,

        /// <summary>
        /// Program 5 has been selected on both hearings instruments.
        /// </summary>
        Program5 = 0x0D,

        /// <summary>
        /// The HIs program has changed to a streaming program
        /// </summary>
        ProgramStream = 0x0E,

        /// <summary>
        /// 10% Battery capacity has been reached
        /// </summary>
        LowBattery = 0x0F,

        /// <summary>
        /// Normal start-up, the HI has been turned on in normal mode
        /// </summary>
        NormalStart = 0x10,

        /// <summary>
        /// Flight mode start-up, the HI has been turned on in flight mode
        /// </summary>
        FlightModeStart = 0x11,

        /// <summary>
        /// Streaming 2 is on for streamer in place A
        /// </summary>
        StatusStreamerA = 0x12,

        /// <summary>
        /// Streaming 2 is on for streamer in place B
        /// </summary>
        StatusStreamerB = 0x13,

        /// <summary>
        /// Streaming 2 is on for streamer in place C
        /// </summary>
        StatusStreamerC = 0x14,

        /// <summary>
        /// Streaming 3 is on
        /// </summary>
        BTBStreamer = 0x15,

        /// <summary>
        /// The Hearing instrument is now connecting to BLE
        /// </summary>
        BTLEConnect = 0x16,

        /// <summary>
        /// The Hearing instrument is now disconnecting from BLE
        /// </summary>
        BTLEDisconnect = 0x17,

        /// <summary>
        /// There are at least one HI that is not connected and if it connects then it will make double LED
        /// </summary>
        BTLEDemoLed = 0x18,
    }

    /// <summary>
    /// Describes the Out-of-the-Box configuration.
    /// </summary>
    public enum HearingSystemConfiguration
    {
        /// <summary>
        /// Configuration unknown.
        /// </summary>
        None,

        /// <summary>
        /// Monaural, left fitting.
        /// </summary>
        MonauralLeft,

        /// <summary>
        /// Monaural, right fitting.
        /// </summary>
        MonauralRight,

        /// <summary>
        /// Binaural.
        /// </summary>
        Binaural,

        /// <summary>
        /// Hearing system of the AirRoss kind.
        /// </summary>
        AirRoss,

        /// <summary>
        /// Hearing system of the AirTechNV kind.
        /// </summary>
        AirTechNV
    }

    /// <summary>
    /// Indicates WHO is able to read and write to a given HIP parameter over the time.
    /// </summary>
    [Flags]
    public enum HICachedPropertyStrategy
    {
        /// <summary>
        /// Default behaviour
        /// </summary>
        None = 0,

        /// <summary>
        /// Fitting software is the only one who can change the property.
        /// </summary>
        Fitting = 1,

        /// <summary>
        /// Firmware is the only one who can change the property.
        /// </summary>
        Firmware = 2,

        /// <summary>
        /// Request value only when needed. 
        /// For debugging or attended logging procedures.
        /// </summary>
        OnlyOnRequest = 4
    }

    /// <summary>
    /// BLE Pairing is independent of the Firmware on the hearing instrument. BLE Pairing is however needed for Fitting and Firmware Update
    /// </summary>
    public enum HILLBondState
    {
        /// <summary>
        /// Explicit values, with Bonded as 0, so the default value of this enum is Bonded.
        /// </summary>
        Bonded = 0,
        Unbonded = 1,
    }

    /// <summary>
    /// Values indicating whether or not streaming is defined for left instrument.
    /// furthermore the active stream type, is value is given from hearing instrument level.
    /// </summary>
    public enum HIMixInState
    {
        /// <summary>
        /// MixIn features are not allowed neither actively used.
        /// </summary>
        NoMixIn = 0,

        /// <summary>
        /// MixIn feature by iOS streaming device.
        /// </summary>
        IPhoneMixIn = 1,

        /// <summary>
        /// Basic pairing with none iOS streaming device.
        /// </summary>
        BTBMixIn = 2
    }

    /// <summary>
    /// Defines Battery Charging State of the proxied <see cref="HearingInstrument"/>.
    /// </summary>
    public enum HIBatteryChargerState
    {
        /// <summary>
        /// Is not currently in a charging system.
        /// </summary>
        NotCharging = 0,

        /// <summary>
        /// Placed in a docking station or charging unit.
        /// </summary>
        Charging
    }

    /// <summary>
    /// Defines for which accessory type a binding is supported.
    /// </summary>
    public enum HIProximityPairingAccessoryType
    {
        /// <summary>
        /// Values are wire codes and are not contiguous; 0x07 and 0x0A–0x0B are unused here.
        /// </summary>
        NoAccessory = 0x00,

        SASType1 = 0x01,

        SpouseMicType1 = 0x02,

        SASType2 = 0x03,

        SpouseMicType2 = 0x04,

        SpouseMicProType2 = 0x05,

        SpouseMicMicroType2 = 0x06,

        StreamerAudioBTB = 0x08,

        GreenTin = 0x09,

        BteRemoteControl = 0x0C,

        SmartRemoteControl = 0x0D
    }

    /// <summary>
    /// Defines offset into NVM for hearing instrument binding information.
    /// </summary>
    public enum HIProximityPairingOffset
    {
        /// <summary>
        /// Offsets index binding slots. Keep them in step with the instrument's NVM layout.
        /// </summary>
        RemoteControl = 0x00,

        BTB = 0x01,

        StreamerA = 0x02,

        StreamerB = 0x03,

        StreamerC = 0x04,
    }

    /// <summary>
    /// NotIdle while an update runs, Ok on success, otherwise the Failed value gives the cause.
    /// </summary>
    public enum FirmwareUpdateManagerFirmwareUpdateIdleStatus
    {
        NotIdle,
        FailedWrongArgument,
        FailedInvalidOperation,
        FailedInvalidState,
        FailedWrongRFUPackage,
        FailedBluetoothOff,
        FailedHINotFoundInDFUMode,
        FailedHIDisconnected,
        FailedTrustedBondEstablishment,
        FailedCertificateError,
        FailedChunkError,
        FailedUpdateCompleteError,
        FailedRebootError,
        FailedToPrepareUpdateBattery,
        FailedUnexpectedError,
        FailedTimeout,
        Ok,
    }

    /// <summary>
    /// AwaitingRecovery is the state reported together with FirmwareUpdateRecoveryRequired.
    /// </summary>
    public enum FirmwareUpdateManagerState
    {
        Initialising,
        AwaitingRecovery,
        Idle,
        ApplyingFirmwareUpdate
    }

    public enum FirmwareUpdateManagerFirmwareUpdatePhase
    {
        /// <summary>
        /// Listed in the order an update moves through its phases.
        /// </summary>
        Idle,

        Initialising,
        SwitchingToDFUMode,
        WritingCertificate,
        WritingChunks,
        CompletingUpdate,
        SwitchingToNormalMode,
    }

    public enum FirmwareUpdateManagerHIMode
    {
        /// <summary>
        /// Result of looking for the instrument before or during an update.
        /// </summary>
        HIFoundInDFUMode,
        HIFoundInNormalMode,
        HINotFound
    }

    /// <summary>
    /// NotAborted is the default (0); the other values give why discovery stopped during reconnect.
    /// </summary>
    public enum DiscoveryAbortReason
    {
        NotAborted,
        TrustedBond,
        SecurityStatus,
        ProductInformation,
        Firmware,
        HearingSystemConfiguration,
        Disconnected,
        Timeout,
        SharedIndexNotSupported,
        Other
    }


    /// <summary>
    /// Useful global variables.
    /// </summary>
    public static class ConnectionManagerGlobals
    {
        /// <summary>
        /// Min value of progress.
        /// </summary>
        public const double ProgressMin = 0.0f;

        /// <summary>
        /// Max value of progress.
        /// </summary>
        public const double ProgressMax = 1.0f;
    }

    /// <summary>
    /// Progress values run from 0.0 to 1.0. The float literals widen exactly to double.
    /// </summary>
    public static class FirmwareUpdateGlobals
    {
        /// <summary>
        /// Min value of progress.
        /// </summary>
        public const double ProgressMin = 0.0f;

        /// <summary>
        /// Max value of progress.
        /// </summary>
        public const double ProgressMax = 1.0f;
    }

    /// <summary>
    /// discoverIdleStatus is NotIdle until discoverState reaches Idle.
    /// </summary>
    public delegate void DiscoverStateChanged(ConnectionManagerDiscoverState discoverState, ConnectionManagerDiscoverIdleStatus discoverIdleStatus);
    public delegate void DiscoverProgressChanged(double discoverProgress);

    public delegate void TrustedBondPhaseChanged(ConnectionManagerTrustedBondPhase trustedBondPhase);

    /// <summary>
    /// Internal only, so the abort reason does not leave the assembly.
    /// </summary>
    internal delegate void DiscoveryAbortedDuringReconnect(DiscoveryAbortReason abortReason);

    /// <summary>
    /// Manager to connect to and manage communication with hearing systems.
    /// </summary>
    public interface IConnectionManager : IManager
    {
        event DiscoverStateChanged DiscoverStateChanged;

        event DiscoverProgressChanged DiscoverProgressChanged;

        event TrustedBondPhaseChanged TrustedBondPhaseChanged;

        event TrustedBondRequired TrustedBondRequired;

        /// <summary>
        /// The current discover search.
        /// </summary>
        /// <value>The state of the discover.</value>
        ConnectionManagerDiscoverState DiscoverState { get; }

        /// <summary>
        /// The status of the finished discovery.
        /// </summary>
        ConnectionManagerDiscoverIdleStatus DiscoverIdleStatus { get; }

        /// <summary>
        /// The current discover progress.
        /// </summary>
        /// <value>The discover progress.</value>
        double DiscoverProgress { get; }

        /// <summary>
        /// The actual discovered HearingSystemDescriptor.
        /// </summary>
        HearingSystemDescriptor HearingSystemDescriptor { get; }

        /// <summary>
        /// The phase of trusted boot
        /// </summary>
        ConnectionManagerTrustedBondPhase TrustedBondPhase { get; }

        /// <summary>
        /// Checks OS-level Bluetooth pairing, which is separate from discovery state.
        /// </summary>
        bool AnyHearingInstrumentsPairedAtOSLevel();


        /// <summary>
        /// SuspendDiscovery and ResumeDiscovery toggle what DiscoverySuspended reports.
        /// </summary>
        bool DiscoverySuspended();
        void SuspendDiscovery();
        void ResumeDiscovery();

        /// <summary>
        /// Clears the actual HearingSystemDescriptor and set all connected hearing instruments to NotUsed state. Additionaly sets discover to NotIdle.
        /// The Reset method waits for all hearing instruments to be disconnected.
        /// </summary>
        Task Reset(bool descriptorState, bool discoverState);
        /// <summary>
        /// Starts polling. Whether it is needed before TriggerDiscoveryAttempt depends on the
        /// implementation.
        /// </summary>
        void StartPoll();

        /// <summary>
        /// Initiate the search for BLE devices.
        /// </summary>
        void TriggerDiscoveryAttempt(bool retryIfNoPairedHIsFound = false, Guid? seededDeviceIdLeft = null, Guid? seededDeviceIdRight = null);

        /// <summary>
        /// Is the discovery in progress?
        /// </summary>
        bool OngoingDiscovery();

        /// <summary>
        /// Disconnect from hearing system.
        /// You can make only one call to DisconnectAsync(). If called on an already disconnected system the method returns immediately.
        /// If DisconnectAsync is called multiple times during the disconnection process, every call to disconnect will wait for the same disconnection task.
        /// </summary>
        Task DisconnectAsync();

        /// <summary>
        /// Return the internal IHIPlatformBinding for a specific instrument
        /// </summary>
        /// <returns>The HIPlatformBingin for instrument.</returns>
        /// <param name="hearingInstrument">Hearing instrument.</param>
        IHIPlatformBinding GetHIPlatformBindingForHI(IHearingInstrument hearingInstrument);
        /// <summary>
        /// Two ways to establish the trusted bond; progress is reported through
        /// TrustedBondPhaseChanged.
        /// </summary>
        Task InitiateTrustedBondUsingBootAsync();
        Task InitiateTrustedBondUsingPasscodeAsync(string passcode);
        void AbortTrustedBond();

        void ClearTrustedBondInformation();
        // GetTrustedBondInformation(Guid) returns null if Guid not known.
        TrustedBondInformation? GetTrustedBondInformation(Guid uuid);

        // ConnectionManager reacts to going to sleep and resuming an active state.
        bool AppIsActive { get; }
        /// <summary>
        /// App lifecycle hooks that drive AppIsActive and background disconnection.
        /// </summary>
        void OnStart();
        void OnSleep();
        void OnResume();
        void OnActivate();
    }
}
