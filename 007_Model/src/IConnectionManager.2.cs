using BLE.HI;
using BLE.HI.LL;
using BLE.HI.Trusted;
using Common;
using System;
using System.Threading.Tasks;

namespace Model
{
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
