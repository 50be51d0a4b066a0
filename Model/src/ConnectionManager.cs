/*
 * Discovers the user's hearing instruments over BLE, connects them and binds them to the live
 * hearing system. Each attempt either reconnects the locked-in instruments (DiscoverKnownHIs) or
 * probes unknown devices, builds a HearingSystemDescriptor and waits for trusted bonds
 * (DiscoverUnknownHIs). It then attaches each HI platform to the left or right HearingInstrument.
 * Initialize wires BLE power, current-system and configuration events to the DiscoveryPoller,
 * PerformDiscoveryIfNeededAsync and AbortDiscoveryAndDisconnectDevicesIfNeededAsync. Progress is
 * published through the DiscoverState, DiscoverIdleStatus, DiscoverProgress and TrustedBondPhase
 * setters, which raise the public events. The device lists and counters are shared by these async
 * paths, reset at the start of each attempt and emptied by the abort routine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using CyveZo.XPlatform.BleIdentifier;

using BLE;
using BLE.HI;
using Common;
using Common.ErrorHandling;

namespace Model
{
  /// <summary>
  /// Serves as the app's connection manager and also receives lifecycle callbacks (OnStart,
  /// OnSleep, OnResume), which drive AppIsActive and so whether polling and discovery may run on
  /// non-Android devices.
  /// </summary>
  internal class ConnectionManager : IConnectionManager, IManager
  {
    /// <summary>
    /// Set in Initialize; the live hearing system below is read from it and most guards check its
    /// RunningInDevice, RunningOnDroid and DemoMode flags.
    /// </summary>
    HearingModel hearingModel;
    HearingSystem hearingSystemLive;
    /// <summary>
    /// Only assigned when RunningInDevice is true, so the BLE-dependent members assume Initialize
    /// ran on a real device.
    /// </summary>
    IBLEManager bleManager;
    /// <summary>
    /// Resolved lazily in PerformDiscoveryIfNeededAsync just before the first platform connect; the
    /// cleanup routines call Disconnect on it inside try blocks.
    /// </summary>
    IHIPlatformDeviceManager platformDeviceManager;
    DeviceStorage deviceStorage;
    LogManager logManager;

    /// <summary>
    /// Descriptor of the current attempt; set to null when an attempt starts and assigned once the
    /// system has been classified. While it is null the public property synthesizes a descriptor
    /// instead.
    /// </summary>
    HearingSystemDescriptor hearingSystemDescriptor;

    public ConnectionManager()
    {
      // Obtained in the constructor rather than in Initialize, so Initialize can clear stored
      // trusted bond data before any other singleton is resolved.
      deviceStorage = DeviceStorage.GetInstance();
    }

    /// <summary>
    /// Created only when not running on Android, so every poller call is guarded by a null check.
    /// </summary>
    DiscoveryPoller discoveryPoller;
    /// <summary>
    /// Stays false until the first BLE state callback has run; it is passed as
    /// retryIfNoPairedHIsFound, so the first power-on performs a single lookup and later power-ons
    /// retry.
    /// </summary>
    bool bleManagerStateInitialised = false;
    /// <summary>
    /// Incremented for every new attempt; the retry loop in PerformDiscoveryIfNeededAsync compares
    /// it with its saved value to stop when a newer attempt has started.
    /// </summary>
    int discoveryAttemptId = 0;

    /// <summary>
    /// One binding per attached HI platform. A non-empty list means a system is already bound, and
    /// a new attempt only starts once the list has been emptied.
    /// </summary>
    List<IHIPlatformBinding> hiPlatformBindings = new List<IHIPlatformBinding>();
    /// <summary>
    /// Derived from the seeded left/right device ids of the current attempt. It is reset to None
    /// when an attempt starts and recomputed when a seeded device turns out not to be a hearing
    /// instrument.
    /// </summary>
    HearingSystemConfiguration seededHearingSystemConfiguration = HearingSystemConfiguration.None;

    /// <summary>
    /// The order matters: stored bond data is cleared first, then the log manager and hearing model
    /// are resolved, and only on a device are the handlers wired and a first discovery requested.
    /// </summary>
    internal async Task Initialize(bool clearDeviceStorage)
    {
      if (clearDeviceStorage)
        ClearTrustedBondInformation();

      // Blocks until the LogManager singleton is available, because the trusted bond handlers use
      // logManager synchronously later.
      var tLM = Singleton.Get<LogManager>();
      tLM.Wait();
      // ReSharper disable once PossibleNullReferenceException
      logManager = tLM.Result;

      hearingModel = await Singleton.Get<IHearingModel>() as HearingModel;
      // ReSharper disable once PossibleNullReferenceException
      hearingSystemLive = hearingModel.LiveHearingSystem as HearingSystem;

      // Off device nothing is subscribed, so bleManager and discoveryPoller stay null and no
      // discovery is ever started.
      if (hearingModel.RunningInDevice)
      {
        bleManager = await Singleton.Get<IBLEManager>();
        bleManager.OnStateChanged += (BLEState state) =>
        {
          // On power-on the poller may start. In demo mode an undecided state is settled as Idle
          // without touching BLE; otherwise a discovery is requested, retrying only after the
          // first callback.
          if (bleManager.State == BLEState.PoweredOn)
          {
            StartDiscoveryPollerIfNeeded();

            if ((DiscoverState == ConnectionManagerDiscoverState.Undecided) && (hearingModel.DemoMode))
            {
              // The status is set before the state moves to Idle because the DiscoverIdleStatus
              // setter ignores values once Idle. With a locked-in system the status stays NotIdle,
              // and the state change turns it into OkCompleteSystem.
              if (hearingSystemLive.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
                DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;

              DiscoverState = ConnectionManagerDiscoverState.Idle;
            }
            else
              PerformDiscoveryIfNeededAsync(bleManagerStateInitialised);
          }
          else if (bleManager.State == BLEState.PoweredOff)
          {
            StopDiscoveryPollerIfNeeded();

            // An undecided state settles as Idle, with FailedBluetoothOff only when no system is
            // locked in; otherwise whatever is running is torn down.
            if (DiscoverState == ConnectionManagerDiscoverState.Undecided)
            {
              if (hearingSystemLive.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
                DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff;
              DiscoverState = ConnectionManagerDiscoverState.Idle;
            }
            else
            {
              // A known-HI reconnect is left without a failure status, so the abort's move to Idle
              // reports it as OkCompleteSystem; an initialising or unknown-HI attempt reports
              // FailedBluetoothOff.
              if (OngoingDiscovery() && !(DiscoverState == ConnectionManagerDiscoverState.DiscoverKnownHIs))
                DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff;

              AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
            }
          }
          // Set after the first callback has been handled, whatever state it reported.
          bleManagerStateInitialised = true;
        };

        // Switching the current hearing system resumes polling and discovery for a real system. In
        // demo mode polling stops and any running discovery is aborted, with FailedHIsDisconnected
        // unless it was a known-HI reconnect.
        hearingModel.CurrentHearingSystemChanged += (IHearingSystem oldHS, IHearingSystem newHS) =>
        {
          if (!hearingModel.DemoMode)
          {
            StartDiscoveryPollerIfNeeded();
            PerformDiscoveryIfNeededAsync(false); 
          }
          else
          {
            StopDiscoveryPollerIfNeeded();

            if (OngoingDiscovery() && !(DiscoverState == ConnectionManagerDiscoverState.DiscoverKnownHIs))
              DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;

            AbortDiscoveryAndDisconnectDevicesIfNeededAsync(); 
          }
        };

        // The poller only runs while nothing is locked in; once a configuration exists the known
        // devices are reached through discovery instead of polling.
        hearingSystemLive.HearingSystemConfigurationChanged += hearingSystemConfiguration =>
        {
          if (hearingSystemConfiguration == HearingSystemConfiguration.None)
            StartDiscoveryPollerIfNeeded();
          else
            StopDiscoveryPollerIfNeeded();
        };

        if (!hearingModel.RunningOnDroid)
          discoveryPoller = new DiscoveryPoller(bleManager, hearingModel, this);

        StartDiscoveryPollerIfNeeded();
        PerformDiscoveryIfNeededAsync(false);
      }
    }

    /// <summary>
    /// BLE devices of the current attempt, from lookup until their HI platforms are created; it is
    /// cleared after that so the abort routine does not disconnect them a second time.
    /// </summary>
    List<IBLEDevice> connectedDevices = new List<IBLEDevice>();
    /// <summary>
    /// Locked-in devices that were not seen during the attempt; they are connected in the
    /// background after the found ones and moved into hiPlatformsToBeAttached when they appear.
    /// </summary>
    List<IBLEDevice> unavailableKnownDevices = new List<IBLEDevice>();
    /// <summary>
    /// Number of devices that reached the platform stage; it drops when a non-hearing-instrument
    /// device is removed. Both the trusted bond creation set and nbOfConnectedPlatforms are
    /// compared against it.
    /// </summary>
    int nbOfConnectedDevices = 0;
    /// <summary>
    /// Counts down as each device either has stored bond data or reaches WaitingForBoot; at zero
    /// the phase becomes WaitingForBoot.
    /// </summary>
    int nbOfDevicesNeedingTrustedBond = 0;
    /// <summary>
    /// Counts platforms that reached Connected_NoGHSApp; when it equals nbOfConnectedDevices all
    /// platforms are attached.
    /// </summary>
    int nbOfConnectedPlatforms = 0;
    /// <summary>
    /// Platforms that are connected but not yet bound; AttachHearingInstrumentToHIPlatform removes
    /// each one as its binding is created.
    /// </summary>
    List<IHIPlatform> hiPlatformsToBeAttached = new List<IHIPlatform>();
    /// <summary>
    /// UUIDs of connected devices without stored bond data that wait for boot-based creation.
    /// Membership also keeps a repeated Connected callback from handling the same device twice.
    /// </summary>
    List<Guid> devicesWithOngoingTrustedBondCreation = new List<Guid>();
    /// <summary>
    /// Number of running EstablishTrustedBond loops; the abort routine can wait for it to reach
    /// zero and then forces it back to zero.
    /// </summary>
    int devicesWithOngoingEstablishTrustedBond = 0;

    public event DiscoverStateChanged DiscoverStateChanged;
    public event DiscoverProgressChanged DiscoverProgressChanged;
    public event TrustedBondPhaseChanged TrustedBondPhaseChanged;
    /// <summary>
    /// When nothing subscribes, the handler starts boot-based trusted bond creation itself once
    /// every device needs one.
    /// </summary>
    public event TrustedBondRequired TrustedBondRequired;

    /// <summary>
    /// Starts true, so neither polling nor an unforced discovery happens until ResumeDiscovery, or
    /// until TriggerDiscoveryAttempt forces one.
    /// </summary>
    bool discoverySuspended = true;

    ConnectionManagerDiscoverState discoverState = ConnectionManagerDiscoverState.Undecided;
    public ConnectionManagerDiscoverState DiscoverState
    {
      get { return discoverState; }
      // Any non-Idle state resets the idle status to NotIdle, and entering Idle with status
      // NotIdle yields OkCompleteSystem. A failure status must therefore be set before the move to
      // Idle, as the handlers do.
      internal set
      {
        if (value != discoverState)
        {
          discoverState = value;
          if (discoverState != ConnectionManagerDiscoverState.Idle)
            discoverIdleStatus = ConnectionManagerDiscoverIdleStatus.NotIdle;
          else if (DiscoverIdleStatus == ConnectionManagerDiscoverIdleStatus.NotIdle)
            discoverIdleStatus = ConnectionManagerDiscoverIdleStatus.OkCompleteSystem;

          // Reset the discover progress when state changes to initialising
          // This ensure that it starts from zero and not from the progress being made in the previous ongoing attempt.
          if (discoverState == ConnectionManagerDiscoverState.Initialising)
            discoverProgress = 0;

          // All three events fire on every state change, because the progress and trusted bond
          // phase getters both depend on the state.
          if (DiscoverStateChanged != null) DiscoverStateChanged(DiscoverState, DiscoverIdleStatus);
          if (DiscoverProgressChanged != null) DiscoverProgressChanged(DiscoverProgress);
          if (TrustedBondPhaseChanged != null) TrustedBondPhaseChanged(TrustedBondPhase);
        }
      }
    }

    ConnectionManagerDiscoverIdleStatus discoverIdleStatus = ConnectionManagerDiscoverIdleStatus.NotIdle;
    public ConnectionManagerDiscoverIdleStatus DiscoverIdleStatus
    {
      get { return discoverIdleStatus; }
      // Values are ignored once Idle or while an abort runs, so the first failure reported in an
      // attempt sticks; later failures raised by the teardown cannot overwrite it.
      internal set
      {
        if (DiscoverState != ConnectionManagerDiscoverState.Idle && !ongoingAbortDiscovery)
          discoverIdleStatus = value;
      }
    }

    double discoverProgress = 0.0;
    public double DiscoverProgress
    {
      // Outside an ongoing discovery the stored value is not reported: Undecided gives 0.0 and
      // every other state gives 1.0.
      get
      {
        if (OngoingDiscovery())
          return discoverProgress;
        else
          return (DiscoverState == ConnectionManagerDiscoverState.Undecided) ? 0.0 : 1.0;
      }
      // Clamps to 0..1 and never moves backwards within an attempt; for example a stored 0.4 with
      // an incoming 0.3 stays 0.4, and an incoming 1.2 becomes 1.0. Writes outside discovery are
      // dropped.
      private set
      {
        if (value < 0.0)
          value = 0.0;

        if (value > 1.0)
          value = 1.0;

        if (value < discoverProgress)
          value = discoverProgress;

        if (OngoingDiscovery())
        {
          discoverProgress = value;
          if (DiscoverProgressChanged != null) DiscoverProgressChanged(DiscoverProgress);
        }
      }
    }

    /// <summary>
    /// True while a descriptor is being built; HandleDiscoveryAbortedException only treats a
    /// disconnect during Initialising as fatal while this is set.
    /// </summary>
    bool ongoingCreateHearingSystemDescriptor = false;
    /// <summary>
    /// Returns the stored descriptor when present; otherwise it builds a new object on every call,
    /// so callers should not rely on getting the same instance twice.
    /// </summary>
    public HearingSystemDescriptor HearingSystemDescriptor 
    { 
      get 
      {
        if (hearingSystemDescriptor == null)
        {
          // A seeded system is reported with the seeded layout and the matching missing side or
          // sides; for example a seed of MonauralLeft gives IncompleteLeftSideMissing. Complete
          // only remains for a seeded value outside these three.
          if (seededHearingSystemConfiguration != HearingSystemConfiguration.None)
          {
            var status = DiscoveredHearingSystemStatus.Complete;
            if (seededHearingSystemConfiguration == HearingSystemConfiguration.Binaural)
              status = DiscoveredHearingSystemStatus.IncompleteBothSidesMissing;
            else if (seededHearingSystemConfiguration == HearingSystemConfiguration.MonauralLeft)
              status = DiscoveredHearingSystemStatus.IncompleteLeftSideMissing;
            else if (seededHearingSystemConfiguration == HearingSystemConfiguration.MonauralRight)
              status = DiscoveredHearingSystemStatus.IncompleteRightSideMissing;

            // Showing batt indicator in discovery is not wanted. So just pass 'Unknown' as battery level
            return new HearingSystemDescriptor(
              seededHearingSystemConfiguration, 
              null, 
              null, 
              HIPlatformTrustedBondMethod.Boot,
              false,
              status,
              HIPlatformBatteryLevel.Unknown,
              false,
              HearingSystemSupportedStatus.Undecided
            );
          }
          else
          {
            // Without a seed, a locked-in system is described from the known instruments; with no
            // system at all a binaural system with both sides missing is reported.
            var hsIsLockedIn = (hearingSystemLive.GetHearingSystemConfiguration() != HearingSystemConfiguration.None);
            if (hsIsLockedIn)
            {
              return this.CreateHearingSystemDescriptorForKnownHIs();
            }
            else
            {
              return new HearingSystemDescriptor(
                HearingSystemConfiguration.Binaural,
                null,
                null,
                HIPlatformTrustedBondMethod.Boot,
                false,
                DiscoveredHearingSystemStatus.IncompleteBothSidesMissing,
                HIPlatformBatteryLevel.Unknown,
                false,
                HearingSystemSupportedStatus.Undecided
              );
            }
          }
        }
        else
          return hearingSystemDescriptor;
      }
    }

    ConnectionManagerTrustedBondPhase trustedBondPhase = ConnectionManagerTrustedBondPhase.None;
    public ConnectionManagerTrustedBondPhase TrustedBondPhase
    {
      // The stored phase is only reported during DiscoverUnknownHIs, so every other state reads as
      // None, including the checks in HIPlatformOnConnectionStateChangedDuringDiscovery and the
      // event raised by the setter.
      get
      {
        if (DiscoverState == ConnectionManagerDiscoverState.DiscoverUnknownHIs)
          return trustedBondPhase;
        else
          return ConnectionManagerTrustedBondPhase.None;
      }
      internal set
      {
        if (value != trustedBondPhase)
        {
          trustedBondPhase = value;
          if (TrustedBondPhaseChanged != null) TrustedBondPhaseChanged(TrustedBondPhase);
        }
      }
    }

    public bool AnyHearingInstrumentsPairedAtOSLevel()
    {
      // Uses the iOS retrieval of system-connected devices offering the GN service and blocks on
      // the result; Android callers get an exception instead.
      if (hearingModel.RunningOnDroid)
        throw new InvalidOperationException("This method should not be used on Android");

      // ReSharper disable once PossibleNullReferenceException
      var tKC = bleManager.RetrieveDevices(new List<Guid>() { GNConstants.GNService });
      tKC.Wait();
      // ReSharper disable once PossibleNullReferenceException
      var connectedDevices = tKC.Result;

      return connectedDevices.Count > 0;
    }

    public bool DiscoverySuspended()
    {
      return discoverySuspended;
    }

    /// <summary>
    /// The poller is stopped before the flag is set; a discovery already running is not aborted.
    /// </summary>
    public void SuspendDiscovery()
    {
      StopDiscoveryPollerIfNeeded();

      discoverySuspended = true;
    }

    public void ResumeDiscovery()
    {
      // The flag is cleared first because StartDiscoveryPollerIfNeeded refuses to start while
      // suspended; the attempt that follows is forced.
      discoverySuspended = false;
      StartDiscoveryPollerIfNeeded();

      TriggerDiscoveryAttempt();
    }

    /// <summary>
    /// Always passes forceIfSuspended as true, so an explicit trigger runs even while discovery is
    /// suspended; seeded ids make the attempt skip the BLE lookup.
    /// </summary>
    public void TriggerDiscoveryAttempt(bool retryIfNoPairedHIsFound = false, Guid? seededDeviceIdLeft = null, Guid? seededDeviceIdRight = null)
    {
      PerformDiscoveryIfNeededAsync(retryIfNoPairedHIsFound, true, seededDeviceIdLeft, seededDeviceIdRight);
    }

    public Task Reset(bool hearingDescriptor, bool discoverState)
    {
      return Task.FromResult<object>(null);
    }

    public void StartPoll()
    {

    }

    /// <summary>
    /// Idle and Undecided are the resting states; the three listed states are the active phases of
    /// an attempt.
    /// </summary>
    public bool OngoingDiscovery()
    {
      return ((discoverState == ConnectionManagerDiscoverState.Initialising ||
              discoverState == ConnectionManagerDiscoverState.DiscoverKnownHIs ||
              discoverState == ConnectionManagerDiscoverState.DiscoverUnknownHIs));
    }

    public async Task DisconnectAsync()
    {
      await AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
    }

    public void ClearTrustedBondInformation()
    {
      deviceStorage.ClearTrustedBondInformation();
    }

    public TrustedBondInformation? GetTrustedBondInformation(Guid uuid)
    {
      return deviceStorage.GetTrustedBondInformation(uuid);
    }

    /// <summary>
    /// Matches on the instrument UUID and returns null when no binding exists for it.
    /// </summary>
    public IHIPlatformBinding GetHIPlatformBindingForHI(IHearingInstrument hearingInstrument)
    {
      return hiPlatformBindings.FirstOrDefault(pl => pl.HearingInstrument.UUID == hearingInstrument.UUID);
    }

    void StartDiscoveryPollerIfNeeded()
    {
      // Polling runs only with a poller (non-Android), an active app, BLE powered on, outside demo
      // mode, when discovery is not suspended and no configuration is locked in.
      if (discoveryPoller != null &&
          AppIsActive &&
          bleManager.State == BLEState.PoweredOn &&
          !hearingModel.DemoMode &&
          !discoverySuspended &&
          hearingSystemLive.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
        discoveryPoller.StartPolling();
    }

    void StopDiscoveryPollerIfNeeded()
    {
      // Safe to call repeatedly; it only stops a poller that reports it is started.
      if (discoveryPoller != null && discoveryPoller.IsStarted)
        discoveryPoller.StopPolling();
    }

    /// <summary>
    /// Returns false when nothing is locked in, and true for an empty device list. Each device must
    /// match a paired instrument's UUID or its bimodally paired UUID; for example, with L and R
    /// known, [L] passes and [L, X] fails.
    /// </summary>
    bool DevicesComplyWithKnownHIs(List<IBLEDevice> devices)
    {
      if (hearingSystemLive.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
        return false;

      var hiIsOk = true;
      foreach (var device in devices)
      {
        var currentHIDoesFitWithKnownHIs = false;
        foreach (HearingInstrument instrument in hearingSystemLive.GetPairedHearingInstruments())
        {
          // Compared as strings, so the stored UUIDs must use the same text form as Guid.ToString.
          string uuidString = device.UUID.ToString();
          if (uuidString == instrument.UUID || uuidString == instrument.BimodallyPairedDeviceUUID)
          {
            currentHIDoesFitWithKnownHIs = true;
            break;
          }
        }
        hiIsOk &= currentHIDoesFitWithKnownHIs;
      }
      return hiIsOk;
    }

    /// <summary>
    /// True only when a system is locked in and every paired instrument has stored bond data; a
    /// known-HI reconnect depends on this.
    /// </summary>
    bool HasTrustedBondInformationForLockedInHIs()
    {
      var hsIsLockedIn = (hearingSystemLive.GetHearingSystemConfiguration() != HearingSystemConfiguration.None);
      if (!hsIsLockedIn)
        return false;

      foreach (IHearingInstrument instrument in hearingSystemLive.GetPairedHearingInstruments())
      {
        if (!deviceStorage.GetTrustedBondInformation(new Guid(instrument.UUID)).HasValue)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Returns null when the platform does not offer the property; the value is refreshed from the
    /// device only when it is readable and forceRead is set.
    /// </summary>
    static async Task<T> GetProperty<T>(IHIPlatform hiPlatform, bool forceRead) where T : IHIProperty
    {
      var property = await hiPlatform.Get<T>();

      if (property != null && property.Readable && forceRead)
      {
        await property.Read();
      }
      return property;
    }

    /// <summary>
    /// Turns per-instrument changes into overall discovery progress and ends a known-HI reconnect
    /// once no instrument is still connecting.
    /// </summary>
    void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var hearingInstrument = sender as HearingInstrument;
      if (e.PropertyName == Common.PropertyUtility.GetPropertyName<double>(() => hearingInstrument.ConnectingProgress))
      {
        if (OngoingDiscovery())
        {
          // Overall progress is the slowest instrument's ConnectingProgress; with bindings at 0.6
          // and 0.9 it becomes 0.6, and the setter keeps it from going back.
          double minProgress = 1.0;
          foreach (var hiPlatformBinding in hiPlatformBindings.ToArray())
          {
            var hiConnectingProgress = hiPlatformBinding.HearingInstrument.ConnectingProgress;
            if (hiConnectingProgress < minProgress)
            {
              minProgress = hiConnectingProgress;
            }
          }
          if (minProgress > DiscoverProgress)
          {
            DiscoverProgress = minProgress;
          }
        }
      }
      else if (e.PropertyName == Common.PropertyUtility.GetPropertyName<HearingInstrumentState>(() => hearingInstrument.State))
      {
        // During a known-HI reconnect the attempt ends as Idle as soon as no bound instrument is
        // in the Connecting state.
        if (discoverState == ConnectionManagerDiscoverState.DiscoverKnownHIs)
        {
          bool connectingExists = false;
          foreach (var hiPlatformBinding in hiPlatformBindings)
            if (hiPlatformBinding.HearingInstrument.State == HearingInstrumentState.Connecting)
              connectingExists = true;

          if (!connectingExists)
          {
            DiscoverState = ConnectionManagerDiscoverState.Idle;
          }
        }
      }
    }

    void ClearTrustedBondInformationForPairedHIs()
    {
      foreach (IHearingInstrument instrument in hearingSystemLive.GetPairedHearingInstruments())
      {
        deviceStorage.ClearTrustedBondInformation(new Guid(instrument.UUID));
      }
    }

    void ClearTrustedBondInformationForHIPlatform(IHIPlatform hiPlatform)
    {
      deviceStorage.ClearTrustedBondInformation(hiPlatform.Device.UUID);
    }

    /// <summary>
    /// Blocks on the factory task, so the checker is ready before the abort handler decides on
    /// supported status.
    /// </summary>
    HearingInstrumentCheckerBase CreateHearingInstrumentChecker()
    {
      var tHIC = hearingModel.HearingInstrumentCheckerFactory.CreateInstance();
      tHIC.Wait();
      // ReSharper disable once PossibleNullReferenceException
      HearingInstrumentCheckerBase hearingInstrumentChecker = tHIC.Result;

      return hearingInstrumentChecker;
    }

    /// <summary>
    /// Maps an abort reason to an idle status and tears down the attempt. The status is always set
    /// before the abort call, because the abort raises ongoingAbortDiscovery and later status
    /// writes are dropped.
    /// </summary>
    void HandleDiscoveryAbortedException(DiscoveryAbortReason abortReason, HearingInstrumentInfo? hearingInstrumentInfo = null)
    {
      switch (abortReason)
      {
        // A failed trusted bond also wipes the bond data of the paired instruments and forgets the
        // configuration, so the next attempt treats the devices as unknown.
        case DiscoveryAbortReason.TrustedBond:
          DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment;
          ClearTrustedBondInformationForPairedHIs();
          hearingSystemLive.ForgetHearingSystemConfiguration();
          AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          break;

        case DiscoveryAbortReason.SecurityStatus:
          DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs;
          hearingSystemLive.ForgetHearingSystemConfiguration();
          AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          break;

        case DiscoveryAbortReason.ProductInformation:
          // Needs the instrument info that came with the exception, and writes to
          // hearingSystemDescriptor, so it relies on a descriptor existing at this point.
          if (hearingInstrumentInfo == null)
          {
            throw new ArgumentException("Hearing instrument info must be provided when discovery is aborted due to product information");
          }
          var hearingInstrumentChecker = CreateHearingInstrumentChecker();
          hearingInstrumentChecker.HearingInstrumentInfo = hearingInstrumentInfo.Value;
          // The checker decides whether the instrument is supported elsewhere, recorded as
          // OnlySupportedByOtherApp, or not at all, recorded as NotSupported.
          if (hearingInstrumentChecker.IsHearingInstrumentSupported())
            hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.OnlySupportedByOtherApp;
          else
            hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.NotSupported;

          DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs;
          hearingSystemLive.ForgetHearingSystemConfiguration();
          AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          break;

        case DiscoveryAbortReason.Firmware:
        case DiscoveryAbortReason.HearingSystemConfiguration:
          DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs;
          hearingSystemLive.ForgetHearingSystemConfiguration();
          AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          break;

        case DiscoveryAbortReason.Timeout:
          DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedTimeout;
          hearingSystemLive.ForgetHearingSystemConfiguration();
          AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          break;

        case DiscoveryAbortReason.Disconnected:
          // A disconnect counts only during an unknown-HI discovery or while the descriptor is
          // being built in Initialising; in any other state it is ignored and the configuration is
          // kept.
          if ((DiscoverState != ConnectionManagerDiscoverState.Initialising || !ongoingCreateHearingSystemDescriptor) &&
              DiscoverState != ConnectionManagerDiscoverState.DiscoverUnknownHIs)
            break; // Only applicable while ongoing discovery

          DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;
          AbortDiscoveryAndDisconnectDevicesIfNeededAsync();

          break;

        case DiscoveryAbortReason.Other:
        case DiscoveryAbortReason.SharedIndexNotSupported:
        default:
          // Unclassified reasons keep the locked-in configuration and only tear down the
          // connections.
          DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedUnexpectedError;
          AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          break;
      }
    }

    void HiPlatformBindingDiscoveryAbortedDuringReconnect(DiscoveryAbortReason abortReason)
    {
      HandleDiscoveryAbortedException(abortReason);
    }

    /// <summary>
    /// Reads GNLeftRight to decide which side of the live system the platform drives; a read error
    /// or a missing property is reported as a disconnect.
    /// </summary>
    async Task AttachHearingInstrumentToHIPlatform(IHIPlatform hiPlatform)
    {
      GNLeftRight leftRightProperty;
      try
      {
        leftRightProperty = await GetProperty<GNLeftRight>(hiPlatform, true);
      }
      catch (BLEDeviceException)
      {
        throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
      }

      if (leftRightProperty == null)
        throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);

      var hearingInstrument = (leftRightProperty.IsLeftSide ? hearingSystemLive.HILeft : hearingSystemLive.HIRight) as HearingInstrument;

      // The binding is listed before attaching so that progress tracking and cleanup already see
      // it, and the platform leaves the pending list so it is not attached twice.
      var hiPlatformBinding = new HIPlatformBinding();
      hiPlatformBindings.Add(hiPlatformBinding);
      hiPlatformsToBeAttached.Remove(hiPlatform);

      hearingInstrument.PropertyChanged += HearingInstrumentPropertyChanged;
      hiPlatformBinding.DiscoveryAbortedDuringReconnect += HiPlatformBindingDiscoveryAbortedDuringReconnect;

      // Evaluates to true on Android, for seeded attempts and for seeded instruments, so the
      // security status check only runs on iOS for an unseeded attempt and instrument.
      bool skipSecurityStatusCheck = !(!hearingModel.RunningOnDroid &&
                                       (seededHearingSystemConfiguration == HearingSystemConfiguration.None)) || hearingInstrument.IsSeeded;
      await hiPlatformBinding.AttachHearingInstrumentToHIPlatform(
        hearingInstrument,
        hiPlatform, 
        skipSecurityStatusCheck,
        hearingSystemDescriptor.BimodallyPairedDeviceUUID,
        hearingSystemDescriptor.BimodallyPairedDeviceOwnId,
        deviceStorage.GetTrustedBondInformation(hiPlatform.Device));
    }

    /// <summary>
    /// Describes the locked-in system as Complete and Supported, using the instrument in the best
    /// state. A bimodal partner is only read for monaural layouts, and IsP6 or IsD1 selects Boot
    /// over Legacy bonding.
    /// </summary>
    HearingSystemDescriptor CreateHearingSystemDescriptorForKnownHIs()
    {
      var hearingSystemConfiguration = hearingSystemLive.GetHearingSystemConfiguration();
      var instrument = hearingSystemLive.GetHearingInstrumentWithBestAvailableState() as HearingInstrument;

      string bimodallyPairedDeviceUUID = null;
      string bimodallyPairedDeviceOwnId = null;
      if (hearingSystemConfiguration == HearingSystemConfiguration.MonauralLeft || hearingSystemConfiguration == HearingSystemConfiguration.MonauralRight)
      {
        // ReSharper disable once PossibleNullReferenceException
        bimodallyPairedDeviceUUID = instrument.BimodallyPairedDeviceUUID;
        bimodallyPairedDeviceOwnId = instrument.BimodallyPairedDeviceOwnId;
      }

      bool trustedBondIsP6MF = instrument.Info.IsP6 || instrument.Info.IsD1;
      // ReSharper disable once PossibleNullReferenceException
      return new HearingSystemDescriptor(
        hearingSystemConfiguration,
        bimodallyPairedDeviceUUID,
        bimodallyPairedDeviceOwnId,
        trustedBondIsP6MF ? HIPlatformTrustedBondMethod.Boot : HIPlatformTrustedBondMethod.Legacy,
        false,
        DiscoveredHearingSystemStatus.Complete,
        HIPlatformBatteryLevel.None,
        instrument.BatteryChargingSupported,
        HearingSystemSupportedStatus.Supported
      );
    }

    /// <summary>
    /// Both ids give Binaural, only left gives MonauralLeft, only right gives MonauralRight, and
    /// none gives None.
    /// </summary>
    HearingSystemConfiguration DeriveSeededHearingSystemConfiguration(Guid? seededDeviceIdLeft, Guid? seededDeviceIdRight)
    {
      if (seededDeviceIdLeft.HasValue && seededDeviceIdRight.HasValue)
        return HearingSystemConfiguration.Binaural;
      else if (seededDeviceIdLeft.HasValue)
        return HearingSystemConfiguration.MonauralLeft;
      else if (seededDeviceIdRight.HasValue)
        return HearingSystemConfiguration.MonauralRight;
      else
        return HearingSystemConfiguration.None;
    }

    /// <summary>
    /// The list passed in is hiPlatformsToBeAttached itself, so removing a non-hearing-instrument
    /// platform here also shrinks hiPlatforms. The later Count checks therefore see only the
    /// remaining platforms.
    /// </summary>
    async Task<HearingSystemDescriptor> CreateHearingSystemDescriptorForUnknownHIs(List<IHIPlatform> hiPlatforms,
      Guid? seededDeviceIdLeft,
      Guid? seededDeviceIdRight)
    {
      HIPlatformTrustedBondMethod trustedBondMethod = HIPlatformTrustedBondMethod.Legacy;
      HearingSystemConfiguration hearingSystemConfiguration = HearingSystemConfiguration.None;
      DiscoveredHearingSystemStatus discoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteBothSidesMissing;
      HIPlatformBatteryLevel batteryLevel = HIPlatformBatteryLevel.None;
      bool isRechargeable = false;

      int nbOfHIPlatformsFromBimodalVendors = 0;
      IBLEDevice bimodallyPairedDevice = null;

      foreach (var hiPlatform in hiPlatforms.ToArray())
      {
        DevInfoPnPID devInfoPnPIDProperty;
        try
        {
          devInfoPnPIDProperty = await GetProperty<DevInfoPnPID>(hiPlatform,true);
        }
        catch (BLEDeviceException deviceException)
        {
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
        }
        if (devInfoPnPIDProperty == null)
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
        // A platform whose PnP ID is not IsGN is dropped: counters are lowered, it is
        // disconnected, and its seed id is cleared so the seeded layout is recomputed. Platforms
        // flagged IsCochlear or IsCBAS are remembered as a bimodal partner.
        if (!devInfoPnPIDProperty.IsGN)
        {
          // This is not an apparent hearing instrument from the same vendor
          if (devInfoPnPIDProperty.IsCochlear || devInfoPnPIDProperty.IsCBAS)
          {
            nbOfHIPlatformsFromBimodalVendors++;
            bimodallyPairedDevice = hiPlatform.Device;
          }

          hiPlatformsToBeAttached.Remove(hiPlatform);
          nbOfConnectedDevices--;
          nbOfDevicesNeedingTrustedBond--;

          try
          {
            platformDeviceManager.Disconnect(hiPlatform);
          }
          catch (Exception)
          {

          }

          // A Guid compared with a nullable Guid is never equal to null, so an id that was already
          // cleared stays cleared.
          if (hiPlatform.Device.UUID == seededDeviceIdLeft)
            seededDeviceIdLeft = null;
          if (hiPlatform.Device.UUID == seededDeviceIdRight)
            seededDeviceIdRight = null;

          seededHearingSystemConfiguration = DeriveSeededHearingSystemConfiguration(seededDeviceIdLeft, seededDeviceIdRight);
        }
      }

      string bimodallyPairedDeviceUUID = null;
      string bimodallyPairedDeviceOwnId = null;
      // A single remaining platform may sit next to a bimodal partner. For example, two platforms
      // with one partner leave one platform and a partner count of 1, giving the partner's UUID
      // and this platform's GNOtherID value.
      if (hiPlatforms.Count == 1)
      {
        var hiPlatform = hiPlatforms[0];
        GNOtherID otherIdProperty;
        try
        {
          otherIdProperty = await GetProperty<GNOtherID>(hiPlatform,true);
        }
        catch (BLEDeviceException deviceException)
        {
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
        }
        if (otherIdProperty == null)
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);

        if (nbOfHIPlatformsFromBimodalVendors == 1)
        {
          bimodallyPairedDeviceUUID = bimodallyPairedDevice.UUID.ToString();
          bimodallyPairedDeviceOwnId = otherIdProperty.GetOtherID();
        }
        else if (seededHearingSystemConfiguration == HearingSystemConfiguration.MonauralLeft || 
                 seededHearingSystemConfiguration == HearingSystemConfiguration.MonauralRight)
        {
          if (otherIdProperty.IsCochlear)
          {
            bimodallyPairedDeviceUUID = "12345678-1234-1234-1234-555555555555";
            bimodallyPairedDeviceOwnId = otherIdProperty.GetOtherID();
          }
        }
      }

      // Two remaining platforms form a binaural system, taking the bond method of the first. Each
      // must report GNOtherID as set, or the attempt aborts with a configuration error.
      if (hiPlatforms.Count == 2)
      {
        // Must be binaural or bimodal (bimodal must have 2 devices in this case since the missing pair part is handled by bondable seeding)
        // Ensure this through the Network ID property.
        trustedBondMethod = hiPlatforms[0].TrustedBondMethod;
        hearingSystemConfiguration = HearingSystemConfiguration.Binaural;
        discoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
        foreach (IHIPlatform hiPlatform in hiPlatforms.ToArray())
        {
          GNOtherID otherIdProperty;
          try
          {
            otherIdProperty = await GetProperty<GNOtherID>(hiPlatform, true);
          }
          catch (BLEDeviceException deviceException)
          {
            throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
          }
          if (otherIdProperty == null)
            throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);

          bool isPartOfPair = otherIdProperty.IsSet;
          if (!isPartOfPair)
            throw new DiscoveryAbortedException(DiscoveryAbortReason.HearingSystemConfiguration);

          HIPlatformBatteryLevel devicebatteryLevel;
          try
          {
            devicebatteryLevel = await hiPlatform.GetBatteryLevel();
            isRechargeable = await GetIsRechargeable(hiPlatform);
          }
          catch (BLEDeviceException deviceException)
          {
            throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
          }
          // Keeps the higher of the two battery enum values, while isRechargeable ends up with the
          // value read from the last platform.
          if (batteryLevel.CompareTo(devicebatteryLevel) < 0)
            batteryLevel = devicebatteryLevel;
        }
      }
      else if (hiPlatforms.Count == 1)
      {
        // Left or right single side hearing system
        // Use seeded configuration if present, otherwise make a derived guess on the configuration.
        var hiPlatform = hiPlatforms[0];
        trustedBondMethod = hiPlatform.TrustedBondMethod;
        GNLeftRight leftRightProperty;
        GNOtherID otherIdProperty;
        try
        {
          leftRightProperty = await GetProperty<GNLeftRight>(hiPlatform, true);
          otherIdProperty = await GetProperty<GNOtherID>(hiPlatform, true);
        }
        catch (BLEDeviceException deviceException)
        {
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
        }
        if (leftRightProperty == null)
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
        if (otherIdProperty == null)
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);

        // A recorded bimodal partner means the platform is not half of a pair; otherwise a set
        // GNOtherID means a second ear exists that was not found.
        bool isPartOfPair = bimodallyPairedDeviceUUID == null && otherIdProperty.IsSet;

        // A seeded Binaural reports the opposite side as missing. A seeded monaural layout is
        // upgraded to an incomplete Binaural when the device is half of a pair, and is otherwise
        // Complete.
        if (seededHearingSystemConfiguration != HearingSystemConfiguration.None)
        {
          hearingSystemConfiguration = seededHearingSystemConfiguration;

          if (hearingSystemConfiguration == HearingSystemConfiguration.Binaural)
            discoveredHearingSystemStatus = leftRightProperty.IsLeftSide ? DiscoveredHearingSystemStatus.IncompleteRightSideMissing : DiscoveredHearingSystemStatus.IncompleteLeftSideMissing;
          else
          {
            if (isPartOfPair)
            {
              hearingSystemConfiguration = HearingSystemConfiguration.Binaural;
              discoveredHearingSystemStatus = leftRightProperty.IsLeftSide ? DiscoveredHearingSystemStatus.IncompleteRightSideMissing : DiscoveredHearingSystemStatus.IncompleteLeftSideMissing;
            }
            else
            {
              discoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
            }
          }
        }
        else
        {
          // Without a seed, a single device that is half of a pair gives, for example, a lone left
          // device an incomplete Binaural with the right side missing; a lone device that is not
          // half of a pair is monaural on its own side and Complete.
          if (isPartOfPair)
          {
            hearingSystemConfiguration = HearingSystemConfiguration.Binaural;
            discoveredHearingSystemStatus = leftRightProperty.IsLeftSide ? DiscoveredHearingSystemStatus.IncompleteRightSideMissing : DiscoveredHearingSystemStatus.IncompleteLeftSideMissing;
          }
          else
          {
            hearingSystemConfiguration = leftRightProperty.IsLeftSide ? HearingSystemConfiguration.MonauralLeft : HearingSystemConfiguration.MonauralRight;
            discoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
          }
        }

        try
        {
          batteryLevel = await hiPlatform.GetBatteryLevel();
          isRechargeable = await GetIsRechargeable(hiPlatform);
        }
        catch (BLEDeviceException deviceException)
        {
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
        }
      }
      else if (hiPlatforms.Count == 0 && seededHearingSystemConfiguration != HearingSystemConfiguration.None)
      {
        trustedBondMethod = HIPlatformTrustedBondMethod.Boot;

        hearingSystemConfiguration = seededHearingSystemConfiguration;
        if (hearingSystemConfiguration == HearingSystemConfiguration.Binaural)
          discoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteBothSidesMissing;
        else if (hearingSystemConfiguration == HearingSystemConfiguration.MonauralLeft)
          discoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteLeftSideMissing;
        else if (hearingSystemConfiguration == HearingSystemConfiguration.MonauralRight)
          discoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteRightSideMissing;

        batteryLevel = HIPlatformBatteryLevel.Unknown;
      }

      bool trustedBondRequired = false;

      // Legacy bonding never requires a new trusted bond; for the other methods a single platform
      // without stored bond data is enough to require one.
      if (trustedBondMethod != HIPlatformTrustedBondMethod.Legacy)
      {
        foreach (var hiPlatform in hiPlatforms)
        {
          if (deviceStorage.GetTrustedBondInformation(hiPlatform.Device.UUID) == null)
          {
            trustedBondRequired = true;
          }
        }

        if (trustedBondRequired)
        {
          // Clear any existing trusted bond information to avoid that trusted bond is established using over-the-air based restore later
          // as that's not supported for new HIs. The new HI will not succeed establishing trusted bond using such a method.
          foreach (var hiPlatform in hiPlatforms)
          {
            if (deviceStorage.GetTrustedBondInformation(hiPlatform.Device.UUID) != null)
              deviceStorage.ClearTrustedBondInformation(hiPlatform.Device.UUID);
          }
        }
      }

      HearingSystemDescriptor hsDescriptor  = new HearingSystemDescriptor(
        hearingSystemConfiguration,
          bimodallyPairedDeviceUUID,
          bimodallyPairedDeviceOwnId,
          trustedBondMethod,
          trustedBondRequired,
          discoveredHearingSystemStatus,
          batteryLevel,
          isRechargeable,
          HearingSystemSupportedStatus.Undecided
      );
      return hsDescriptor;
    }

    public async Task<bool> GetIsRechargeable(IHIPlatform hiPlatform)
    {
      // Interface types ordered before Bto are reported as not rechargeable without a device read;
      // the comparison uses the enum's underlying values.
      if ((int)hiPlatform.InterfaceType < (int)HIInterfaceType.Bto)
        return false;

      GNDevInfoDeviceID devName = await hiPlatform.Get<GNDevInfoDeviceID>();
      if (devName == null)
        return false;

      await devName.Read();
      // The device id read from the instrument is decoded by BleIdentifier, and only its battery
      // size decides the result.
      var identifier = new BleIdentifier((int)devName.GetDevInfoDeviceID());
      var isRechargeable = identifier.BatterySize == BatterySize.Rechargeable;
      return isRechargeable;
    }

    async Task AttachHearingInstrumentsToHIPlatforms()
    {
      var tasks = new List<Task>();
      // A snapshot is taken because each attach removes its platform from hiPlatformsToBeAttached;
      // all attaches then run concurrently.
      foreach (var hiPlatform in hiPlatformsToBeAttached.ToArray())
      {
        tasks.Add(AttachHearingInstrumentToHIPlatform(hiPlatform));
      }

      try
      {
        await Task.WhenAll(tasks.ToArray());

        // A state that is already Idle means an abort ran meanwhile, so Supported is only recorded
        // for an attempt that is still active.
        if (DiscoverState != ConnectionManagerDiscoverState.Idle)
        {
          hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.Supported;
          DiscoverState = ConnectionManagerDiscoverState.Idle;
        }
      }
      catch (DiscoveryAbortedProductInformationException discoveryAbortedProductInformationException)
      {
        HandleDiscoveryAbortedException(discoveryAbortedProductInformationException.AbortReason, discoveryAbortedProductInformationException.HearingInstrumentInfo);
      }
      catch (DiscoveryAbortedException discoveryAbortedException)
      {
        HandleDiscoveryAbortedException(discoveryAbortedException.AbortReason);
      }
    }

    async Task EstablishTrustedBond(IHIPlatform hiPlatform, TrustedBondInformation information)
    {
      // Runs until a bond is made or a failure ends it. Recoverable errors (any AuthException
      // except SharedIndexNotSupported, BLE read or write) retry after 2 seconds, up to 10 times;
      // the 11th failure ends it.
      devicesWithOngoingEstablishTrustedBond++;
      var recoverableExceptionDuringTrustedBondEstablishment = false;
      var nbOfRetryAttempts = 0;
      do
      {
        try
        {
          bool aborted = false;
          if (recoverableExceptionDuringTrustedBondEstablishment)
          {
            recoverableExceptionDuringTrustedBondEstablishment = false;
            if (nbOfRetryAttempts < 10)
            {
              nbOfRetryAttempts++;
              await Task.Delay(2000);
            }
            else
            {
              DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;
              AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
              aborted = true;
            }
          }

          // The bond is only attempted while the platform is Connected or TrustedBond; in any
          // other state the loop ends without an error.
          if (!aborted && 
              (hiPlatform.State == HIPlatformConnectionState.Connected || hiPlatform.State == HIPlatformConnectionState.TrustedBond))
          {
            await hiPlatform.EstablishTrustedBond(information);
          }
        }
        catch (AuthException trustedBondException)
        {
          // A SharedIndexNotSupported error removes this platform's bond data. Unless an abort is
          // already running, it also clears the paired instruments' data, forgets the
          // configuration and aborts.
          if (trustedBondException is SharedIndexNotSupported)
          {
            ClearTrustedBondInformationForHIPlatform(hiPlatform);
            if (!ongoingAbortDiscovery)
            {
              DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment;
              ClearTrustedBondInformationForPairedHIs();
              hearingSystemLive.ForgetHearingSystemConfiguration();
              AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
            }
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
            DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;
            AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          }
        }
      }
      while (recoverableExceptionDuringTrustedBondEstablishment);

      // Guarded because the abort routine resets the counter to zero while loops may still be
      // finishing.
      if (devicesWithOngoingEstablishTrustedBond > 0)
        devicesWithOngoingEstablishTrustedBond--;
    }

    /// <summary>
    /// Drives the trusted bond phases of an attempt; it is both subscribed to platform state
    /// changes and called directly for each platform once PerformDiscoveryIfNeededAsync has created
    /// them.
    /// </summary>
    async void HIPlatformOnConnectionStateChangedDuringDiscovery(IHIPlatform hiPlatform, HIPlatformConnectionState state)
    {
      if (hiPlatform.State == HIPlatformConnectionState.Disconnected)
      {
        if (TrustedBondPhase == ConnectionManagerTrustedBondPhase.WaitingForBoot)
        {
          // Moves from WaitingForBoot to BootingDisconnected once no pending platform is still
          // waiting for boot, provided BLE is on and no abort is running.
          if (hiPlatformsToBeAttached.All(p => p.State != HIPlatformConnectionState.WaitingForBoot) && !ongoingAbortDiscovery && bleManager.State == BLEState.PoweredOn)
          {
            TrustedBondPhase = ConnectionManagerTrustedBondPhase.BootingDisconnected;
          }
        }
      }
      else if (hiPlatform.State == HIPlatformConnectionState.Connected)
      {
        if (TrustedBondPhase == ConnectionManagerTrustedBondPhase.BootingDisconnected)
        {
          // Moves from BootingDisconnected to BootingNotTrustedConnected once no pending platform
          // is Disconnected or Connecting.
          if (hiPlatformsToBeAttached.All(p => p.State != HIPlatformConnectionState.Disconnected && p.State != HIPlatformConnectionState.Connecting))
          {
            TrustedBondPhase = ConnectionManagerTrustedBondPhase.BootingNotTrustedConnected;
          }
        }
      }

      if (hiPlatform.State == HIPlatformConnectionState.Connected)
      {
        if (!devicesWithOngoingTrustedBondCreation.Contains(hiPlatform.Device.UUID))
        {
          // Removing before adding keeps exactly one subscription, since the same platform can
          // pass through this branch more than once.
          hiPlatform.OnConnectionStateChanged -= HIPlatformOnConnectionStateChangedDuringDiscovery;
          hiPlatform.OnConnectionStateChanged += HIPlatformOnConnectionStateChangedDuringDiscovery;
          TrustedBondInformation? trustedBondInformation = deviceStorage.GetTrustedBondInformation(hiPlatform.Device);
          // With stored bond data the bond is re-established right away. Otherwise the device
          // joins the pending set, and when the set reaches nbOfConnectedDevices the app is asked,
          // through TrustedBondRequired, or boot creation starts directly.
          if (trustedBondInformation.HasValue)
          {
            nbOfDevicesNeedingTrustedBond--;
            await EstablishTrustedBond(hiPlatform, trustedBondInformation.Value);
          }
          else
          {
            devicesWithOngoingTrustedBondCreation.Add(hiPlatform.Device.UUID);
            if (devicesWithOngoingTrustedBondCreation.Count == nbOfConnectedDevices)
            {
              TrustedBondPhase = ConnectionManagerTrustedBondPhase.NotTrustedConnected;

              if (TrustedBondRequired != null)
                TrustedBondRequired();
              else
                InitiateTrustedBondUsingBootAsync();
            }
          }
        }
      }
      else if (state == HIPlatformConnectionState.WaitingForBoot)
      {
        // Zero means every device either had stored bond data or has reached WaitingForBoot, so
        // the user can now restart all instruments together.
        nbOfDevicesNeedingTrustedBond--;
        if (nbOfDevicesNeedingTrustedBond == 0)
        {
          TrustedBondPhase = ConnectionManagerTrustedBondPhase.WaitingForBoot;
          if (TrustedBondRequired == null)
          {
            // for backwards compatibility
            logManager.PresentMessage(MessageLevel.Information, LogSource.HearingModelConnectionManager, "Reboot Hearing Instrument(s)", 
              "Please flip the battery on the hearing instrument(s) to complete the trusted bond.", null, null);
          }
        }
      }
      else if (state == HIPlatformConnectionState.Connected_NoGHSApp)
      {
        hiPlatform.OnConnectionStateChanged -= HIPlatformOnConnectionStateChangedDuringDiscovery;

        if (discoverState == ConnectionManagerDiscoverState.DiscoverUnknownHIs)
        {
          // Legacy devices found in an unknown-HI attempt get placeholder bond data, so that a
          // later HasTrustedBondInformationForLockedInHIs check passes for them.
          if (hiPlatform.TrustedBondMethod == HIPlatformTrustedBondMethod.Legacy)
          {
            var dummyTrustedBondInformation = new TrustedBondInformation(0, null);
            deviceStorage.SaveTrustedBondInformation(hiPlatform.Device, dummyTrustedBondInformation);
          }
        }

        nbOfConnectedPlatforms++;
        // Only when every connected device's platform reaches this state are the instruments
        // attached; the locked-in devices that were missing are then connected in the background.
        if (nbOfConnectedPlatforms == nbOfConnectedDevices)
        {
          TrustedBondPhase = ConnectionManagerTrustedBondPhase.TrustedConnected;
          await AttachHearingInstrumentsToHIPlatforms();

          // Now old or new HIs can be queried.
          foreach (var unavailableKnownDevice in unavailableKnownDevices.ToArray())
          {
            ConnectDeviceAndAttachHIPlatformWhenAvailable(unavailableKnownDevice);
          }
        }
      }
    }

    /// <summary>
    /// Handles locked-in devices that appear after discovery: with stored bond data the bond is
    /// re-established on Connected, and on Connected_NoGHSApp the platform is attached straight
    /// away.
    /// </summary>
    async void HIPlatformOnConnectionStateChangedAfterDiscovery(IHIPlatform hiPlatform, HIPlatformConnectionState state)
    {
      if (state == HIPlatformConnectionState.Connected)
      {
        hiPlatform.OnConnectionStateChanged -= HIPlatformOnConnectionStateChangedAfterDiscovery;
        hiPlatform.OnConnectionStateChanged += HIPlatformOnConnectionStateChangedAfterDiscovery;
        TrustedBondInformation? trustedBondInformation = deviceStorage.GetTrustedBondInformation(hiPlatform.Device);
        if (trustedBondInformation.HasValue)
        {
          await EstablishTrustedBond(hiPlatform, trustedBondInformation.Value);
        }
      }
      else if (state == HIPlatformConnectionState.Connected_NoGHSApp)
      {
        hiPlatform.OnConnectionStateChanged -= HIPlatformOnConnectionStateChangedAfterDiscovery;
        try
        {
          await AttachHearingInstrumentToHIPlatform(hiPlatform);
        }
        catch (DiscoveryAbortedProductInformationException discoveryAbortedProductInformationException)
        {
          HandleDiscoveryAbortedException(discoveryAbortedProductInformationException.AbortReason, discoveryAbortedProductInformationException.HearingInstrumentInfo);
        }
        catch (DiscoveryAbortedException discoveryAbortedException)
        {
          HandleDiscoveryAbortedException(discoveryAbortedException.AbortReason);
        }
      }
    }

    /// <summary>
    /// A failed BLE connect ends the attempt quietly. If the platform cannot be created, the device
    /// is disconnected and the whole method starts again with a fresh connect.
    /// </summary>
    async Task ConnectDeviceAndAttachHIPlatformWhenAvailable(IBLEDevice device)
    {
      var deviceState = BLEDeviceState.Disconnected;
      try
      {
        deviceState = await device.Connect(-1, true);
      }
      catch (Exception e)
      {
      }

      if (deviceState == BLEDeviceState.Connected)
      {
        IHIPlatform hiPlatform = null;
        try
        {
          hiPlatform = await platformDeviceManager.Connect(device);
        }
        catch (Exception e)
        {
        }

        if (hiPlatform != null)
        {
          hiPlatformsToBeAttached.Add(hiPlatform);
          unavailableKnownDevices.Remove(device);

          // A platform that is already far enough along is handled now; otherwise the handler
          // waits for its next state change.
          if (hiPlatform.State == HIPlatformConnectionState.Connected ||
              hiPlatform.State == HIPlatformConnectionState.Connected_NoGHSApp)
            HIPlatformOnConnectionStateChangedAfterDiscovery(hiPlatform, hiPlatform.State);
          else
            hiPlatform.OnConnectionStateChanged += HIPlatformOnConnectionStateChangedAfterDiscovery;
        }
        else
        {
          try
          {
            await device.Disconnect();
          }
          catch (Exception e)
          {
          }
          ConnectDeviceAndAttachHIPlatformWhenAvailable(device);
        }
      }
      else
      {
        return;
      }
    }


    /// <summary>
    /// The list contains left before right and only the ids that are present.
    /// </summary>
    List<IBLEDevice> CreateDevicesFromSeededDeviceIds(Guid? seededDeviceIdLeft = null, Guid? seededDeviceIdRight = null)
    {
      var seededDeviceIds = new List<Guid>();

      if (seededDeviceIdLeft != null)
        seededDeviceIds.Add(seededDeviceIdLeft.Value);

      if (seededDeviceIdRight != null)
        seededDeviceIds.Add(seededDeviceIdRight.Value);

      var devices = new List<IBLEDevice>();

      foreach (var uuid in seededDeviceIds)
      {
        var device = bleManager.CreateDevice(uuid);
        devices.Add(device);
      }

      return devices;
    }

    async Task DisconnectAndDisposeExistingHIPlatformBindingsIfNeeded(Guid? seededDeviceIdLeft = null, Guid? seededDeviceIdRight = null)
    {
      List<IBLEDevice> currentlyConnectedDevices;
      // The devices to check come from the seeded ids (empty on Android without seeds) or, on iOS,
      // from the system's GN-service devices.
      if (hearingModel.RunningOnDroid || (seededDeviceIdLeft != null || seededDeviceIdRight != null))
      {
        currentlyConnectedDevices = CreateDevicesFromSeededDeviceIds(seededDeviceIdLeft, seededDeviceIdRight);
      }
      else
      {
        currentlyConnectedDevices = await bleManager.RetrieveDevices(new List<Guid>() { GNConstants.GNService });
      }

      if (currentlyConnectedDevices.Count() > 0)
      {
        bool foundNewDevice = false;
        foreach (var device in currentlyConnectedDevices)
        {
          // Check if device is already among the hi platform bindings. This is needed if app is suspended/resumed without 
          // the hi platform bindings being shut down gracefully. Otherwise app will try to reconnect the same HI i.e. there could already
          // exist a connection. The existing HI platform bindings must be shutdown in this case.
          if (!hiPlatformBindings.Any(binding => binding.HIPlatform.Device.UUID.ToString() == device.UUID.ToString()))
          {
            if (hiPlatformBindings.Count == 1)
            {
              // Ignore the connected bimodally paired device which is already bound and hence shouldn't be disconnected
              var hearingInstrument = hiPlatformBindings[0].HearingInstrument as HearingInstrument;
              if (hearingInstrument.BimodallyPairedDeviceUUID == device.UUID.ToString())
                continue;
            }

            foundNewDevice = true;
            break;
          }
        }
        if (foundNewDevice)
          CleanupHIPlatformBindings();
      }
    }

    async Task PerformDiscoveryIfNeededAsync(bool retryIfNoPairedHIsFound, bool forceIfSuspended = false, Guid? seededDeviceIdLeft = null, Guid? seededDeviceIdRight = null)
    {
      // Only one attempt runs at a time: it needs a device, no running discovery or abort, BLE
      // powered on, no demo mode and either unsuspended discovery or a forced call.
      if (hearingModel.RunningInDevice && ((!discoverySuspended) || forceIfSuspended) && !OngoingDiscovery() && !ongoingAbortDiscovery && bleManager.State == BLEState.PoweredOn && !hearingModel.DemoMode)
      {
        if (hiPlatformBindings.Count > 0)
          await DisconnectAndDisposeExistingHIPlatformBindingsIfNeeded(seededDeviceIdLeft, seededDeviceIdRight);

        if (hiPlatformBindings.Count == 0)
        {
          if (unavailableKnownDevices.Count > 0)
          {
            await CleanupUnavailableKnownDevices();
          }

          // Each attempt starts clean: no seed and no descriptor, Initialising (which resets
          // progress), and a new attempt id for the retry loop to check.
          seededHearingSystemConfiguration = HearingSystemConfiguration.None;

          hearingSystemDescriptor = null;
          DiscoverState = ConnectionManagerDiscoverState.Initialising;
          discoveryAttemptId++;

          var isLockedIn = (hearingSystemLive.GetHearingSystemConfiguration() != HearingSystemConfiguration.None);
          
          // Seeded ids become device objects directly; Android without seeds finds nothing; iOS
          // asks the system for devices offering the LEA service. A locked-in system is forgotten
          // when the devices found do not match it.
          if (hearingModel.RunningOnDroid || (seededDeviceIdLeft != null || seededDeviceIdRight != null))
          {
            if (seededDeviceIdLeft != null || seededDeviceIdRight != null)
            {
              seededHearingSystemConfiguration = DeriveSeededHearingSystemConfiguration(seededDeviceIdLeft, seededDeviceIdRight);
              connectedDevices = CreateDevicesFromSeededDeviceIds(seededDeviceIdLeft, seededDeviceIdRight);

              if (isLockedIn && !DevicesComplyWithKnownHIs(connectedDevices))
              {
                hearingSystemLive.ForgetHearingSystemConfiguration();
                isLockedIn = false;
              }
            }
            else
            {
              connectedDevices = new List<IBLEDevice>();
            }
          }
          else // RunningOniOS
          {
            connectedDevices = await bleManager.RetrieveDevices(new List<Guid>() { GNConstants.LeaService });

            if (isLockedIn && !DevicesComplyWithKnownHIs(connectedDevices))
            {
              hearingSystemLive.ForgetHearingSystemConfiguration();
              isLockedIn = false;
            }
          }

          if (retryIfNoPairedHIsFound && (seededDeviceIdLeft == null && seededDeviceIdRight == null))
          {
            int nbOfTimesOnlyOneDeviceWasFound = connectedDevices.Count == 1 ? 1 : 0;
            int retryAttemptCounter = 1;
            var currDiscoveryAttemptId = discoveryAttemptId;
            // Polls once a second, at most 10 times, while nothing is locked in and fewer than two
            // devices appear, or while a matching locked-in system is incomplete. Seeing one
            // device four times in a row (the first lookup included) ends the wait, so a lone
            // device stops it after three more polls.
            while ((((!isLockedIn && connectedDevices.Count < 2) && (nbOfTimesOnlyOneDeviceWasFound < 4)) ||
                    (isLockedIn && connectedDevices.Count < hearingSystemLive.GetPairedHearingInstruments().Count && DevicesComplyWithKnownHIs(connectedDevices))) &&
                   retryAttemptCounter <= 10 && bleManager.State == BLEState.PoweredOn)
            {
              await Task.Delay(1000);
              // Stops quietly when the state moved on or a newer attempt has started during the
              // delay.
              if (DiscoverState != ConnectionManagerDiscoverState.Initialising ||
                  !(discoveryAttemptId == currDiscoveryAttemptId))
                return;
              if (!(bleManager.State == BLEState.PoweredOn))
              {
                DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff;
                DiscoverState = ConnectionManagerDiscoverState.Idle;
                return;
              }

              connectedDevices = await bleManager.RetrieveDevices(new List<Guid>() { GNConstants.LeaService });
              if (isLockedIn && !DevicesComplyWithKnownHIs(connectedDevices))
              {
                hearingSystemLive.ForgetHearingSystemConfiguration();
                isLockedIn = false;
              }

              retryAttemptCounter++;
              if (connectedDevices.Count == 1)
                nbOfTimesOnlyOneDeviceWasFound++;
            }
          }

          // Rebuilt below for a known-HI reconnect, so devices from an earlier attempt are not
          // connected again.
          unavailableKnownDevices.Clear();

          if (connectedDevices.Count > 0 || isLockedIn)
          {
            // A known system with stored bond data is described from the instruments. Its bimodal
            // partner is removed from the devices to connect, and each configured UUID not found
            // becomes an unavailable device to connect later.
            if (isLockedIn && DevicesComplyWithKnownHIs(connectedDevices))
            {
              if (HasTrustedBondInformationForLockedInHIs())
              {
                ongoingCreateHearingSystemDescriptor = true;
                hearingSystemDescriptor = CreateHearingSystemDescriptorForKnownHIs();
                ongoingCreateHearingSystemDescriptor = false;

                if (hearingSystemDescriptor.BimodallyPairedDeviceUUID != null)
                {
                  foreach (var connectedDevice in connectedDevices.ToArray())
                    if (connectedDevice.UUID.ToString() == hearingSystemDescriptor.BimodallyPairedDeviceUUID)
                      connectedDevices.Remove(connectedDevice);
                }

                DiscoverState = ConnectionManagerDiscoverState.DiscoverKnownHIs;

                var unavailableKnownUUIDs = hearingSystemLive.GetHearingSystemConfigurationUUIDs();
                foreach (var connectedDevice in connectedDevices.ToArray())
                {
                  unavailableKnownUUIDs.Remove(connectedDevice.UUID.ToString());
                }
                foreach (var unavailableKnownUUID in unavailableKnownUUIDs)
                {
                  var unavailableKnownDevice = bleManager.CreateDevice(Guid.Parse(unavailableKnownUUID));
                  if (unavailableKnownDevice != null)
                  {
                    unavailableKnownDevices.Add(unavailableKnownDevice);
                  }
                }
              }
              else
              {
                // Without stored bond data the known instruments cannot be reconnected, so their
                // bond data and configuration are dropped and the attempt aborts.
                DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedNoTrustedBondInformation;
                ClearTrustedBondInformationForPairedHIs();
                hearingSystemLive.ForgetHearingSystemConfiguration();
                AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
                return;
              }
            }
            
            if (platformDeviceManager == null)
            {
              platformDeviceManager = await Singleton.Get<IHIPlatformDeviceManager>();
            }

            // Only possible for a known system with nothing in range: the attempt ends as Idle at
            // once and the known devices are connected in the background.
            if (connectedDevices.Count == 0)
            {
              DiscoverState = ConnectionManagerDiscoverState.Idle;

              foreach (var unavailableKnownDevice in unavailableKnownDevices.ToArray())
              {
                ConnectDeviceAndAttachHIPlatformWhenAvailable(unavailableKnownDevice);
              }
            }
            else
            {
              TrustedBondPhase = ConnectionManagerTrustedBondPhase.Connecting;

              foreach (var connectedDevice in connectedDevices.ToArray())
              {
                BLEDeviceState deviceState = BLEDeviceState.Disconnected;
                try
                {
                  // Android gets the larger connect timeout.
                  var timeout = hearingModel.RunningOnDroid ? 10000 : 5000;
                  deviceState = await connectedDevice.Connect(timeout, true);
                }
                catch (Exception e)
                {
                }

                // An unseeded attempt aborts when any device fails to connect; a seeded one drops
                // that device and continues with the rest.
                if (deviceState != BLEDeviceState.Connected)
                {
                  if (seededHearingSystemConfiguration == HearingSystemConfiguration.None)
                  {
                    DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;
                    AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
                    return;
                  }

                  // In this case it is part of the plan that not all IBLE devices are connected. Those who failed to connect are removed from the list
                  // so that it only contains the devices that are working to match the seeded search.
                  // The problem is that the real underlying BLE connection behind the IBLE device that failed might still be active.
                  // If we leave the ble connection string after removing the IBLE device from the list, then we will in many cases get issues,
                  // as the discovery/connection will never succeed, as iOS and device won't allow connection to this device as they are already thinking
                  // that this is a connected device.
                  // We therefore attempt to disconnect the IBLE device without testing success, since this late in the program, we rely on the
                  // while otherwise already succeeding connection.
                  if (hearingModel.RunningOnDroid) // Can't do this on iOS at this later stage due to not active trustedbond session
                  {
                    try
                    {
                      await connectedDevice.Disconnect();
                    }
                    catch (Exception e)
                    {
                    }
                  }

                  connectedDevices.Remove(connectedDevice);

                  continue;
                }
              }

              // The counters and lists used by the trusted bond handlers are reset here, after the
              // set of connected devices is final.
              nbOfConnectedDevices = connectedDevices.Count;
              nbOfDevicesNeedingTrustedBond = nbOfConnectedDevices;
              devicesWithOngoingTrustedBondCreation.Clear();
              devicesWithOngoingEstablishTrustedBond = 0;
              nbOfConnectedPlatforms = 0;
              hiPlatformsToBeAttached.Clear();
              foreach (var connectedDevice in connectedDevices.ToArray())
              {
                IHIPlatform hiPlatform = null;
                try
                {
                  hiPlatform = await platformDeviceManager.Connect(connectedDevice);
                }
                catch (Exception e)
                {
                }

                // Every device must yield a platform that is Connected or Connected_NoGHSApp; a
                // single failure aborts the whole attempt.
                if (hiPlatform != null &&
                    (hiPlatform.State == HIPlatformConnectionState.Connected ||
                     hiPlatform.State == HIPlatformConnectionState.Connected_NoGHSApp))
                {
                  hiPlatformsToBeAttached.Add(hiPlatform);
                }
                else
                {
                  DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;
                  AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
                  return;
                }

                hiPlatform = null;
              }
              // From here on the platforms in hiPlatformsToBeAttached stand for these devices, and
              // cleanup disconnects them through the platform device manager.
              connectedDevices.Clear();

              // Only an unknown-HI attempt is still Initialising here; a known-HI attempt already
              // moved to DiscoverKnownHIs and keeps its descriptor.
              if (DiscoverState == ConnectionManagerDiscoverState.Initialising)
              {
                try
                {
                  ongoingCreateHearingSystemDescriptor = true;
                  hearingSystemDescriptor = await CreateHearingSystemDescriptorForUnknownHIs(hiPlatformsToBeAttached, seededDeviceIdLeft, seededDeviceIdRight);
                }
                catch (DiscoveryAbortedProductInformationException discoveryAbortedProductInformationException)
                {
                  HandleDiscoveryAbortedException(discoveryAbortedProductInformationException.AbortReason, discoveryAbortedProductInformationException.HearingInstrumentInfo);
                  return;
                }
                catch (DiscoveryAbortedException discoveryAbortedException)
                {
                  HandleDiscoveryAbortedException(discoveryAbortedException.AbortReason);
                  return;
                }
                finally
                {
                  ongoingCreateHearingSystemDescriptor = false;
                }

                // An incomplete system ends as Idle with FailedIncompleteSystem, and the bonding
                // phase is not entered.
                if (hearingSystemDescriptor.DiscoveredHearingSystemStatus != DiscoveredHearingSystemStatus.Complete)
                {
                  DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedIncompleteSystem;
                  DiscoverState = ConnectionManagerDiscoverState.Idle;
                  return;
                }
                else
                  DiscoverState = ConnectionManagerDiscoverState.DiscoverUnknownHIs;
              }

              // Handle case where trusted bond is created on reconnect, which may happen when one of the HIs is removed between discovery and trusted bond.
              foreach (var hiPlatform in hiPlatformsToBeAttached.ToArray())
              {
                // Called with each platform's current state, because a platform may already be
                // past the state change that its subscription would report.
                HIPlatformOnConnectionStateChangedDuringDiscovery(hiPlatform, hiPlatform.State);
              }
            }
          }
          else
          {
            DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs;
            DiscoverState = ConnectionManagerDiscoverState.Idle;
          }
        }
      }
    }

    void CleanupHIPlatformBindings()
    {
      // Disconnect/dispose any hi platform bindings
      if (hiPlatformBindings.Count > 0)
      {
        // Each binding is unsubscribed before it is detached, so no progress or abort callbacks
        // reach this class during teardown; disconnect errors are ignored.
        foreach (HIPlatformBinding hiPlatformBinding in hiPlatformBindings.ToArray())
        {
          hiPlatformBinding.HearingInstrument.PropertyChanged -= HearingInstrumentPropertyChanged;
          hiPlatformBinding.DiscoveryAbortedDuringReconnect -= HiPlatformBindingDiscoveryAbortedDuringReconnect;
          hiPlatformBinding.DetachHearingInstrumentFromHIPlatform(true);
          try
          {
            platformDeviceManager.Disconnect(hiPlatformBinding.HIPlatform);
          }
          catch (Exception e)
          {
          }
        }
        hiPlatformBindings.Clear();
      }
    }

    async Task CleanupConnectedDevices()
    {
      // Disconnect any devices and remove from list if currently still in list.
      if (connectedDevices.Count > 0)
      {
        foreach (IBLEDevice connectedDevice in connectedDevices.ToArray())
        {
          // Only devices that report Connected are disconnected; the list is emptied either way.
          if (connectedDevice.State == BLEDeviceState.Connected)
          {
            try
            {
              await connectedDevice.Disconnect();
            }
            catch (Exception)
            {
            }
          }
        }
        connectedDevices.Clear();
      }
    }

    void CleanupHIPlatformsToBeAttached()
    {
      // Disconnect/dispose any hi platforms and remove from list if currently still in list.
      if (hiPlatformsToBeAttached.Count > 0)
      {
        // Disconnect errors are ignored so that every pending platform is released and the list
        // can be emptied.
        foreach (IHIPlatform hiPlatform in hiPlatformsToBeAttached.ToArray())
        {
          try
          {
            platformDeviceManager.Disconnect(hiPlatform);
          }
          catch (Exception e)
          {
          }
        }
        hiPlatformsToBeAttached.Clear();
      }
    }

    async Task CleanupUnavailableKnownDevices()
    {
      if (unavailableKnownDevices.Count > 0)
      {
        foreach (IBLEDevice unavailableKnownDevice in unavailableKnownDevices.ToArray())
        {
          try
          {
            await unavailableKnownDevice.Disconnect();
          }
          catch (Exception)
          {
          }
        }
        unavailableKnownDevices.Clear();
      }
    }

    bool ongoingAbortDiscovery = false;
    /// <summary>
    /// The flag makes the routine non-reentrant and, while set, freezes DiscoverIdleStatus and
    /// blocks new attempts. With nothing to release, the state becomes Idle when the descriptor
    /// reports a complete system and Undecided otherwise.
    /// </summary>
    async Task AbortDiscoveryAndDisconnectDevicesIfNeededAsync()
    {
      if (ongoingAbortDiscovery)
        return;

      ongoingAbortDiscovery = true;

      if (hiPlatformBindings.Count == 0 && connectedDevices.Count == 0 &&
          hiPlatformsToBeAttached.Count == 0 && unavailableKnownDevices.Count == 0)
      {
        devicesWithOngoingTrustedBondCreation.Clear();
        devicesWithOngoingEstablishTrustedBond = 0;
        DiscoverState = HearingSystemDescriptor.IsComplete ? ConnectionManagerDiscoverState.Idle : ConnectionManagerDiscoverState.Undecided;
        ongoingAbortDiscovery = false;
        return;
      }

      CleanupHIPlatformBindings();
      await CleanupConnectedDevices();
      CleanupHIPlatformsToBeAttached();
      await CleanupUnavailableKnownDevices();

      devicesWithOngoingTrustedBondCreation.Clear();
      if (bleManager.State == BLEState.PoweredOn)
      {
        // After a trusted bond establishment failure it waits in 100 ms steps, while BLE is on,
        // for running EstablishTrustedBond loops to finish before reporting Idle.
        if (discoverIdleStatus == ConnectionManagerDiscoverIdleStatus.FailedTrustedBondEstablishment)
        {
          while (bleManager.State == BLEState.PoweredOn && devicesWithOngoingEstablishTrustedBond > 0)
            await Task.Delay(100);
        }
      }
      devicesWithOngoingEstablishTrustedBond = 0;

      ongoingAbortDiscovery = false;
      DiscoverState = ConnectionManagerDiscoverState.Idle;
    }

    /// <summary>
    /// Runs up to 10 boot-based creation calls, counted only when the platform is Connected or
    /// TrustedBond. DecryptError and BLE read or write errors retry after 2 seconds; any other
    /// error aborts with a timeout, creation or disconnect status.
    /// </summary>
    async Task CreateTrustedBondUsingBoot(IHIPlatform hiPlatform)
    {
      var recoverableExceptionDuringTrustedBondCreation = false;
      var nbOfRetries = 0;
      do
      {
        try
        {
          if (recoverableExceptionDuringTrustedBondCreation)
          {
            recoverableExceptionDuringTrustedBondCreation = false;
            await Task.Delay(2000);
          }

          if (hiPlatform.State == HIPlatformConnectionState.Connected ||
              hiPlatform.State == HIPlatformConnectionState.TrustedBond)
          {
            nbOfRetries++; // Current retry attempt

            var trustedBondInformation = await hiPlatform.CreateTrustedBondUsingBoot();
            // The UUID leaves the pending set after every completed call, but bond data is stored
            // only when the returned shared secret is non-empty.
            devicesWithOngoingTrustedBondCreation.Remove(hiPlatform.Device.UUID);
            if ((trustedBondInformation.SharedAppSecret != null) && (trustedBondInformation.SharedAppSecret.Length > 0))
            {
              deviceStorage.SaveTrustedBondInformation(hiPlatform.Device, trustedBondInformation);
            }
          }
        }
        catch (AuthException trustedBondException)
        {
          if (trustedBondException is DecryptError)
          {
            // ios sharedAppSecret error => retry (temporary fix)
            recoverableExceptionDuringTrustedBondCreation = true;
          }
          else
          {
            if (trustedBondException is TrustedBondTimeoutException)
              DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedTimeout;
            else
              DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedTrustedBondCreation;
            AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          }
        }
        catch (BLEDeviceException deviceException)
        {
          if (deviceException is BLEDeviceWriteException || deviceException is BLEDeviceReadException)
          {
            recoverableExceptionDuringTrustedBondCreation = true;
          }
          else
          {
            DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected;
            AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
          }
        }
      }
      while (recoverableExceptionDuringTrustedBondCreation && (nbOfRetries < 10));

      // Still set here only when the tenth counted call also failed with a recoverable error.
      if (recoverableExceptionDuringTrustedBondCreation) // After 10 retries
      {
        DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedTrustedBondCreation;
        AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
      }
    }

    public async Task InitiateTrustedBondUsingBootAsync()
    {
      // Acts only in NotTrustedConnected, which the getter reports only during DiscoverUnknownHIs.
      // Moving to StartingTrustedBond first turns a second call into a no-op.
      if (TrustedBondPhase == ConnectionManagerTrustedBondPhase.NotTrustedConnected)
      {
        TrustedBondPhase = ConnectionManagerTrustedBondPhase.StartingTrustedBond;

        var tasks = new List<Task>();
        foreach (var hiPlatform in hiPlatformsToBeAttached.ToArray())
        {
          tasks.Add(CreateTrustedBondUsingBoot(hiPlatform));
        }

        try
        {
          await Task.WhenAll(tasks.ToArray());
        }
        catch (DiscoveryAbortedProductInformationException discoveryAbortedProductInformationException)
        {
          HandleDiscoveryAbortedException(discoveryAbortedProductInformationException.AbortReason, discoveryAbortedProductInformationException.HearingInstrumentInfo);
        }
        catch (DiscoveryAbortedException discoveryAbortedException)
        {
          HandleDiscoveryAbortedException(discoveryAbortedException.AbortReason);
        }
      }
    }

    public async Task InitiateTrustedBondUsingPasscodeAsync(string passcode)
    {
    }

    public void AbortTrustedBond()
    {
      // Only possible while the devices wait for the user to allow the trusted bond.
      if (TrustedBondPhase == ConnectionManagerTrustedBondPhase.NotTrustedConnected)
      {
        DiscoverIdleStatus = ConnectionManagerDiscoverIdleStatus.FailedTrustedBondAborted;
        AbortDiscoveryAndDisconnectDevicesIfNeededAsync();
      }
    }

    #region IApplicationLifecycle
    /// <summary>
    /// Starts false, so the poller cannot start before OnStart or OnResume has reported the app as
    /// active.
    /// </summary>
    public bool AppIsActive
    {
      get;
      private set;
    }

    public void OnStart()
    {
      OnAppStateChanged(true);
    }

    public void OnSleep()
    {
      OnAppStateChanged(false);
    }

    public void OnResume()
    {
      OnAppStateChanged(true);
    }

    public void OnActivate()
    {

    }

    void OnAppStateChanged(bool isActive)
    {
      // Repeated notifications of the same state are ignored. Only non-Android devices react,
      // starting the poller and a discovery on activation and stopping the poller on sleep.
      if (AppIsActive == isActive)
        return;

      AppIsActive = isActive;

      if (hearingModel.RunningInDevice)
      {
        if (!hearingModel.RunningOnDroid)
        {
          if (isActive)
          {
            StartDiscoveryPollerIfNeeded();
            PerformDiscoveryIfNeededAsync(false);
          }
          else
          {
            StopDiscoveryPollerIfNeeded();
          }
        }
      }
    }

    public void OnManagerSystemShutdown()
    {

    }
    public void OnManagerSystemReady()
    {

    }
    #endregion
  }
}
