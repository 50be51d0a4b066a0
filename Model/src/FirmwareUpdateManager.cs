/*
 * Runs an over-the-air firmware update of one hearing instrument over BLE.
 * ApplyFirmwareUpdateAsync checks the request and switches the instrument into DFU mode, or finds
 * it already there. It then connects and bonds to the DFU platform, writes a certificate and the
 * firmware chunks in MTU-sized blocks, signals completion, restarts the instrument and waits for
 * it to reconnect in normal mode. BLE and property callbacks signal ManualResetEvents that async
 * methods wait on through Task.Run, and all steps share the instrument, device, platform and
 * property fields. Recovery info is persisted while an update runs, so a later construction starts
 * in AwaitingRecovery, and failures pass through ApplyFirmwareUpdateHandleException, which tries
 * to bring the instrument back, cleans up and rethrows.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyveZo.XPlatform.CommonDataFormatAPI.Models;
using BLE;
using BLE.HI;
using BLE.HI.DFU;
using Common;
using System.Diagnostics;
using System.ComponentModel;
using System.Reflection;
using CyveZo.XPlatform.CloudCommonData;
using System.Linq;

namespace Model
{
    /// <summary>
    /// ApplyFirmwareUpdateAsync refuses to start while the progress phase is anything other than
    /// Idle, so at most one update is driven at a time.
    /// </summary>
    public class FirmwareUpdateManager : IFirmwareUpdateManager, IManager
    {
        #region Missing
        /// <summary>
        /// The body is empty, so shutdown leaves any running update, its events and its persisted
        /// recovery info as they are.
        /// </summary>
        public void OnManagerSystemShutdown()
        {
        }

        /// <summary>
        /// The body is empty; readiness is decided in the constructor from the persisted recovery
        /// info.
        /// </summary>
        public void OnManagerSystemReady()
        {
        }
        #endregion

        #region PRIVATE DEFINES
        #region - UPDATE MANAGER COMMANDS

        /// <summary>
        /// Each command is sent by WriteCommand as a one-byte payload to the DFU platform command
        /// property.
        /// </summary>
        private const byte DFUCommandUpdateAbort = 0x01; // identifier for abort task command for FireBoot
        private const byte DFUCommandUpdateComplete = 0x02; // identifier for update complete task command for FireBoot
        private const byte DFUCommandRestart = 0x03; // identifier for restart unit task command for FireBoot
        private const byte DFUCommandStatus = 0x04; // identifier for ask for status task command for FireBoot
        private const byte DFUCommandBatteryLevel = 0x05; // identifier for ask for status of battery level
        private const byte DFUCommandFirmwareVersion = 0x06; // identifier for ask for firmware version
        #endregion

        #region - DFU NOTIFY RESPONSE METADATA
        /// <summary>
        /// A notify payload shorter than this is ignored by both response parsers.
        /// </summary>
        private const byte DFUNotifyResponseLength = 4;

        /// <summary>
        /// A DFU status response must be exactly this long. For example, a 6-byte payload whose
        /// byte 2 is 0x20 carries its status code in byte 4.
        /// </summary>
        private const byte DFUNotifyResponseDFUStatusLength = 6;
        private const byte DFUNotifyResponseTypeOffset = 2;
        private const byte DFUNotifyResponseStatusOffset = 4;

        private const byte DFUNotifyResponseTypeWaiting = 0x01;
        private const byte DFUNotifyResponseTypeBatteryLevel = 0x03;
        private const byte DFUNotifyResponseTypeFirmwareVersion = 0x04;
        private const byte DFUNotifyResponseTypeDFUStatus = 0x20;

        /// <summary>
        /// The code here compares only two of these: RequestNextData after each certificate or
        /// chunk write, and AllChecksPassed after the update-complete command. Any other code is
        /// handled by the failure branch.
        /// </summary>
        private const byte DFUNotifyResponseStatusOK = 0x00;
        private const byte DFUNotifyResponseStatusRequestNextData = 0x01;
        private const byte DFUNotifyResponseStatusForcedDFU = 0x02;
        private const byte DFUNotifyResponseStatusInvalid4KCert = 0x03;
        private const byte DFUNotifyResponseStatusInvalidRadioCert = 0x04;
        private const byte DFUNotifyResponseStatusInvalidDSPCert = 0x05;
        private const byte DFUNotifyResponseStatusInvalidOSCert = 0x06;
        private const byte DFUNotifyResponseStatusInvalidAlgoCert = 0x07;
        private const byte DFUNotifyResponseStatusInvalidLewisCert = 0x08;
        private const byte DFUNotifyResponseStatusCertMismatch = 0x09;
        private const byte DFUNotifyResponseStatusRadioCertMismatch = 0x0A;
        private const byte DFUNotifyResponseStatusRadioVersionMismatch = 0x0B;
        private const byte DFUNotifyResponseStatusIllegalVersion = 0x0C;
        private const byte DFUNotifyResponseStatusIllegalAddress = 0x0D;
        private const byte DFUNotifyResponseStatusAllChecksPassed = 0x0E;
        private const byte DFUNotifyResponseStatusInvalidGATTCRC = 0x0F;

        #endregion
        #endregion

        #region PRIVATE FIELDS

        #region - VARIABLES PROVIDED DURING ApplyFirmwareUpdateAsync()
        /// <summary>
        /// Set by the constructor; the live hearing system is read once there and reused for every
        /// lookup by HIID.
        /// </summary>
        private IHearingModel _hearingModel;
        private IHearingSystem _hearingSystemLive;
        private IBLEManager _bleManager;
        private IHIPlatformDeviceManager _platformDeviceManager;
        private IConnectionManager _connectionManager;
        /// <summary>
        /// Set by both GetHIModeAsync and ApplyFirmwareUpdateAsync. The scan callback, the
        /// PropertyChanged handlers and the recovery snapshot all read it, so it must name the
        /// target instrument before any of them run.
        /// </summary>
        private IHearingInstrument hearingInstrument;
        /// <summary>
        /// Taken from the connection manager, or from the persisted recovery info when the manager
        /// has none. It is passed to EstablishTrustedBond and written into every recovery snapshot.
        /// </summary>
        private TrustedBondInformation? trustedBondInformation;
        private FirmwareUpdateData firmwareUpdateData;
        /// <summary>
        /// The certificate length plus all chunk lengths, used as the denominator for write
        /// progress.
        /// </summary>
        private int totalNbOfBytesToWrite;
        /// <summary>
        /// Grows by each block just before that block is written, and in simulation mode by each
        /// whole item.
        /// </summary>
        private int totalNbOfBytesWritten;
        /// <summary>
        /// The caller's optional observer for the current update; the progressHelper handler
        /// reports to it next to the public event.
        /// </summary>
        private IProgress<FirmwareUpdateProgress> progressObserver;
        #endregion

        #region - VARIABLES USED IN DFU MODE
        /// <summary>
        /// Filled by FoundScannedDevice when an advertisement carries the target serial number;
        /// null means no DFU-mode instrument was found.
        /// </summary>
        private IBLEDevice dfuDevice;
        private IHIPlatform dfuPlatform;
        /// <summary>
        /// The usable payload per write, computed in DiscoverDFUPlatform; WriteDataToProperty
        /// slices data by this size.
        /// </summary>
        private int mtuSize;
        /// <summary>
        /// Receives the instrument's DFU status responses; cleared to null by DisconnectAndCleanup.
        /// </summary>
        private PlatformNotify dfuPlatformNotifyProperty;
        private PlatformCommand dfuPlatformCommandProperty;
        #endregion

        #region - VARIABLES USED FOR SIMULATION OF FIRMWARE UPDATE
        /// <summary>
        /// When true, certificate and chunk writes become 100 ms delays, and simulatedError chooses
        /// which failure is raised at the matching step.
        /// </summary>
        private bool simulationMode;
        /// <summary>
        /// Loaded from the persisted IsInDFUMode flag in the constructor and cleared once
        /// RebootHearingInstrumentInDFUMode has restarted the instrument.
        /// </summary>
        private bool needsRebootInDFUMode = false;
        private FirmwareUpdateManagerFirmwareUpdateIdleStatus simulatedError = FirmwareUpdateManagerFirmwareUpdateIdleStatus.Ok;
        #endregion

        #region - MANAGER STATE
        /// <summary>
        /// Backing field for IsInDFUMode. ApplyFirmwareUpdateAsync writes it directly during
        /// preparation, because the property setter persists recovery info, which needs
        /// hearingInstrument and trustedBondInformation that are not resolved yet at that point.
        /// </summary>
        private bool isInDFUMode;
        /// <summary>
        /// Backing field for CriticalChangesMade. It becomes true once the certificate is accepted
        /// and goes into every FirmwareUpdateException created afterwards.
        /// </summary>
        private bool criticalChangesMade;

        /// <summary>
        /// Tracks phase and progress values. Its change event is wired in the constructor to the
        /// public event and to progressObserver.
        /// </summary>
        private FirmwareUpdateProgressHelper progressHelper = new FirmwareUpdateProgressHelper();
        private FirmwareUpdateManagerState firmwareUpdateManagerState = Model.FirmwareUpdateManagerState.Initialising;
        private FirmwareUpdateManagerFirmwareUpdateIdleStatus firmwareUpdateIdleStatus = FirmwareUpdateManagerFirmwareUpdateIdleStatus.Ok;
        #endregion

        #region - MANUAL RESET EVENTS
        /// <summary>
        /// Each event is created on first use by its property below. Callbacks on other threads Set
        /// it, while waiters block on it inside Task.Run.
        /// </summary>
        private ManualResetEvent findDFUDeviceMRE;
        private ManualResetEvent updateCompletedMRE;
        private ManualResetEvent waitForHINotConnectingMRE;
        private ManualResetEvent waitForHIConnectedMRE;
        /// <summary>
        /// Set only by the notify handler on AllChecksPassed, or by the simulation timer;
        /// UpdateCompleted resets it before each wait.
        /// </summary>
        private bool updateCompletedSucceeded;
        #endregion
        #endregion

        #region PUBLIC INTERFACE

        #region - CONSTRCUTOR
        /// <summary>
        /// The state begins as Initialising and is moved here to Idle or AwaitingRecovery,
        /// depending on whether recovery info survived from an earlier run.
        /// </summary>
        public FirmwareUpdateManager(IHearingModel hearingModel, IBLEManager bleManager, IHIPlatformDeviceManager platformDeviceManager, IConnectionManager connectionManager)
        {
            _hearingModel = hearingModel ?? throw new ArgumentNullException(nameof(hearingModel));
            _hearingSystemLive = _hearingModel.LiveHearingSystem;
            _bleManager = bleManager ?? throw new ArgumentNullException(nameof(bleManager));
            _platformDeviceManager = platformDeviceManager ?? throw new ArgumentNullException(nameof(platformDeviceManager));
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));

            // Every progress change goes to the public event and also to the observer of the
            // update in progress, if there is one.
            progressHelper.OnProgressChanged += (FirmwareUpdateProgress firmwareUpdateProgress) => {
                FirmwareUpdateProgressChanged?.Invoke(firmwareUpdateProgress);
                progressObserver?.Report(firmwareUpdateProgress);
            };

            var info = FirmwareUpdateRecoveryInfo.Get();
            if (info == null)
            {
                FirmwareUpdateManagerState = FirmwareUpdateManagerState.Idle;
            }
            else
            {
                // A stored IsInDFUMode of true means the instrument was left in DFU mode, so a
                // recovery update first restarts it from DFU mode.
                needsRebootInDFUMode = info.Value.IsInDFUMode;
                FirmwareUpdateManagerState = FirmwareUpdateManagerState.AwaitingRecovery;
            }
        }
        #endregion

        #region - EVENT HANDLING
        public event FirmwareUpdateManagerStateChanged FirmwareUpdateManagerStateChanged;

        /// <summary>
        /// Backing delegate for the custom accessors below. The state setter also raises it when
        /// the state enters AwaitingRecovery.
        /// </summary>
        private event FirmwareUpdateRecoveryRequired firmwareUpdateRecoveryRequired;
        public event FirmwareUpdateRecoveryRequired FirmwareUpdateRecoveryRequired
        {
            add
            {
                // A subscriber added while recovery is pending is notified at once with the stored
                // info. Because the whole delegate is invoked, earlier subscribers are called
                // again as well.
                firmwareUpdateRecoveryRequired += value;
                if (FirmwareUpdateManagerState == FirmwareUpdateManagerState.AwaitingRecovery)
                    firmwareUpdateRecoveryRequired(GetFirmwareUpdateRecoveryInfo().Value);
            }
            remove => firmwareUpdateRecoveryRequired -= value;
        }

        public event FirmwareUpdateProgressChanged FirmwareUpdateProgressChanged;
        #endregion

        #region - PROPERTIES
        /// <summary>
        /// The setter is internal and acts only on a real change. Entering AwaitingRecovery also
        /// raises the recovery event with the stored info.
        /// </summary>
        public FirmwareUpdateManagerState FirmwareUpdateManagerState
        {
            get => firmwareUpdateManagerState;
            internal set
            {
                if (value != firmwareUpdateManagerState)
                {
                    firmwareUpdateManagerState = value;
                    this.FirmwareUpdateManagerStateChanged?.Invoke(this.FirmwareUpdateManagerState);
                    if (firmwareUpdateRecoveryRequired != null && firmwareUpdateManagerState == FirmwareUpdateManagerState.AwaitingRecovery)
                        firmwareUpdateRecoveryRequired(GetFirmwareUpdateRecoveryInfo().Value);
                }
            }
        }

        /// <summary>
        /// A change persists a fresh recovery snapshot, which reads trustedBondInformation.Value,
        /// so the bond info must be present before this property is set.
        /// </summary>
        public bool IsInDFUMode
        {
            get => isInDFUMode;
            private set
            {
                if (value != isInDFUMode)
                {
                    isInDFUMode = value;
                    UpdateFirmwareUpdateRecoveryInfo();
                }
            }
        }

        /// <summary>
        /// Like IsInDFUMode, a change rewrites the persisted recovery snapshot so that a later run
        /// knows flash was modified.
        /// </summary>
        public bool CriticalChangesMade
        {
            get => criticalChangesMade;
            private set
            {
                if (value != criticalChangesMade)
                {
                    criticalChangesMade = value;
                    UpdateFirmwareUpdateRecoveryInfo();
                }
            }
        }

        public FirmwareUpdateProgress FirmwareUpdateProgress => progressHelper.FirmwareUpdateProgress;

        /// <summary>
        /// NotIdle while an update runs, Ok after success, and otherwise the failure code chosen by
        /// ApplyFirmwareUpdateHandleException.
        /// </summary>
        public FirmwareUpdateManagerFirmwareUpdateIdleStatus FirmwareUpdateIdleStatus
        {
            get => firmwareUpdateIdleStatus;
            set => firmwareUpdateIdleStatus = value;
        }

        #endregion

        #region - MANUAL RESET EVENTS
        /// <summary>
        /// The event is created unsignalled on first access; each user calls Reset before starting
        /// the work it waits for.
        /// </summary>
        private ManualResetEvent FindDFUDeviceMRE => findDFUDeviceMRE ?? (findDFUDeviceMRE = new ManualResetEvent(false));

        private ManualResetEvent UpdateCompletedMRE => updateCompletedMRE ?? (updateCompletedMRE = new ManualResetEvent(false));

        private ManualResetEvent WaitForHINotConnectingMRE => waitForHINotConnectingMRE ?? (waitForHINotConnectingMRE = new ManualResetEvent(false));

        private ManualResetEvent WaitForHIConnectedMRE => waitForHIConnectedMRE ?? (waitForHIConnectedMRE = new ManualResetEvent(false));


        #endregion

        #region - FIRMWARE UPDATE RECOVERY
        /// <summary>
        /// Returns null outside AwaitingRecovery, even while a snapshot is stored during a running
        /// update.
        /// </summary>
        public FirmwareUpdateRecoveryInfo? GetFirmwareUpdateRecoveryInfo()
        {
            return FirmwareUpdateManagerState == FirmwareUpdateManagerState.AwaitingRecovery ? FirmwareUpdateRecoveryInfo.Get() : null;
        }

        #region -- GetFirmwareUpdateRecoveryHIModeAsync HANDLING

        /// <summary>
        /// Releases the waiter in GetHIModeAsync as soon as the instrument's State changes to
        /// anything other than Connecting.
        /// </summary>
        private void HearingInstrumentOnPropertyChangedWaitForHINotConnecting(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingInstrument.State))
            {
                if (hearingInstrument.State != HearingInstrumentState.Connecting)
                    WaitForHINotConnectingMRE.Set();
            }
        }

        /// <summary>
        /// Outside AwaitingRecovery this returns HINotFound without scanning; otherwise it checks
        /// the instrument named by the stored HIID.
        /// </summary>
        public async Task<FirmwareUpdateManagerHIMode> GetFirmwareUpdateRecoveryHIModeAsync(bool awaitConnectedStateInNormalMode = true)
        {
            if (FirmwareUpdateManagerState != FirmwareUpdateManagerState.AwaitingRecovery)
                return FirmwareUpdateManagerHIMode.HINotFound;

            var recoveryInfo = GetFirmwareUpdateRecoveryInfo();
            if (recoveryInfo != null)
                return await GetHIModeAsync(recoveryInfo.Value.HIID, awaitConnectedStateInNormalMode);
            return FirmwareUpdateManagerHIMode.HINotFound;
        }
        #endregion

        #region -- GetHIModeAsync HANDLING
        /// <summary>
        /// A public entry to the same detection logic, for any HIID; ApplyFirmwareUpdateAsync also
        /// uses it to wait out a Connecting state.
        /// </summary>
        public async Task<FirmwareUpdateManagerHIMode> GetFirmwareUpdateHIModeAsync(byte[] hiid, bool awaitConnectedStateInNormalMode = true)
        {
            return await GetHIModeAsync(hiid, awaitConnectedStateInNormalMode);
        }

        /// <summary>
        /// A Paired instrument is searched for by BLE scan for up to 10 s. A match means it is
        /// advertising in DFU mode, and no match while still Paired means HINotFound. A Connected
        /// instrument, or a caller who does not want to wait, gets HIFoundInNormalMode. Otherwise
        /// the method waits with no timeout for State to leave Connecting and decides from the
        /// resulting state.
        /// </summary>
        private async Task<FirmwareUpdateManagerHIMode> GetHIModeAsync(byte[] hiid, bool awaitConnectedStateInNormalMode)
        {
            if (hiid == null)
                throw new ArgumentNullException(nameof(hiid));
            // An HIID is exactly 20 bytes; the same check guards ApplyFirmwareUpdateAsync.
            if (hiid.Length != 20)
                throw new ArgumentException(string.Format("Length of {0} must be {1}", nameof(hiid), 20));

            hearingInstrument = _hearingSystemLive.GetHearingInstrumentWithHIID(hiid);
            if (hearingInstrument == null || !hearingInstrument.IsInUse)
                return FirmwareUpdateManagerHIMode.HINotFound;

            if (hearingInstrument.State == HearingInstrumentState.Paired)
            {
                dfuDevice = null;
                FindDFUDeviceMRE.Reset();
                _bleManager.StartScanning(FoundScannedDevice);
                // The blocking wait runs on a pool thread so the caller's context stays free. The
                // result of WaitOne is ignored, and dfuDevice alone decides whether a device was
                // found.
                await Task.Run(() => FindDFUDeviceMRE.WaitOne(10000));
                if (dfuDevice == null)
                {
                    _bleManager.StopScanning();
                    // If the state changed during the scan, it falls through to the normal-mode
                    // checks below instead of returning.
                    if (hearingInstrument.State == HearingInstrumentState.Paired)
                        return FirmwareUpdateManagerHIMode.HINotFound;
                }
                else
                    return FirmwareUpdateManagerHIMode.HIFoundInDFUMode;
            }

            if (hearingInstrument.State == HearingInstrumentState.Connected || !awaitConnectedStateInNormalMode)
                return FirmwareUpdateManagerHIMode.HIFoundInNormalMode;

            // The handler is attached before Reset and the wait, and it is removed afterwards so
            // it does not outlive this call.
            hearingInstrument.PropertyChanged += HearingInstrumentOnPropertyChangedWaitForHINotConnecting;
            WaitForHINotConnectingMRE.Reset();
            await Task.Run(() => WaitForHINotConnectingMRE.WaitOne());
            hearingInstrument.PropertyChanged -= HearingInstrumentOnPropertyChangedWaitForHINotConnecting;

            if (hearingInstrument.State == HearingInstrumentState.Connected)
                return FirmwareUpdateManagerHIMode.HIFoundInNormalMode;

            return FirmwareUpdateManagerHIMode.HINotFound;
        }
        #endregion

        #region -- CancelFirmwareUpdateRecovery HANDLING
        /// <summary>
        /// Drops the stored recovery info and returns to Idle; in any other state it does nothing.
        /// </summary>
        public void CancelFirmwareUpdateRecovery()
        {
            if (FirmwareUpdateManagerState != FirmwareUpdateManagerState.AwaitingRecovery)
                return;
            ResetFirmwareUpdateRecoveryInfo();
            FirmwareUpdateManagerState = FirmwareUpdateManagerState.Idle;
        }
        #endregion

        #endregion

        #region - APPLY FIRMWARE UPDATE
        /// <summary>
        /// Drives the full update from pre-checks to reconnection. The listed exception types go
        /// through ApplyFirmwareUpdateHandleException, which records an idle status, attempts to
        /// bring the instrument back to normal mode, cleans up and rethrows.
        /// </summary>
        public async Task ApplyFirmwareUpdateAsync(byte[] hiid, FirmwareUpdateData firmwareUpdateData, IProgress<FirmwareUpdateProgress> progressObserver = null)
        {
            // This check sits outside the try block, so a second concurrent call throws straight
            // to its caller without running the failure handler against the update that is already
            // in progress.
            if (progressHelper.FirmwareUpdateProgress.Phase != FirmwareUpdateManagerFirmwareUpdatePhase.Idle)
                throw new InvalidStateException("Firmware update manager can only be activated when it is not already in use");
            try
            {
                #region -- Pre-Checks
                if (hiid == null)
                    throw new ArgumentNullException(nameof(hiid));
                if (hiid.Length != 20)
                    throw new ArgumentException(string.Format("Length of {0} must be {1}", nameof(hiid), 20));
                if (firmwareUpdateData == null)
                    throw new ArgumentNullException(nameof(firmwareUpdateData));

                // Non-null only in AwaitingRecovery, in which case the update must target the same
                // instrument as the stored snapshot.
                var recoveryInfo = GetFirmwareUpdateRecoveryInfo();
                if (recoveryInfo != null)
                {
                    if (FirmwareUpdateManagerState != FirmwareUpdateManagerState.AwaitingRecovery)
                        throw new InvalidStateException("Firmware update manager recovery info should only be present when awaiting recovery");
                    if (!HearingInstrumentInfo.CompareHIIDs(recoveryInfo.Value.HIID, hiid))
                        throw new InvalidOperationException("Firmware update must be for the hearing instrument that is awaiting recovery");
                }
                #endregion

                #region ---------- Prepare For Firmware Update
                // The state must change before the stored info is reset. The local recoveryInfo
                // keeps the old snapshot for the bond fallback and the DFU reboot decision further
                // down.
                FirmwareUpdateManagerState = FirmwareUpdateManagerState.ApplyingFirmwareUpdate;
                ResetFirmwareUpdateRecoveryInfo();
                this.firmwareUpdateData = firmwareUpdateData;
                // This must run after firmwareUpdateData is assigned, because it sums the
                // certificate and chunk lengths from that data.
                InitTotalNbOfBytesToWrite();
                totalNbOfBytesWritten = 0;
                this.progressObserver = progressObserver;
                progressHelper.Prepare(totalNbOfBytesToWrite);
                FirmwareUpdateIdleStatus = FirmwareUpdateManagerFirmwareUpdateIdleStatus.NotIdle;
                progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.Initialising);
                // The backing fields are written directly so that no recovery snapshot is
                // persisted before the instrument and bond info are known.
                isInDFUMode = false;
                criticalChangesMade = false;
                #endregion

                #region ---------- Init Phase
                // Updates run only on a real device in live mode; demo mode is rejected.
                if (!_hearingModel.RunningInDevice || _hearingModel.DemoMode)
                    throw new InvalidOperationException("Firmware update can only be activated when running in live mode on device");

                if (_hearingSystemLive.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
                    throw new InvalidOperationException("Firmware update requires known hearing instruments");

                hearingInstrument = _hearingSystemLive.GetHearingInstrumentWithHIID(hiid);
                if (hearingInstrument == null || hearingInstrument.State == HearingInstrumentState.NotUsed)
                    throw new ArgumentException("Hearing instrument with provided hiid is not part of current hearing system");
                if (!hearingInstrument.IsRFUEnabled)
                    throw new InvalidOperationException("RFU must be enabled on hearing instrument");

                // The bond is looked up by the instrument's UUID. When the connection manager has
                // none, the copy saved in the recovery snapshot is used.
                trustedBondInformation = _connectionManager.GetTrustedBondInformation(new Guid(hearingInstrument.UUID));
                if (trustedBondInformation == null && recoveryInfo != null)
                    trustedBondInformation = recoveryInfo.Value.TrustedBondInformation;
                if (trustedBondInformation == null)
                    throw new InvalidOperationException("Trusted bond information is not available for hearing instrument");

                // The first snapshot of this attempt is persisted here, with both flags false, so
                // an interrupted update can be recovered from now on.
                SetFirmwareUpdateRecoveryInfo();

                #endregion ---------- Init Phase
                #region ---------- Preparing / Switch To DFU Mode / Establish Trusted Bond With HI Using DFU Product Id

                progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.SwitchingToDFUMode);
                // Preparing progress advances through fixed marks: 0.2 here, 0.4 in StartDFUMode,
                // 0.6 in FindDFUDevice and 1.0 at the end of DiscoverDFUPlatform.
                progressHelper.UpdatePreparingPhaseProgress(0.2);

                // An instrument that is still connecting is waited on until it settles, so the
                // Connected check below sees its final state.
                if (hearingInstrument.State == HearingInstrumentState.Connecting)
                {
                    await GetFirmwareUpdateHIModeAsync(hiid);
                }

                // A Connected instrument is running normal firmware and is told to enter DFU mode
                // before the scan. Any other state assumes it is already in DFU mode, so a failed
                // scan there is reported as FailedHIDisconnected instead of
                // FailedHINotFoundInDFUMode.
                if (hearingInstrument.State == HearingInstrumentState.Connected)
                {
                    var hiPlatformBinding = _connectionManager.GetHIPlatformBindingForHI(hearingInstrument);
                    if (hiPlatformBinding == null || hiPlatformBinding.HIPlatform == null)
                    {
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedUnexpectedError);
                    }

                    await StartDFUMode(hiPlatformBinding.HIPlatform);
                    await FindDFUDevice(switchingToDFUMode: true);
                    // The simulated failure also clears IsInDFUMode, which persists the snapshot
                    // as not being in DFU mode.
                    if (simulationMode && simulatedError == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode)
                    {
                        IsInDFUMode = false;
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode);
                    }
                }
                else
                {
                    await FindDFUDevice(switchingToDFUMode: false);
                    if (simulationMode && simulatedError == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode)
                    {
                        IsInDFUMode = false;
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode);
                    }
                    // During recovery of an instrument left in DFU mode, it is first restarted
                    // from DFU mode and then switched back in, which yields a fresh dfuDevice for
                    // the steps below.
                    if (recoveryInfo != null && needsRebootInDFUMode)
                    {
                        await RebootHearingInstrumentInDFUMode();
                    }
                }

                // Order matters: BLE link, then HI platform, then trusted bond. Each step needs
                // the previous one, and each fails with FailedHIDisconnected.
                await ConnectDFUDevice();
                await CreateAndConnectDFUPlatform();
                await ObtainTrustedBond();
                #endregion ---------- Preparing / Switch To DFU Mode / Establish Trusted Bond With HI Using DFU Product Id
                #region ---------- Discovering DFU Platform
                // Discovery fixes mtuSize and caches the notify and command properties that the
                // write and command steps rely on.
                await DiscoverDFUPlatform();
                #endregion ---------- Discovering DFU Platform
                #region ---------- Writing Certificate Data
                progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.WritingCertificate);
                await WriteCertificate();
                #endregion ---------- Writing Certificate Data
                #region ---------- Writing Chunks
                progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.WritingChunks);
                await WriteChuncks();
                #endregion ---------- Writing Chunks
                #region ---------- Rebooting
                progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.CompletingUpdate);
                // The instrument must report that all checks passed before the restart command is
                // sent.
                await UpdateCompleted();
                progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.SwitchingToNormalMode);
                await RebootHearingInstrument();
                // DFU resources are dropped before waiting, because the instrument comes back
                // under its normal-mode connection.
                DisconnectAndCleanup();
                await WaitForHIConnected();
                #endregion
                #region ---------- Cleanup And Done
                // Success clears the stored snapshot, so the next construction starts Idle.
                ResetFirmwareUpdateRecoveryInfo();
                FirmwareUpdateIdleStatus = FirmwareUpdateManagerFirmwareUpdateIdleStatus.Ok;
                progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.Idle);
                FirmwareUpdateManagerState = FirmwareUpdateManagerState.Idle;
                #endregion ---------- Cleanup And Done
            }
            #region -- EXCEPTION HANDING
            catch (ArgumentNullException argumentNullException)
            {
                await ApplyFirmwareUpdateHandleException(argumentNullException);
            }
            catch (ArgumentException argumentException)
            {
                await ApplyFirmwareUpdateHandleException(argumentException);
            }
            catch (InvalidOperationException invalidOperationException)
            {
                await ApplyFirmwareUpdateHandleException(invalidOperationException);
            }
            catch (InvalidStateException invalidStateException)
            {
                await ApplyFirmwareUpdateHandleException(invalidStateException);
            }
            catch (FirmwareUpdateException firmwareUpdateException)
            {
                await ApplyFirmwareUpdateHandleException(firmwareUpdateException);
            }
            #endregion
        }
        #region -- ApplyFirmwareUpdateAsync UTILITY METHIDS

        /// <summary>
        /// True whenever the progress phase is not Idle, which is the same condition that blocks a
        /// new ApplyFirmwareUpdateAsync.
        /// </summary>
        public bool OngoingFirmwareUpdate()
        {
            return this.FirmwareUpdateProgress.Phase != FirmwareUpdateManagerFirmwareUpdatePhase.Idle;
        }

        /// <summary>
        /// Captures the current progress and CriticalChangesMade, so the catcher knows how far the
        /// update got and whether flash had been modified.
        /// </summary>
        private FirmwareUpdateException CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus idleStatus)
        {
            return new FirmwareUpdateException(idleStatus, progressHelper.FirmwareUpdateProgress, CriticalChangesMade);
        }

        /// <summary>
        /// A BLE failure and a null property both become FailedHIDisconnected, so callers never
        /// receive a null property.
        /// </summary>
        private async Task<T> GetProperty<T>(IHIPlatform platform) where T : class, IHIProperty
        {
            T property;
            try
            {
                property = await platform.Get<T>();
            }
            catch (BLEDeviceException)
            {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }

            if (property == null)
            {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }

            return property;
        }

        /// <summary>
        /// The certificate length plus every chunk length. For example, a 512-byte certificate with
        /// chunks of 4096 and 2048 bytes gives 6656.
        /// </summary>
        private void InitTotalNbOfBytesToWrite()
        {
            totalNbOfBytesToWrite = 0;
            totalNbOfBytesToWrite += firmwareUpdateData.GetFirmwareCertificateRawData().Length;
            foreach (var chunk in firmwareUpdateData.FirmwareChunks)
                totalNbOfBytesToWrite += chunk.ChunkDataLength;
        }

        /// <summary>
        /// Persists the side, HIID, bond info and both flags. hearingInstrument and
        /// trustedBondInformation must already be set, since .Value on a null bond throws.
        /// </summary>
        private void FirmwareUpdateRecoveryInfoSet()
        {
            FirmwareUpdateRecoveryInfo.Set(new FirmwareUpdateRecoveryInfo(hearingInstrument.Side, hearingInstrument.Info.HIID, trustedBondInformation.Value, IsInDFUMode, CriticalChangesMade));
        }

        /// <summary>
        /// Used when an attempt first persists its snapshot.
        /// </summary>
        private void SetFirmwareUpdateRecoveryInfo()
        {
            FirmwareUpdateRecoveryInfoSet();
        }

        /// <summary>
        /// Used by the IsInDFUMode and CriticalChangesMade setters to refresh the snapshot after a
        /// flag changes.
        /// </summary>
        private void UpdateFirmwareUpdateRecoveryInfo()
        {
            FirmwareUpdateRecoveryInfoSet();
        }

        /// <summary>
        /// Clears the persisted snapshot; GetFirmwareUpdateRecoveryInfo then has nothing to return.
        /// </summary>
        private void ResetFirmwareUpdateRecoveryInfo()
        {
            FirmwareUpdateRecoveryInfo.Reset();
        }

        /// <summary>
        /// Sends the start-DFU request over the normal-mode platform. Failing to get the property
        /// is still reported as FailedHIDisconnected.
        /// </summary>
        private async Task StartDFUMode(IHIPlatform hiPlatform)
        {
            progressHelper.UpdatePreparingPhaseProgress(0.4);
            var startDFUProperty = await GetProperty<GNStartDFU>(hiPlatform);
            try
            {
                await startDFUProperty.StartDFUMode();
            }
            catch (BLEDeviceException)
            {
                // We consider the exception as the result of a successfull invocation of the DFU Mode method, as the HI reacts very fast.
            }
        }

        /// <summary>
        /// Scanner callback. Only an advertisement whose serial number equals the target
        /// instrument's is accepted; it stops the scan and releases the waiter.
        /// </summary>
        private void FoundScannedDevice(IBLEDevice device, BLEAdvertisementPackage advertisementPackage, int rssi)
        {
            if (advertisementPackage != null && advertisementPackage.SerialnumberAsLong == hearingInstrument.Info.SerialNumberAsLong)
            {
                dfuDevice = device;
                _bleManager.StopScanning();
                FindDFUDeviceMRE.Set();
            }
        }

        /// <summary>
        /// Scans for up to 30 s. A hit sets IsInDFUMode, which persists the snapshot. A miss stops
        /// the scan and picks the failure code from switchingToDFUMode.
        /// </summary>
        private async Task FindDFUDevice(bool switchingToDFUMode)
        {
            progressHelper.UpdatePreparingPhaseProgress(0.6);
            dfuDevice = null;
            FindDFUDeviceMRE.Reset();
            _bleManager.StartScanning(FoundScannedDevice);
            await Task.Run(() => FindDFUDeviceMRE.WaitOne(30000));
            if (dfuDevice == null)
            {
                _bleManager.StopScanning();
                if (switchingToDFUMode)
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode);
                else
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }
            IsInDFUMode = true;
        }

        /// <summary>
        /// Connects with a 5000 ms timeout. If Connect throws, dfuDeviceState keeps its
        /// Disconnected start value, so the state check below still fails.
        /// </summary>
        private async Task ConnectDFUDevice()
        {
            var dfuDeviceState = BLEDeviceState.Disconnected;
            try
            {
                dfuDeviceState = await dfuDevice.Connect(5000, true);
            }
            catch (BLEDeviceDisconnectedException)
            {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }
            catch (BLEDeviceException)
            {
                // We consider a successfull connection as one that results in the current state being Connected
            }

            if (dfuDeviceState != BLEDeviceState.Connected)
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
        }

        /// <summary>
        /// If Connect throws, dfuPlatform stays null and the check below reports
        /// FailedHIDisconnected.
        /// </summary>
        private async Task CreateAndConnectDFUPlatform()
        {
            dfuPlatform = null;
            try
            {
                dfuPlatform = await _platformDeviceManager.Connect(dfuDevice);
            }
            catch (BLEDeviceDisconnectedException)
            {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }
            catch (BLEDeviceException)
            {
                // We consider a successfull creation as one where the platform is non-null and that results in the current state being Connected
            }

            if (dfuPlatform == null || dfuPlatform.State != HIPlatformConnectionState.Connected)
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
        }

        /// <summary>
        /// Runs the bond method the platform reports on each attempt. AuthExceptions other than
        /// SharedIndexNotSupported, and BLE read or write exceptions, are retried after 2 s. The
        /// counter allows 10 retries, so the 11th failure throws. The platform must end in
        /// TrustedBondEstablished.
        /// </summary>
        private async Task ObtainTrustedBond()
        {
            bool recoverableExceptionDuringTrustedBondEstablishment = false;
            int nbOfRetryAttempts = 0;
            do
            {
                var trustedBondMethod = dfuPlatform.TrustedBondMethod;
                string dfuPlatformMethodName = "";
                try
                {
                    if (recoverableExceptionDuringTrustedBondEstablishment)
                    {
                        // Trace: the first failure sets the flag, this branch clears it, the count
                        // becomes 1 and the attempt repeats. When a failure arrives with the count
                        // already at 10, the else branch throws.
                        if (nbOfRetryAttempts < 10)
                        {
                            recoverableExceptionDuringTrustedBondEstablishment = false;
                            ++nbOfRetryAttempts;
                            await Task.Delay(2000);
                        }
                        else
                        {
                            throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
                        }
                    }

                    if (trustedBondMethod == HIPlatformTrustedBondMethod.TrustedBond)
                    {
                        dfuPlatformMethodName = "CreateTrustedBondForDFU";
                        await dfuPlatform.CreateTrustedBondForDFU();
                    }
                    else
                    {
                        dfuPlatformMethodName = "EstablishTrustedBond";
                        await dfuPlatform.EstablishTrustedBond(trustedBondInformation.Value);
                    }
                }
                catch (AuthException authException)
                {
                    if (authException is SharedIndexNotSupported)
                    {
                        // This failure is not retried, because repeating the attempt cannot
                        // succeed.
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedTrustedBondEstablishment);
                    }
                    else
                    {
                        recoverableExceptionDuringTrustedBondEstablishment = true;
                    }
                }
                catch (BLEDeviceException deviceException)
                {
                    if (deviceException is BLEDeviceWriteException || deviceException is BLEDeviceReadException)
                    {
                        recoverableExceptionDuringTrustedBondEstablishment = true;
                    }
                    else
                    {
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
                    }
                }
            }
            while (recoverableExceptionDuringTrustedBondEstablishment);

            if (dfuPlatform.State != HIPlatformConnectionState.TrustedBondEstablished)
            {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }
        }

        /// <summary>
        /// Asks for an MTU of 176 and then reads the value in effect. Three bytes are removed for
        /// the ATT header and the result is rounded down to even. For example, 176 gives 173, then
        /// 172 after masking with 0xFFFE.
        /// </summary>
        private async Task DiscoverDFUPlatform()
        {
            var mtuProperty = await GetProperty<DFUMtu>(dfuPlatform);
            try
            {
                if(dfuPlatform != null && dfuPlatform.Device != null)
                {
                  await dfuPlatform.Device.RequestMTU(176);
                }
                mtuSize = (ushort)((await mtuProperty.ReadMTU()) - 3) & 0xFFFE;
            }
            catch (BLEDeviceException)
            {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }

            // The notify and command properties are cached for the write, completion and restart
            // steps, which read them from these fields.
            dfuPlatformNotifyProperty = await GetProperty<PlatformNotify>(dfuPlatform);
            dfuPlatformCommandProperty = await GetProperty<PlatformCommand>(dfuPlatform);
            progressHelper.UpdatePreparingPhaseProgress(1.0);
        }

        /// <summary>
        /// Writes the data in mtuSize blocks and then waits for one notify response. It returns the
        /// status byte from a well-formed DFU status response, or -1 for anything else. For
        /// example, 700 bytes with mtuSize 172 are sent as four blocks of 172 and one of 12.
        /// </summary>
        private async Task<int> WriteDataToProperty(IHIProperty property, byte[] data)
        {
            var nbOfBytesToWrite = data.Length;
            var nbOfBytesWritten = 0;

            // Cleared before writing so that the wait below cannot pick up a response left over
            // from the previous item.
            dfuPlatformNotifyProperty.Reset();

            // Write data to property. Will be done in MTU size blocks.
            while (nbOfBytesToWrite > 0)
            {
                var dataBlock = new byte[Math.Min(nbOfBytesToWrite, mtuSize)];
                nbOfBytesToWrite -= dataBlock.Length;
                Array.Copy(data, nbOfBytesWritten, dataBlock, 0, dataBlock.Length);
                nbOfBytesWritten += dataBlock.Length;
                // The running total is counted before the block is written, so after a failed
                // write it already includes that block.
                totalNbOfBytesWritten += dataBlock.Length;
              try
              {
                await property.Write(dataBlock);
              }
              catch (BLEDeviceException)
              {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
              }
            }

            byte[] response;
            try
            {
                response = await dfuPlatformNotifyProperty.WaitForResponse();
            }
            catch (BLEDeviceException)
            {
              throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
            }

            // A null, short, wrongly sized or non-status response gives -1, which callers treat as
            // a failure.
            if (response != null && response.Length >= DFUNotifyResponseLength)
            {
                if (response.Length == DFUNotifyResponseDFUStatusLength && response[DFUNotifyResponseTypeOffset] == DFUNotifyResponseTypeDFUStatus)
                {
                    return response[DFUNotifyResponseStatusOffset];
                }
            }

            return -1;
        }

        /// <summary>
        /// Writes the certificate as a single item. Only a RequestNextData reply counts as
        /// acceptance; it records write step 1 of chunk count plus 1 and sets CriticalChangesMade.
        /// </summary>
        private async Task WriteCertificate()
        {
            var dfuCertificateWrtProperty = await GetProperty<DFUCertificateWrt>(dfuPlatform);
            var dfuCertificate = firmwareUpdateData.GetFirmwareCertificateRawData();
            var nbOfBytesToWrite = dfuCertificate.Length;
            var nbOfBytesWritten = 0;

            int status;
            if (simulationMode)
            {
                await Task.Delay(100);
                totalNbOfBytesWritten += nbOfBytesToWrite;
                status = DFUNotifyResponseStatusRequestNextData;
                // Simulation still fails if the DFU link has dropped, as a real write would.
                if (dfuDevice == null || dfuDevice.State != BLEDeviceState.Connected)
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
                if (simulatedError == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedCertificateError)
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedCertificateError);
            }
            else
                status = await WriteDataToProperty(dfuCertificateWrtProperty, dfuCertificate);

            if (status == DFUNotifyResponseStatusRequestNextData)
            {
                nbOfBytesWritten += dfuCertificate.Length;
                // For example, with 3 chunks this reports step 1 of 4 and the byte totals written
                // so far.
                this.progressHelper.UpdateWritingPhaseProgress(1, firmwareUpdateData.FirmwareChunks.Count + 1, this.totalNbOfBytesWritten, this.totalNbOfBytesToWrite);
                // From here on the snapshot records that flash was modified, and every later
                // FirmwareUpdateException carries true in its last argument.
                CriticalChangesMade = true;
            }
            else
            {
                throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedCertificateError);
            }
        }

        /// <summary>
        /// Writes each chunk in order and requires RequestNextData after every one; any other reply
        /// aborts with FailedChunkError. An empty chunk list writes nothing and returns.
        /// </summary>
        private async Task WriteChuncks()
        {
            var dfuFlashWriteProperty = await GetProperty<DFUFlashWrt>(dfuPlatform);
            var nbOfBytesToWrite = 0;
            foreach (var chunk in firmwareUpdateData.FirmwareChunks)
                nbOfBytesToWrite += chunk.ChunkDataLength;
            var nbOfBytesWritten = 0;
            var nbOfChunksWritten = 0;

            foreach (var chunk in firmwareUpdateData.FirmwareChunks)
            {
                int status;
                if (simulationMode)
                {
                    await Task.Delay(100);
                    totalNbOfBytesWritten += chunk.ChunkDataLength;
                    status = DFUNotifyResponseStatusRequestNextData;
                    if (dfuDevice == null || dfuDevice.State != BLEDeviceState.Connected)
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
                    if (simulatedError == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedChunkError)
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedChunkError);
                }
                else
                    status = await WriteDataToProperty(dfuFlashWriteProperty, chunk.Data);

                if (status == DFUNotifyResponseStatusRequestNextData)
                {
                    nbOfBytesWritten += chunk.ChunkDataLength;
                    ++nbOfChunksWritten;
                    // Steps count from 2 because the certificate took step 1. For example, after
                    // the second of 3 chunks this reports step 3 of 4.
                    progressHelper.UpdateWritingPhaseProgress(nbOfChunksWritten + 1, firmwareUpdateData.FirmwareChunks.Count + 1, totalNbOfBytesWritten, totalNbOfBytesToWrite);
                }
                else
                {
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedChunkError);
                }
            }
        }

        /// <summary>
        /// With no cached command property, nothing is sent and no error is raised.
        /// </summary>
        private async Task WriteCommand(byte command)
        {
            if (dfuPlatformCommandProperty != null)
            {
                await dfuPlatformCommandProperty.Write(new byte[] { command });
            }
            else
            {
                // When in simulation mode we have no dfu platform command property.
            }
        }

        #region -- UPDATE COMPLETE
        /// <summary>
        /// Any well-formed DFU status response ends the completion wait, but only AllChecksPassed
        /// marks it as a success.
        /// </summary>
        private void PlatformNotifyPropertyOnPropertyChangedUpdateCompleted(IHIProperty property)
        {
            var notifyData = property.Data;
            if (notifyData != null && notifyData.Length >= DFUNotifyResponseLength)
            {
                if (notifyData.Length == DFUNotifyResponseDFUStatusLength && notifyData[DFUNotifyResponseTypeOffset] == DFUNotifyResponseTypeDFUStatus)
                {
                    var dfuStatus = notifyData[DFUNotifyResponseStatusOffset];
                    if (dfuStatus == DFUNotifyResponseStatusAllChecksPassed)
                        updateCompletedSucceeded = true;
                    UpdateCompletedMRE.Set();
                }
            }
        }

        /// <summary>
        /// Sends update-complete and waits up to 40 s for the verdict. A 2 s timer advances the
        /// completing progress on each tick and ends the wait early if the DFU link drops; in
        /// simulation it reports success after 8 ticks, about 16 s. Without success, a dropped link
        /// gives FailedHIDisconnected and a live link gives FailedUpdateCompleteError.
        /// </summary>
        private async Task UpdateCompleted()
        {
            var timer = new Common.Timer(TimeSpan.FromSeconds(2));
            int nbOfTimerTicks = 0;
            timer.timerExpired += (object sender, EventArgs e) => {
                ++nbOfTimerTicks;
                progressHelper.UpdateCompletingPhaseProgress();
                if (simulationMode && nbOfTimerTicks >= 8)
                {
                    updateCompletedSucceeded = true;
                    UpdateCompletedMRE.Set();
                }
                else if (dfuDevice == null || dfuDevice.State != BLEDeviceState.Connected)
                    UpdateCompletedMRE.Set();
                else
                    timer.Restart();
            };
            timer.StartTimer();
            // The handler is attached and the event reset before the command is written, so a fast
            // reply cannot arrive unseen.
            dfuPlatformNotifyProperty.OnPropertyChanged += PlatformNotifyPropertyOnPropertyChangedUpdateCompleted;
            updateCompletedSucceeded = false;
            UpdateCompletedMRE.Reset();
            if (simulationMode)
            {
                if (simulatedError == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedUpdateCompleteError)
                {
                    // Both early exits detach the handler and stop the timer so that neither can
                    // touch the state after the throw.
                    dfuPlatformNotifyProperty.OnPropertyChanged -= PlatformNotifyPropertyOnPropertyChangedUpdateCompleted;
                    timer.StopTimer();
                    timer = null;
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedUpdateCompleteError);
                }
            }
            else
            {
                try
                {
                    await WriteCommand(DFUCommandUpdateComplete);
                }
                catch (BLEDeviceException)
                {
                    dfuPlatformNotifyProperty.OnPropertyChanged -= PlatformNotifyPropertyOnPropertyChangedUpdateCompleted;
                    timer.StopTimer();
                    timer = null;
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
                }
            }
            // The result of WaitOne is ignored; updateCompletedSucceeded alone decides the
            // outcome.
            await Task.Run(() => UpdateCompletedMRE.WaitOne(40000));
            dfuPlatformNotifyProperty.OnPropertyChanged -= PlatformNotifyPropertyOnPropertyChangedUpdateCompleted;
            timer.StopTimer();
            timer = null;
            if (!updateCompletedSucceeded)
            {
                if (dfuDevice == null || dfuDevice.State != BLEDeviceState.Connected)
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
                else
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedUpdateCompleteError);
            }
        }
        #endregion

        #region -- REBOOTING
        /// <summary>
        /// Sends the restart command. updateProgress is false on the failure path and during the
        /// DFU-mode reboot, so rebooting progress is not reset there.
        /// </summary>
        private async Task RebootHearingInstrument(bool updateProgress = true)
        {
            if (updateProgress)
                progressHelper.UpdateRebootingPhaseProgress(0);
            try
            {
                await WriteCommand(DFUCommandRestart);
            }
            catch (BLEDeviceException)
            {
                // We consider the exception as the result of a successfull invocation of the restart command, as the HI reacts very fast.
            }
        }

        /// <summary>
        /// Connects, bonds and discovers in DFU mode only to send restart, then drops the link but
        /// keeps firmwareUpdateData. After a fixed 15 s it switches the instrument back into DFU
        /// mode with the same rules as ApplyFirmwareUpdateAsync, leaving a fresh dfuDevice for the
        /// caller.
        /// </summary>
        private async Task RebootHearingInstrumentInDFUMode()
        {
            await ConnectDFUDevice();
            await CreateAndConnectDFUPlatform();
            await ObtainTrustedBond();
            await DiscoverDFUPlatform();
            await RebootHearingInstrument(false);
            DisconnectAndCleanup(false);
            // Cleared at once, so a failure later in this method does not restart from DFU mode a
            // second time within the same attempt.
            needsRebootInDFUMode = false;
            await Task.Delay(15000);
            if (hearingInstrument.State == HearingInstrumentState.Connecting)
            {
                await GetFirmwareUpdateHIModeAsync(hearingInstrument.Info.HIID);
            }

            if (hearingInstrument.State == HearingInstrumentState.Connected)
            {
                var hiPlatformBinding = _connectionManager.GetHIPlatformBindingForHI(hearingInstrument);
                if (hiPlatformBinding == null || hiPlatformBinding.HIPlatform == null)
                {
                    throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedUnexpectedError);
                }

                await StartDFUMode(hiPlatformBinding.HIPlatform);
                await FindDFUDevice(switchingToDFUMode: true);
            }
            else
            {
                await FindDFUDevice(switchingToDFUMode: false);
            }
        }
        #endregion

        #region -- CLEANUP
        /// <summary>
        /// Disconnects the DFU platform if there is one and forgets all DFU-mode handles. Pass
        /// false to keep firmwareUpdateData when the update continues afterwards.
        /// </summary>
        private void DisconnectAndCleanup(bool cleanupFirmwareUpdateData = true)
        {
            if (dfuPlatform != null)
                _platformDeviceManager.Disconnect(dfuPlatform);
            if (cleanupFirmwareUpdateData)
                firmwareUpdateData = null;
            dfuPlatform = null;
            dfuDevice = null;
            dfuPlatformNotifyProperty = null;
            dfuPlatformCommandProperty = null;
        }
        #endregion

        #region -- WAIT FOR CONNECTED
        /// <summary>
        /// Connecting or Connected shows the instrument is running normal firmware, so IsInDFUMode
        /// is cleared. Connected also releases the waiter, and ConnectingProgress changes feed
        /// rebooting progress.
        /// </summary>
        private void HearingInstrumentOnPropertyChangedWaitForHIConnected(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingInstrument.State))
            {
                if (hearingInstrument.State == HearingInstrumentState.Connecting || hearingInstrument.State == HearingInstrumentState.Connected)
                {
                    IsInDFUMode = false;
                    if (hearingInstrument.State == HearingInstrumentState.Connected)
                    {
                        progressHelper.UpdateRebootingPhaseProgress(hearingInstrument.ConnectingProgress);
                        WaitForHIConnectedMRE.Set();
                    }
                }
            }
            else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingInstrument.ConnectingProgress))
            {
                progressHelper.UpdateRebootingPhaseProgress(hearingInstrument.ConnectingProgress);
            }
        }

        /// <summary>
        /// On the failure path only a Connected state releases the waiter, and no progress is
        /// reported.
        /// </summary>
        private void HearingInstrumentOnPropertyChangedWaitForHIConnectedException(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingInstrument.State))
            {
                if (hearingInstrument.State == HearingInstrumentState.Connected)
                    WaitForHIConnectedMRE.Set();
            }
        }

        /// <summary>
        /// First forces a reconnect of the normal-mode link. If the instrument is still not
        /// Connected, it waits up to 30 s, plus another 30 s if it is still Connecting. Failure is
        /// FailedRebootError while IsInDFUMode is still set, otherwise FailedHIDisconnected.
        /// </summary>
        private async Task WaitForHIConnected()
        {
            await this.ReconnectWithDelay(TimeSpan.FromSeconds(1.5));
            if (hearingInstrument.State != HearingInstrumentState.Connected)
            {
                hearingInstrument.PropertyChanged += HearingInstrumentOnPropertyChangedWaitForHIConnected;
                WaitForHIConnectedMRE.Reset();
                await Task.Run(() => WaitForHIConnectedMRE.WaitOne(30000));
                if (hearingInstrument.State == HearingInstrumentState.Connecting)
                {
                    await Task.Run(() => WaitForHIConnectedMRE.WaitOne(30000));
                }
                hearingInstrument.PropertyChanged -= HearingInstrumentOnPropertyChangedWaitForHIConnected;
                if (hearingInstrument.State != HearingInstrumentState.Connected)
                {
                    if (IsInDFUMode)
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedRebootError);
                    else
                        throw CreateFirmwareUpdateException(FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected);
                }
            }
            else
            {
                // Already connected, so the handler will never run; the DFU flag and progress are
                // updated here instead.
                IsInDFUMode = false;
                progressHelper.UpdateRebootingPhaseProgress(hearingInstrument.ConnectingProgress);
            }
        }

        /// <summary>
        /// Disconnects the instrument's normal-mode device, waits for the delay and connects again
        /// with a timeout of -1. Without a binding or device, it does nothing.
        /// </summary>
        private async Task ReconnectWithDelay(TimeSpan delay)
        {
            var binding = _connectionManager.GetHIPlatformBindingForHI(hearingInstrument);
            var device = binding?.HIPlatform?.Device;
            if (device != null)
            {
                try
                {
                    await device.Disconnect();
                    await Task.Delay(delay);
                    await device.Connect(-1, true);
                }
                catch (BLEDeviceException)
                {
                    // The wait that follows judges whether the instrument came back connected.
                }
            }
        }

        #endregion

        #region -- ApplyFirmwareUpdateAsync EXCEPTION HANDING
        /// <summary>
        /// Maps the exception to an idle status. For a FirmwareUpdateException raised after
        /// Initialising, it restarts a DFU-mode instrument and waits up to 10 s, plus 30 s more if
        /// it is Connecting, for it to reconnect. It then cleans up, returns to Idle unless
        /// recovery is still pending, and rethrows.
        /// </summary>
        private async Task ApplyFirmwareUpdateHandleException(Exception exception)
        {
            #region --- Inclined needed...
            if (exception is ArgumentNullException || exception is ArgumentException)
            {
                FirmwareUpdateIdleStatus = FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedWrongArgument;
            }
            else if (exception is InvalidOperationException)
            {
                FirmwareUpdateIdleStatus = FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedInvalidOperation;
            }
            else if (exception is InvalidStateException)
            {
                FirmwareUpdateIdleStatus = FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedInvalidState;
            }
            else if (exception is FirmwareUpdateException)
            {
                FirmwareUpdateIdleStatus = (exception as FirmwareUpdateException).IdleStatus;
                // A lost or missing instrument while the BLE adapter is not PoweredOn is reported
                // as FailedBluetoothOff.
                if ((FirmwareUpdateIdleStatus == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected || FirmwareUpdateIdleStatus == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHINotFoundInDFUMode) && _bleManager.State != BLEState.PoweredOn)
                    FirmwareUpdateIdleStatus = FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedBluetoothOff;
            }
            #endregion

            // Failures during Initialising happen before any DFU switch, so the instrument is
            // neither restarted nor waited for.
            if (exception is FirmwareUpdateException && FirmwareUpdateProgress.Phase != FirmwareUpdateManagerFirmwareUpdatePhase.Initialising)
            {
                if (IsInDFUMode)
                {
                    await RebootHearingInstrument(false);
                }

                // The handler is attached before Reset and the wait, and it is detached after both
                // waits.
                hearingInstrument.PropertyChanged += HearingInstrumentOnPropertyChangedWaitForHIConnectedException;
                WaitForHIConnectedMRE.Reset();
                await Task.Run(() => WaitForHIConnectedMRE.WaitOne(10000));
                if (hearingInstrument.State == HearingInstrumentState.Connecting)
                {
                    IsInDFUMode = false;
                    await Task.Run(() => WaitForHIConnectedMRE.WaitOne(30000));
                }
                if (hearingInstrument.State == HearingInstrumentState.Connected)
                    IsInDFUMode = false;
                hearingInstrument.PropertyChanged -= HearingInstrumentOnPropertyChangedWaitForHIConnectedException;
            }

            DisconnectAndCleanup();

            // After a failure of a started update, the recovery info is cleared and the manager
            // returns to Idle, so no automatic recovery is offered for this attempt.
            if (FirmwareUpdateManagerState != FirmwareUpdateManagerState.AwaitingRecovery)
                ResetFirmwareUpdateRecoveryInfo();
            // The phase returns to Idle even on failure, which allows a new
            // ApplyFirmwareUpdateAsync call.
            progressHelper.SetFirmwareUpdatePhase(FirmwareUpdateManagerFirmwareUpdatePhase.Idle, false);
            // The state stays AwaitingRecovery only when the failure happened in the pre-checks,
            // before the state was changed, and the stored snapshot was kept as well.
            if (FirmwareUpdateManagerState != FirmwareUpdateManagerState.AwaitingRecovery)
                FirmwareUpdateManagerState = FirmwareUpdateManagerState.Idle;

            if (exception is FirmwareUpdateException)
            {
                var firmwareUpdateException = exception as FirmwareUpdateException;
                // Outside simulation, once the instrument is no longer in DFU mode, the exception
                // is rebuilt with false in the argument that CreateFirmwareUpdateException fills
                // from CriticalChangesMade.
                if (!simulationMode && firmwareUpdateException.RollbackRequired && !IsInDFUMode)
                {
                    exception = new FirmwareUpdateException(firmwareUpdateException.IdleStatus, firmwareUpdateException.FailedWithProgress, false);
                }
            }

            throw exception;
        }
        #endregion
        #endregion
        #endregion
        #endregion
    }
}
