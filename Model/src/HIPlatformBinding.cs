/*
 * Binds a hearing-instrument model object to a live BLE hearing-instrument platform, keeping the
 * two in step in both directions. Attaching runs a staged discovery. It checks security status,
 * product, firmware identity and pairing configuration, then reads characteristics into the model
 * through the base class Apply methods while a connecting-progress counter advances. Once
 * connected, model change events are written to the device, and device notifications flow back
 * into the model through per-characteristic handlers. Platform connection-state events rerun
 * discovery on reconnect, establish a trusted bond while connecting, and drop listeners on
 * disconnect. Shared flags such as ongoingDiscovery defer rereads that notifications request until
 * discovery has finished.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLE;
using BLE.HI;
using Nito.AsyncEx;
using Common;
using ReSound.XPlatform.BleIdentifier;

namespace Model
{
  public class HIPlatformBinding : HIPlatformBindingBase
  {
    /// <summary>
    /// Last connection state handled by HiPlatformOnConnectionStateChanged; incoming states are
    /// compared against it so each transition's work runs once, and discovery sets it to Connected
    /// itself.
    /// </summary>
    private HIPlatformConnectionState hiPlatformConnectionState = HIPlatformConnectionState.Disconnected;
    private HearingModel hearingModel;
    /// <summary>
    /// Accumulates values read during discovery; DiscoverAndCheckFirmware compares it with the
    /// model's existing info before it is applied.
    /// </summary>
    private HearingInstrumentInfo discoveredHIInfo = HearingInstrumentInfo.Default();
    /// <summary>
    /// Set when fitting-dependent discovery has already read program names and categories, so the
    /// main discovery sequence does not read them a second time.
    /// </summary>
    private bool programInfoDiscovered = false;
    /// <summary>
    /// Set by DetachHearingInstrumentFromHIPlatform; it stops the error paths of an initial
    /// discovery from re-adding model listeners after detach.
    /// </summary>
    private bool hasBeenDetached = false;
    /// <summary>
    /// Stays null when the device lacks this characteristic; that null case selects the product-ID
    /// naming path and forces gain info enabled.
    /// </summary>
    private GNDevInfoDeviceID deviceInfoDeviceIDProperty;
    private GNBatteryLevel batteryLevelProperty;
    private GNHiState hiStateProperty;
    private GNLastFittedID lastFittedIDProperty;
    private GNAvailablePrograms availableProgramsProperty;
    private GNProximityPairingOffset proximityPairingOffsetProperty;
    private GNProximityPairingTable proximityPairingTableProperty;
    private GNCurrentActiveProgram currentActiveProgramProperty;
    private GNMicAttenuation micAttenuationProperty;
    private GNStreamAttenuation streamAttenuationProperty;
    private GNStreamStatus streamStatusProperty;
    private GNStreamType streamTypeProperty;
    private GNGainData gainDataProperty;
    private GNAllGainData allGainDataProperty;
    private GNCriticalAlgoStatus criticalAlgoStatusProperty;
    private GNStdFeatures stdFeaturesProperty;
    private GNAllStdFeatures allStdFeaturesProperty;
    private GNMelody melodyProperty;
    private GNLed ledProperty;
    private GNAvailableProgramsVersion availableProgramsVersionProperty;
    /// <summary>
    /// Mirror of the model's RSSI subscriber count, used to detect 0-to-nonzero and nonzero-to-0
    /// transitions so the RSSI handler is attached and detached once.
    /// </summary>
    private uint rssiSubscriberCount = 0;
    private GNReadADL readADLProperty;
    private GNCloudLogin cloudLoginProperty;
    private GNDHR deviceHistoryRecordProperty;
    private GNRFTCertificate rftCertificateProperty;
    private GNRFTWrite rftWriteProperty;
    private GNRFTNotify rftNotifyProperty;
    /// <summary>
    /// True while DiscoverAndReadHIPlatformCharacteristics runs; notification handlers then set the
    /// pending flags below instead of reading immediately.
    /// </summary>
    private bool ongoingDiscovery = false;
    private bool pendingReadProgramInfo = false;
    private bool pendingReadProximityPairingInfo = false;
    private bool ongoingRereadOfAvailablePrograms = false;
    private bool ongoingProximityPairingInfoReading = false;
    private GNProgramNameSelector programNameSelectorProperty;
    private GNProgramName programNameProperty;
    private GNProgramCategory programCategoryProperty;
    /// <summary>
    /// The name and category characteristics answer for whichever program index was last written to
    /// the selector; this lock keeps a concurrent read and rename from interleaving selector
    /// writes.
    /// </summary>
    private readonly AsyncLock programNameSelectorLock = new AsyncLock();
    /// <summary>
    /// True while a rename is written, so the version notification that the rename itself causes
    /// does not trigger a full program-info reread.
    /// </summary>
    private bool ongoingProgramNameChange = false;
    /// <summary>
    /// The RFT flags and events below are shared between the fine-tuning method and the
    /// notification handlers that signal it.
    /// </summary>
    private bool writeRFTCertificateSucceeded;
    private bool writeRFTCertificateTimedOut;
    private bool writeRFTFittingBlockSucceeded;
    private ManualResetEvent writeRFTCertificateMRE = new ManualResetEvent(false);
    private ManualResetEvent writeRFTFittingBlockMRE = new ManualResetEvent(false);
    /// <summary>
    /// Created lazily through the WaitForHIDisconnectedMRE property.
    /// </summary>
    private ManualResetEvent waitForHIDisconnectedMRE;
    /// <summary>
    /// Raised when a reconnect discovery or trusted-bond attempt ends in failure, carrying the
    /// abort reason.
    /// </summary>
    internal event DiscoveryAbortedDuringReconnect DiscoveryAbortedDuringReconnect;
    /// <summary>
    /// Fetches a typed characteristic from hiPlatform, throwing PropertyNullException when the
    /// platform returns none; callers that treat a characteristic as optional catch that exception.
    /// With forceRead true, a readable property is read from the device before it is returned;
    /// non-readable ones are returned unread.
    /// </summary>
    private async Task<T> GetProperty<T>(bool forceRead)
      where T : IHIProperty
    {
      T property = await hiPlatform.Get<T>();
      if (property == null) throw new PropertyNullException(hiPlatform.Device);
      if (property.Readable && forceRead)
      {
        await property.Read();
        if (property == null) throw new PropertyNullException(hiPlatform.Device);
      }
      return property;
    }
    /// <summary>
    /// Reads the security status up to three times. Between attempts it waits up to three seconds,
    /// failing early on disconnect. Trace: retryCount 3 becomes 2 after the first unpaired read;
    /// after the third read it is 0 and the loop breaks, then an unpaired result aborts with
    /// SecurityStatus.
    /// </summary>
    private async Task DiscoverAndCheckSecurityStatus()
    {
        int retryCount = 3;
        bool isPaired = false;
        bool disconnected = false;
        ManualResetEvent disconnectedMRE = new ManualResetEvent(false);
        // Runs on the device's state-change event; the flag lets the loop tell a disconnect apart
        // from a plain timeout after WaitOne returns.
        DeviceStateChanged onDeviceStateChanged = device =>
        {
            if (device.State == BLEDeviceState.Disconnected)
            {
                disconnected = true;
                disconnectedMRE.Set();
            }
        };
        hiPlatform.Device.OnDeviceStateChanged += onDeviceStateChanged;
        try
        {
            while (true)
            {
                GNSecurityStatus securityStatusProperty = await GetProperty<GNSecurityStatus>(true);

                isPaired = securityStatusProperty.IsPaired;

                retryCount--;
                if (isPaired || retryCount == 0) break;

                // Cleared before each wait so the event signals only a disconnect that happens
                // during this wait.
                disconnectedMRE.Reset();
                // The blocking WaitOne runs on a pool thread so the caller is not blocked; it
                // returns after 3000 ms without a disconnect and the loop reads again.
                await Task.Run(() => disconnectedMRE.WaitOne(3000));
                if (disconnected) throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
            }
            
            if (!isPaired) throw new DiscoveryAbortedException(DiscoveryAbortReason.SecurityStatus);
        }
        finally
        {
            // Unsubscribed in finally so the local handler never outlives this call, whether it
            // returns or throws.
            hiPlatform.Device.OnDeviceStateChanged -= onDeviceStateChanged;
        }
    }
    /// <summary>
    /// Derives the device name either from the device ID, brand and receiver configuration, or from
    /// the product-ID string when the device-ID characteristic is missing. It then reads the
    /// private label and lets a freshly created checker decide support, aborting with the collected
    /// info when unsupported.
    /// </summary>
    private async Task DiscoverAndCheckProductInformation()
    {
      int deviceInfoDeviceId = 0;
      try
      {
        // Fetched without reading so a missing characteristic is caught here; the explicit Read
        // below follows only when it exists.
        deviceInfoDeviceIDProperty = await GetProperty<GNDevInfoDeviceID>(false);
      }
      catch (PropertyNullException) {}

      string deviceName;
      if (deviceInfoDeviceIDProperty != null)
      {
        await deviceInfoDeviceIDProperty.Read();
        deviceInfoDeviceId = (int)deviceInfoDeviceIDProperty.GetDevInfoDeviceID();

        GNDevInfoBrandID deviceInfoBrandIDProperty = await GetProperty<GNDevInfoBrandID>(true);
        byte brandId = deviceInfoBrandIDProperty.GetBrandId();
        byte receiverConfiguration = (byte)deviceInfoBrandIDProperty.GetReceiverConfiguration();
        // Raw bytes that match no defined enum member fall back to the zero value.
        Brand brand = 0;
        if (Enum.IsDefined(typeof(Brand), brandId)) brand = (Brand)Enum.ToObject(typeof(Brand), brandId);
        DeviceConfiguration deviceConfiguration = 0;
        if (Enum.IsDefined(typeof(DeviceConfiguration), receiverConfiguration)) deviceConfiguration = (DeviceConfiguration)Enum.ToObject(typeof(DeviceConfiguration), receiverConfiguration);
        deviceName = new BleIdentifier(deviceInfoDeviceId, brand) { CalibrationPowerlevel = deviceConfiguration }.ToDeviceNameWithBrandAndVersionInfo();

        // A configuration-only identifier yields a name whose last two characters are spliced in
        // before the last four characters of the full name. Example: "ABCDEFGH" and "…XY" give
        // "ABCD" + "XY" + "EFGH". Names shorter than four or two characters make Substring throw.
        BleIdentifier deviceConfigurationBLEIdentifier = new BleIdentifier();
        deviceConfigurationBLEIdentifier.CalibrationPowerlevel = deviceConfiguration;
        string deviceConfigurationDeviceName = deviceConfigurationBLEIdentifier.ToDeviceName();
        string deviceConfigurationStr = deviceConfigurationDeviceName.Substring(deviceConfigurationDeviceName.Length - 2);
        deviceName = deviceName.Substring(0, deviceName.Length - 4) + deviceConfigurationStr + deviceName.Substring(deviceName.Length - 4);
      }
      else
      {
        GNDevInfoProductID deviceInfoProductIDProperty = await GetProperty<GNDevInfoProductID>(true);
        deviceName = deviceInfoProductIDProperty.GetDevInfoProductID();
      }

      GNDevInfoPrivateLabelID deviceInfoPrivateLabelIDProperty = await GetProperty<GNDevInfoPrivateLabelID>(true);
      ushort deviceInfoPrivateLabelId = deviceInfoPrivateLabelIDProperty.GetDevInfoPrivateLabelID();

      // DeviceId stays 0 when the device-ID characteristic is absent; DiscoverAndCheckFirmware
      // then compares device names instead.
      discoveredHIInfo.DeviceId = (uint)deviceInfoDeviceId;
      discoveredHIInfo.DeviceName = deviceName;
      discoveredHIInfo.PrivateLabelId = deviceInfoPrivateLabelId;

      HearingInstrumentCheckerBase hearingInstrumentChecker = await hearingModel.HearingInstrumentCheckerFactory.CreateInstance();
      hearingInstrumentChecker.HearingInstrumentInfo = discoveredHIInfo;
      if (!hearingInstrumentChecker.IsHearingInstrumentSupported())
      {
        throw new DiscoveryAbortedProductInformationException(DiscoveryAbortReason.ProductInformation, discoveredHIInfo);
      }
    }
    /// <summary>
    /// Reads firmware revision, serial and model number. If the model already holds non-default
    /// info, serial, model, device ID, private label (and name when the device ID is 0) must match
    /// or discovery aborts with Firmware. A differing firmware revision alone returns true, which
    /// forces a full discovery.
    /// </summary>
    private async Task<bool> DiscoverAndCheckFirmware()
    {
      DevInfoFWRevision firmwareRevisionProperty = await GetProperty<DevInfoFWRevision>(true);
      string firmwareRevision = firmwareRevisionProperty.GetFirmwareRevision();

      DevInfoSerialNumber serialNumberProperty = await GetProperty<DevInfoSerialNumber>(true);
      string serialNumber = serialNumberProperty.GetSerialNumber();

      DevInfoModelNumber modelNumberProperty = await GetProperty<DevInfoModelNumber>(true);
      string modelNumber = modelNumberProperty.GetModelNumber();

      bool fullDiscoveryRequired = false;
      
      HearingInstrumentInfo hearingInstrumentInfo = hearingInstrument.Info;
      if (hearingInstrumentInfo != HearingInstrumentInfo.Default())
      {
        // && binds tighter than ||, so the device-name comparison applies only when the discovered
        // device ID is 0.
        if (hearingInstrumentInfo.SerialNumber != serialNumber ||
            hearingInstrumentInfo.ModelNumber != modelNumber ||
            hearingInstrumentInfo.DeviceId != discoveredHIInfo.DeviceId ||
            discoveredHIInfo.DeviceId == 0 && hearingInstrumentInfo.DeviceName != discoveredHIInfo.DeviceName ||
            hearingInstrumentInfo.PrivateLabelId != discoveredHIInfo.PrivateLabelId)
        {
          throw new DiscoveryAbortedException(DiscoveryAbortReason.Firmware);
        }

        if (hearingInstrumentInfo.FirmwareRevision != firmwareRevision)
        {
          fullDiscoveryRequired = true;
        }
      }

      discoveredHIInfo.FirmwareRevision = firmwareRevision;
      discoveredHIInfo.SerialNumber = serialNumber;
      discoveredHIInfo.ModelNumber = modelNumber;

      return fullDiscoveryRequired;
    }
    /// <summary>
    /// With a bimodal partner UUID set, the other-ID is recorded as "" and the instrument counts as
    /// unpaired. Therefore a Binaural configuration aborts it, and the device's other-ID must be
    /// set and equal bimodallyPairedDeviceOwnId. Otherwise a set other-ID must meet a binaural
    /// configuration and an unset one a non-binaural configuration.
    /// </summary>
    private async Task DiscoverAndCheckHearingSystemConfiguration()
    {
      GNOtherID otherIdProperty = await GetProperty<GNOtherID>(true);
      string otherId = bimodallyPairedDeviceUUID != null ? "" : otherIdProperty.GetOtherID();
      bool isPartOfPair = bimodallyPairedDeviceUUID == null && otherIdProperty.IsSet;

      HearingSystemConfiguration hearingSystemConfiguration = hearingModel.LiveHearingSystem.GetHearingSystemConfiguration();
      if (!isPartOfPair && hearingSystemConfiguration == HearingSystemConfiguration.Binaural || isPartOfPair && (hearingSystemConfiguration == HearingSystemConfiguration.MonauralLeft || hearingSystemConfiguration == HearingSystemConfiguration.MonauralRight))
      {
        throw new DiscoveryAbortedException(DiscoveryAbortReason.HearingSystemConfiguration);
      }
      if (!isPartOfPair && bimodallyPairedDeviceUUID != null && (!otherIdProperty.IsSet || otherIdProperty.GetOtherID() != bimodallyPairedDeviceOwnId))
      {
        throw new DiscoveryAbortedException(DiscoveryAbortReason.HearingSystemConfiguration);
      }
      discoveredHIInfo.OtherId = otherId;
    }
    /// <summary>
    /// Returns "" for null, otherwise colon-separated hex pairs, e.g. {0x0A, 0xFF} gives "0A:FF".
    /// </summary>
    private static string ByteArrayToString(byte[] ba)
    {
      if (ba == null) return "";
      string hex = BitConverter.ToString(ba);
      return hex.Replace("-", ":");
    }
    /// <summary>
    /// On full discovery, reads the Bluetooth address and HIID, which is read only if the address
    /// characteristic exists, and applies the info to the model. Otherwise it copies both from the
    /// model's existing info.
    /// </summary>
    private async Task DiscoverAndReadFlashingDependentCharacteristics(bool performFullDiscovery)
    {
      if (performFullDiscovery)
      {
        ulong bluetoothAddress = 0;
        byte[] hiid = null;
        DeviceBTAddress bluetoothAddressProperty = null;
        try
        {
          bluetoothAddressProperty = await GetProperty<DeviceBTAddress>(true);
        }
        catch (PropertyNullException) {}
        if (bluetoothAddressProperty != null)
        {
          bluetoothAddress = bluetoothAddressProperty.GetBTAddress();

          DeviceHIID hiidProperty = await GetProperty<DeviceHIID>(true);
          hiid = hiidProperty.Data;
        }

        discoveredHIInfo.BluetoothAddress = bluetoothAddress;
        // Without an address characteristic, the address is 0 and the HIID is a zero-filled array
        // of 0x14 bytes.
        discoveredHIInfo.HIID = hiid??new byte[0x14];
        ApplyHearingInstrumentInfo(discoveredHIInfo);
      }
      else
      {
        discoveredHIInfo.BluetoothAddress = hearingInstrument.Info.BluetoothAddress;
        discoveredHIInfo.HIID = hearingInstrument.Info.HIID;
      }
    }
    /// <summary>
    /// The last fitted ID is always read. The fitting data is reread only on full discovery, a
    /// changed ID or an ID of 0; otherwise the base progress counter is credited with 45 skipped
    /// steps.
    /// </summary>
    private async Task DiscoverAndReadFittingDependentCharacteristics(bool performFullDiscovery)
    {
      lastFittedIDProperty = await GetProperty<GNLastFittedID>(true);
      ulong lastFittedId = lastFittedIDProperty.GetLastFittedID();
      bool lastFittedIdChanged = lastFittedId != hearingInstrument.LastFittedId;
      ApplyHearingInstrumentConnectingProgress(2);

      if (performFullDiscovery || lastFittedIdChanged || lastFittedId == 0)
      {
        ApplyHearingInstrumentLastFittedId(lastFittedId);

        GNOwnID ownIdProperty = await GetProperty<GNOwnID>(true);
        discoveredHIInfo.OwnId = ownIdProperty.GetOwnID();
        ApplyHearingInstrumentInfo(discoveredHIInfo);
        ApplyHearingInstrumentConnectingProgress(2);

        GNAttenuationDefaults attenuationDefaultsProperty = await GetProperty<GNAttenuationDefaults>(true);
        ApplyHearingInstrumentDefaultVolumes(attenuationDefaultsProperty.GetDefaultMicrophoneAttenuation(), attenuationDefaultsProperty.GetDefaultStreamerAttenuation());
        ResetIsAutoDAIManualProgram();
        ApplyHearingInstrumentConnectingProgress(2);

        GNFittedPrograms fittedProgramsProperty = await GetProperty<GNFittedPrograms>(true);
        ApplyProgramIsFitted(fittedProgramsProperty.GetFittedPrograms());
        ApplyHearingInstrumentConnectingProgress(3);

        GNProgramEnvironmentID programEnvironmentIDProperty = await GetProperty<GNProgramEnvironmentID>(true);
        uint[] environmentIds = programEnvironmentIDProperty.GetProgramEnvironmentIDs();
        // Polls once a second with no limit until the device returns environment IDs; the loop
        // ends only on a non-null array or a throwing Read.
        while (environmentIds == null)
        {
          await Task.Delay(1000);
          await programEnvironmentIDProperty.Read();
          environmentIds = programEnvironmentIDProperty.GetProgramEnvironmentIDs();
        }
        ApplyProgramEnvironmentIds(environmentIds);
        ApplyHearingInstrumentConnectingProgress(2);

        GNInputMode inputModeProperty = await GetProperty<GNInputMode>(true);
        ApplyProgramInputModes(inputModeProperty.GetInputModes());
        ApplyHearingInstrumentConnectingProgress(3);

        GNRemoteCtrl remoteControlProperty = null;
        try
        {
          remoteControlProperty = await GetProperty<GNRemoteCtrl>(true);
        }
        catch (PropertyNullException) {}
        // Presence of the remote-control characteristic alone sets RFT enabled; the RFU flag comes
        // from its value.
        if (remoteControlProperty != null)
        {
          ApplyHearingInstrumentIsRFTEnabled(true);
          ApplyHearingInstrumentIsRFUEnabled(remoteControlProperty.GetRFUEnabled());
        }
        else
        {
          ApplyHearingInstrumentIsRFTEnabled(false);
          ApplyHearingInstrumentIsRFUEnabled(false);
        }
        ApplyHearingInstrumentConnectingProgress(2);

        allStdFeaturesProperty = null;
        try
        {
          allStdFeaturesProperty = await GetProperty<GNAllStdFeatures>(true);
        }
        catch(PropertyNullException) {}
        // When all standard features exist, TSG is set for program indexes 0 through 10 and forced
        // off when the checker reports no tinnitus-manager support. Without them, null is applied
        // as the default features.
        if (allStdFeaturesProperty != null)
        {
          criticalAlgoStatusProperty = await GetProperty<GNCriticalAlgoStatus>(true);
          HearingInstrumentCheckerBase hearingInstrumentChecker = await hearingModel.HearingInstrumentCheckerFactory.CreateInstance();
          hearingInstrumentChecker.HearingInstrumentInfo = discoveredHIInfo;
          for (int programIndex = 0; programIndex < 11; programIndex++)
          {
            Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)programIndex) as Program;
            bool tsgEnabled = criticalAlgoStatusProperty.GetTSGEnabled((byte)programIndex);
            if (tsgEnabled && !hearingInstrumentChecker.IsTinnitusManagerSupported()) tsgEnabled = false;
            ApplyProgramTSGEnabled(program, tsgEnabled);
          }
          ApplyProgramDefaultStandardFeatures(allStdFeaturesProperty.GetAllStdFeatures());
        }
        else ApplyProgramDefaultStandardFeatures(null);

        // In this incremental case program info is read here and marked done; a full discovery
        // reads it later, after ReadRemainingCharacteristics.
        if (!performFullDiscovery)
        {
          await DiscoverAndReadProgramInfo();
          programInfoDiscovered = true;
        }
      }
      else
      {
        skippedProgressSteps = 45;
      }
    }
    /// <summary>
    /// Reads each state characteristic, subscribes its change handler and applies the value to the
    /// model. HI state, stream type and datalog result are optional; the remaining characteristics
    /// are required and a missing one throws.
    /// </summary>
    private async Task DiscoverAndReadStateDependentCharacteristics()
    {
      batteryLevelProperty = await GetProperty<GNBatteryLevel>(true);
      batteryLevelProperty.OnPropertyChanged += BatteryLevelOnPropertyChanged;
      ApplyHearingInstrumentBatteryLevel(batteryLevelProperty.GetBatteryLevel());

      try
      {
        hiStateProperty = await GetProperty<GNHiState>(true);
        hiStateProperty.OnPropertyChanged += HIStateOnPropertyChanged;
        ApplyHearingInstrumentBatteryChargerState(hiStateProperty.InCharger);
        ApplyHearingInstrumentIsStreamingAudio(hiStateProperty.StreamingAudio);
      }
      catch (PropertyNullException) {}
      ApplyHearingInstrumentConnectingProgress(2);

      availableProgramsProperty = await GetProperty<GNAvailablePrograms>(true);
      availableProgramsProperty.OnPropertyChanged += AvailableProgramsOnPropertyChanged;  
      ApplyProgramIsAvailable(availableProgramsProperty.GetAvailablePrograms());
      ApplyHearingInstrumentConnectingProgress(2);

      // Fetched without reading because ReadProximityPairingInfo must write an offset before each
      // table read.
      proximityPairingOffsetProperty = await GetProperty<GNProximityPairingOffset>(false);
      proximityPairingTableProperty = await GetProperty<GNProximityPairingTable>(false);
      await ReadProximityPairingInfo(true);
      ApplyHearingInstrumentConnectingProgress(3);

      currentActiveProgramProperty = await GetProperty<GNCurrentActiveProgram>(true);
      currentActiveProgramProperty.OnPropertyChanged += CurrentActiveProgramOnPropertyChanged;  
      ApplyHearingInstrumentSelectedProgramIndex((ProgramIndex)currentActiveProgramProperty.GetCurrentActiveProgram());
      ApplyHearingInstrumentConnectingProgress(3);

      micAttenuationProperty = await GetProperty<GNMicAttenuation>(true);
      micAttenuationProperty.OnPropertyChanged += MicAttenuationOnPropertyChanged;
      ApplyHearingInstrumentMicrophoneVolume(micAttenuationProperty.GetProgramIndex(), micAttenuationProperty.GetMicrophoneAttenuation());
      ApplyHearingInstrumentConnectingProgress(2);

      streamAttenuationProperty = await GetProperty<GNStreamAttenuation>(true);
      streamAttenuationProperty.OnPropertyChanged += StreamAttenuationOnPropertyChanged;
      ApplyHearingInstrumentDeviceVolume(streamAttenuationProperty.GetProgramIndex(), streamAttenuationProperty.GetStreamAttenuation());
      ApplyHearingInstrumentConnectingProgress(2);

      streamStatusProperty = await GetProperty<GNStreamStatus>(true);
      streamStatusProperty.OnPropertyChanged += StreamStatusOnPropertyChanged;  
      ApplyHearingInstrumentIsDeviceConnected(streamStatusProperty.IsConnected);

      try
      {
        streamTypeProperty = await GetProperty<GNStreamType>(true);
        streamTypeProperty.OnPropertyChanged += StreamTypeOnPropertyChanged;
        ApplyHearingInstrumentMixInState(streamTypeProperty.StreamType);
      }
      catch (PropertyNullException) {}
      ApplyHearingInstrumentConnectingProgress(2);

      // May already have been fetched in the fitting step; it is reread so the satisfy and
      // gain-handler flags below are current.
      if (criticalAlgoStatusProperty == null) 
      {
        criticalAlgoStatusProperty = await GetProperty<GNCriticalAlgoStatus>(true);
      }
      else
      {
        await criticalAlgoStatusProperty.Read();
      }

      // For D1 instruments satisfy is always reported off, whatever the algorithm status says.
      if (discoveredHIInfo.IsD1)
      {
        ApplyHearingInstrumentSatisfyActivated(false);
      }
      else
      {
        ApplyHearingInstrumentSatisfyActivated(criticalAlgoStatusProperty.GetSatisfyEnabled(0));
      }

      // The critical-algorithm flag decides gain-info enablement only when the device-ID
      // characteristic exists and the interface is IAP2; every other case enables it.
      if (deviceInfoDeviceIDProperty != null)
      {
        if (hiPlatform.InterfaceType == HIInterfaceType.IAP2) 
          ApplyHearingInstrumentGainInfoEnabled(criticalAlgoStatusProperty.GetIPhoneGainHandlerEnabled(0));
        else
          ApplyHearingInstrumentGainInfoEnabled(true);
      }
      else
      {
        ApplyHearingInstrumentGainInfoEnabled(true);
      }
      ApplyHearingInstrumentConnectingProgress(2);
      
      try
      {
        GNReadDatalogAreaResult readDatalogAreaResultProperty = await GetProperty<GNReadDatalogAreaResult>(true);
        ApplyHearingInstrumentSatisfyProgress(readDatalogAreaResultProperty.GetSatisfyProgressLocal());
      }
      catch (PropertyNullException)
      {
        // Without the datalog-result characteristic, the fixed value 0x7FFF is applied as satisfy
        // progress.
        ApplyHearingInstrumentSatisfyProgress(0x7FFF);
      }
      ApplyHearingInstrumentConnectingProgress(3);
      
      gainDataProperty = await GetProperty<GNGainData>(true);
      gainDataProperty.OnPropertyChanged += GainDataOnPropertyChanged;  
      ApplyHearingInstrumentGainInfo(gainDataProperty.GetGainInfo());
      ApplyHearingInstrumentConnectingProgress(3);

      // Same reuse pattern as above: fetch if missing, else reread; null is applied when the
      // characteristic does not exist.
      if (allStdFeaturesProperty == null) 
      {
        try
        {
          allStdFeaturesProperty = await GetProperty<GNAllStdFeatures>(true);
        }
        catch (PropertyNullException) {}
      }
      else
      {
        await allStdFeaturesProperty.Read();  
      }
      if (allStdFeaturesProperty != null) ApplyProgramStandardFeatures(allStdFeaturesProperty.GetAllStdFeatures()); else ApplyProgramStandardFeatures(null);
    }
    /// <summary>
    /// Each table entry is reached by writing an offset and then reading the table. Offset 0 sets
    /// remote-control pairing (types 12 or 13) and offset 1 sets BTB pairing (types 8 or 9).
    /// Returns at once if either characteristic is missing.
    /// </summary>
    private async Task ReadProximityPairingInfo(bool includePairedStreamers)
    {
      if (proximityPairingOffsetProperty == null || proximityPairingTableProperty == null) return;
      // Checked by MelodyOnPropertyChanged so a melody notification does not start a second read
      // while this one runs.
      ongoingProximityPairingInfoReading = true;

      bool isRemoteControlPaired = false;
      await proximityPairingOffsetProperty.SetProximityPairingTableOffset(0);
      await proximityPairingTableProperty.Read();
      {
        byte accessoryType = proximityPairingTableProperty.GetAccessoryType();
        isRemoteControlPaired = accessoryType == 12 || accessoryType == 13;
      }
      hearingInstrument.IsRemoteControlPaired = isRemoteControlPaired;

      bool isBTBPaired = false;
      await proximityPairingOffsetProperty.SetProximityPairingTableOffset(1);
      await proximityPairingTableProperty.Read();
      {
        byte accessoryType = proximityPairingTableProperty.GetAccessoryType();
        isBTBPaired = accessoryType == 8 || accessoryType == 9;
      }
      hearingInstrument.IsBTBPaired = isBTBPaired;

      // Offsets 2 to 4 map to program indexes 6 to 8 (i=0 gives offset 2, program 6). Unavailable
      // programs and undefined raw types get NoAccessory.
      if (includePairedStreamers)
        for (int i = 0; i < 3; i++)
        {
          int proximityPairingOffset = i + 2;
          ProgramIndex programIndex = (ProgramIndex)(i + 6);
          Program program = hearingInstrument.GetProgramForIndex(programIndex) as Program;
          if (program.IsAvailable)
          {
            await proximityPairingOffsetProperty.SetProximityPairingTableOffset((byte)proximityPairingOffset);
            await proximityPairingTableProperty.Read();
            int accessoryTypeRawValue = proximityPairingTableProperty.GetAccessoryType();
            ProgramAccessoryType accessoryType = ProgramAccessoryType.NoAccessory;
            if (Enum.IsDefined(typeof(ProgramAccessoryType), accessoryTypeRawValue)) 
              accessoryType = (ProgramAccessoryType)accessoryTypeRawValue;
            program.AccessoryType = accessoryType;
          }
          else
          {
            program.AccessoryType = ProgramAccessoryType.NoAccessory;
          }
        }
      ongoingProximityPairingInfoReading = false;
    }
    /// <summary>
    /// Fetches without reading; ReadRemainingCharacteristics must run after this or it dereferences
    /// null properties.
    /// </summary>
    private async Task DiscoverRemainingCharacteristics()
    {
      melodyProperty = await GetProperty<GNMelody>(false);
      ledProperty = await GetProperty<GNLed>(false);
      availableProgramsVersionProperty = await GetProperty<GNAvailableProgramsVersion>(false);
    }
    /// <summary>
    /// Reads, subscribes and applies melody, LED and available-programs version in that order.
    /// </summary>
    private async Task ReadRemainingCharacteristics()
    {
      await melodyProperty.Read();
      melodyProperty.OnPropertyChanged += MelodyOnPropertyChanged;  
      ApplyHearingInstrumentMelody(melodyProperty.GetMelody());
      await ledProperty.Read();
      ledProperty.OnPropertyChanged += LedOnPropertyChanged;  
      ApplyHearingInstrumentLed(ledProperty.GetLed());
      await availableProgramsVersionProperty.Read();
      availableProgramsVersionProperty.OnPropertyChanged += AvailableProgramsVersionOnPropertyChanged;
      ApplyHearingInstrumentAvailableProgramsVersion(availableProgramsVersionProperty.GetAvailableProgramsVersion());
    }
    /// <summary>
    /// Fetches the selector, name and category characteristics if any is missing. Then, for every
    /// ProgramIndex except NotUsed (and for D1 also except IPhone and BTB), it selects the index
    /// and reads name and category under the lock, adding 3 progress steps per program.
    /// </summary>
    private async Task DiscoverAndReadProgramInfo()
    {
      if (programNameSelectorProperty == null || programNameProperty == null || programCategoryProperty == null)
      {
        programNameSelectorProperty = await GetProperty<GNProgramNameSelector>(false);
        programNameProperty = await GetProperty<GNProgramName>(false);
        programCategoryProperty = await GetProperty<GNProgramCategory>(false);
      }
      foreach (ProgramIndex programIndex in Enum.GetValues(typeof(ProgramIndex)))
      {
        if (programIndex != ProgramIndex.NotUsed && 
            (!hearingInstrument.Info.IsD1 || 
              (programIndex != ProgramIndex.IPhone) && (programIndex != ProgramIndex.BTB)))
        {
          // Selector write and both reads stay under one lock so a concurrent rename cannot change
          // the selected index between them.
          using (var releaser = await programNameSelectorLock.LockAsync())
          {
            await programNameSelectorProperty.SetProgramNameSelector((byte)programIndex);
            Program program = hearingInstrument.GetProgramForIndex(programIndex) as Program;
            await programNameProperty.Read();
            ApplyProgramName(program, programNameProperty.GetProgramName());
            await programCategoryProperty.Read();
            ApplyProgramCategory(program, programCategoryProperty.GetProgramCategory());
          }
          ApplyHearingInstrumentConnectingProgress(3);
        }
      }
    }

    /// <summary>
    /// Null checks are needed because discovery can abort before some characteristics were fetched.
    /// </summary>
    private void RemoveHIPlatformPropertyListerners()
    {
      if (batteryLevelProperty != null) batteryLevelProperty.OnPropertyChanged -= BatteryLevelOnPropertyChanged;
      if (hiStateProperty != null) hiStateProperty.OnPropertyChanged -= HIStateOnPropertyChanged;
      if (availableProgramsProperty != null) availableProgramsProperty.OnPropertyChanged -= AvailableProgramsOnPropertyChanged;
      if (currentActiveProgramProperty != null) currentActiveProgramProperty.OnPropertyChanged -= CurrentActiveProgramOnPropertyChanged;
      if (micAttenuationProperty != null) micAttenuationProperty.OnPropertyChanged -= MicAttenuationOnPropertyChanged;
      if (streamAttenuationProperty != null) streamAttenuationProperty.OnPropertyChanged -= StreamAttenuationOnPropertyChanged;
      if (streamStatusProperty != null) streamStatusProperty.OnPropertyChanged -= StreamStatusOnPropertyChanged;
      if (streamTypeProperty != null) streamTypeProperty.OnPropertyChanged -= StreamTypeOnPropertyChanged;
      if (gainDataProperty != null) gainDataProperty.OnPropertyChanged -= GainDataOnPropertyChanged;
      if (melodyProperty != null) melodyProperty.OnPropertyChanged -= MelodyOnPropertyChanged;
      if (ledProperty != null) ledProperty.OnPropertyChanged -= LedOnPropertyChanged;
      if (availableProgramsVersionProperty != null) availableProgramsVersionProperty.OnPropertyChanged -= AvailableProgramsVersionOnPropertyChanged;
    }
    /// <summary>
    /// Subscribes to model change and request events. The RSSI handler is invoked once immediately
    /// so the RSSI subscription matches the model's current subscriber count.
    /// </summary>
    private void AddHearingModelListeners()
    {
      hearingInstrument.PropertyChanged += HearingInstrumentPropertyChanged;
      foreach (Program program in hearingInstrument.AllPrograms)
      {
        program.PropertyChanged += ProgramPropertyChanged;
        program.CurrentFeatureValuesChanged += ProgramOnCurrentFeatureValuesChanged;
      }
      hearingInstrument.RSSISubscriberCountChanged += HearingInstrumentRSSISubscriberCountChanged;
      HearingInstrumentRSSISubscriberCountChanged(hearingInstrument, EventArgs.Empty);

      hearingInstrument.OnGetAllGainDataArrayAsync += HearingInstrumentOnGetAllGainDataArrayAsync;
      hearingInstrument.OnGetADLInfoAsync += HearingInstrumentOnGetADLInfoAsync;
      hearingInstrument.OnGetChallengeResponseAsync += HearingInstrumentOnGetChallengeResponseAsync;
      hearingInstrument.OnGetDeviceHistoryRecordAsync += HearingInstrumentOnGetDeviceHistoryRecordAsync;
      hearingInstrument.OnApplyRemoteFineTuningPackageAsync += HearingInstrumentOnApplyRemoteFineTuningPackageAsync;
    }
    private void RemoveHearingModelListeners()
    {
      hearingInstrument.PropertyChanged -= HearingInstrumentPropertyChanged;
      foreach (Program program in hearingInstrument.AllPrograms)
      {
        program.PropertyChanged -= ProgramPropertyChanged;
        program.CurrentFeatureValuesChanged -= ProgramOnCurrentFeatureValuesChanged;
      }
      hearingInstrument.RSSISubscriberCountChanged -= HearingInstrumentRSSISubscriberCountChanged;
      hearingInstrument.OnGetAllGainDataArrayAsync -= HearingInstrumentOnGetAllGainDataArrayAsync;
      hearingInstrument.OnGetADLInfoAsync -= HearingInstrumentOnGetADLInfoAsync;
      hearingInstrument.OnGetChallengeResponseAsync -= HearingInstrumentOnGetChallengeResponseAsync;
      hearingInstrument.OnGetDeviceHistoryRecordAsync -= HearingInstrumentOnGetDeviceHistoryRecordAsync;
      hearingInstrument.OnApplyRemoteFineTuningPackageAsync -= HearingInstrumentOnApplyRemoteFineTuningPackageAsync;
    }
    /// <summary>
    /// Runs the discovery stages in order, each adding progress. Incremental discovery marks the
    /// model Connected before the remaining reads; a full one does so after program info. Initial
    /// discovery also subscribes platform events and model listeners; on failure those listeners
    /// are still added unless detached. BLE errors are rethrown as a Disconnected abort.
    /// </summary>
    private async Task DiscoverAndReadHIPlatformCharacteristics(bool isInitialDiscovery, bool performFullDiscovery)
    {
        ongoingDiscovery = true;
        pendingReadProgramInfo = false;
        pendingReadProximityPairingInfo = false;
        bool hearingModelListenersAdded = false;

        if (isInitialDiscovery)
        {
            hiPlatformConnectionState = hiPlatform.State;
            hiPlatform.OnConnectionStateChanged += HiPlatformOnConnectionStateChanged;
            hiPlatform.Device.OnDeviceBondStateChanged += HiDeviceOnBondStateChanged;
        }

        ApplyHearingInstrumentState(HearingInstrumentState.Connecting);
        // Called once directly so the model's bond state matches the device before any bond event
        // arrives.
        HiDeviceOnBondStateChanged(hiPlatform.Device);

        // Progress restarts at 0 of 100 steps; stages add fixed step counts.
        currentProgressStep = 0; totalProgressSteps = 100; skippedProgressSteps = 0;
        ApplyHearingInstrumentConnectingProgress(2);

        try
        {
            if (!skipSecurityStatusCheck)
            {
                await DiscoverAndCheckSecurityStatus();            
            }
            ApplyHearingInstrumentConnectingProgress(2);

            await DiscoverAndCheckProductInformation();
            ApplyHearingInstrumentConnectingProgress(3);

            bool fullDiscoveryRequired = await DiscoverAndCheckFirmware();
            if (fullDiscoveryRequired) performFullDiscovery = true;
            ApplyHearingInstrumentConnectingProgress(3);

            await DiscoverAndCheckHearingSystemConfiguration();
            ApplyHearingInstrumentConnectingProgress(3);

            await DiscoverAndReadFlashingDependentCharacteristics(performFullDiscovery);
            ApplyHearingInstrumentConnectingProgress(3);

            await DiscoverAndReadFittingDependentCharacteristics(performFullDiscovery);
            ApplyHearingInstrumentConnectingProgress(3);

            await DiscoverAndReadStateDependentCharacteristics();
            ApplyHearingInstrumentConnectingProgress(3);

            await DiscoverRemainingCharacteristics();
            ApplyHearingInstrumentConnectingProgress(3);
            
            // AvailableProgramsVersion is needed to show the programs, so read it before entering connected state
            await availableProgramsVersionProperty.Read();
            // Invoked directly so the version is applied; since ongoingDiscovery is still true, a
            // needed program-info reread is recorded as pending.
            AvailableProgramsVersionOnPropertyChanged(availableProgramsVersionProperty);
            ApplyHearingInstrumentConnectingProgress(3);

            if (!performFullDiscovery)
            {
                // Set before the platform's own Connected event can be handled, so that handler
                // does not start a second discovery.
                hiPlatformConnectionState = HIPlatformConnectionState.Connected;
                if (isInitialDiscovery)
                {
                    AddHearingModelListeners();
                    hearingModelListenersAdded = true;
                }
                ApplyHearingInstrumentConnectingProgress(3);
                ApplyHearingInstrumentState(HearingInstrumentState.Connected);
            }

            await ReadRemainingCharacteristics();
            ApplyHearingInstrumentConnectingProgress(1);

            if (!programInfoDiscovered)
            {
                // Cleared before the read because this read already covers any version change
                // noticed so far.
                pendingReadProgramInfo = false;
                await DiscoverAndReadProgramInfo();
            }

            if (performFullDiscovery)
            {
                hiPlatformConnectionState = HIPlatformConnectionState.Connected;
                if (isInitialDiscovery)
                {
                    AddHearingModelListeners();
                    hearingModelListenersAdded = true;
                }

                ApplyHearingInstrumentConnectingProgress(1);
                ApplyHearingInstrumentState(HearingInstrumentState.Connected);
            }

            // Cleared before the pending reads so they, and notifications arriving during them,
            // run directly instead of being deferred again.
            ongoingDiscovery = false;

            if (pendingReadProgramInfo == true)
            {
                pendingReadProgramInfo = false;
                await DiscoverAndReadProgramInfo();
            }

            if (pendingReadProximityPairingInfo == true)
            {
                pendingReadProximityPairingInfo = false;
                await ReadProximityPairingInfo(true);
            }
        }
        catch (DiscoveryAbortedException)
        {
            if (isInitialDiscovery && !hearingModelListenersAdded && !hasBeenDetached) {
                AddHearingModelListeners();
                hearingModelListenersAdded = true;
            }
            throw;
        }
        catch (BLEDeviceException)
        {
            if (isInitialDiscovery && !hearingModelListenersAdded && !hasBeenDetached)
            {
                AddHearingModelListeners();
                hearingModelListenersAdded = true;
            }
            throw new DiscoveryAbortedException(DiscoveryAbortReason.Disconnected);
        }
        finally
        {
            ongoingDiscovery = false;
        }
    }

    /// <summary>
    /// Stores the parameters and resolves the hearing model, then applies UUID, seeded flag and
    /// bimodal partner data. It runs the initial discovery, which is full when the model instrument
    /// is still NotUsed. A null platform throws immediately.
    /// </summary>
    public override async Task AttachHearingInstrumentToHIPlatform(
      IHearingInstrument hearingInstrumentParam, 
      IHIPlatform hiPlatformParam,
      bool skipSecurityStatusCheckParam,
      string bimodallyPairedDeviceUUIDParam,
      string bimodallyPairedDeviceOwnIdParam,
      TrustedBondInformation? trustedBondInformationParam = null)
		{
      if (hiPlatformParam == null)
        throw new Exception("The live platform binding is not supposed to work without a hi platform");

			hearingInstrument = hearingInstrumentParam as HearingInstrument;
			hiPlatform = hiPlatformParam;
			skipSecurityStatusCheck = skipSecurityStatusCheckParam;
      bimodallyPairedDeviceUUID = bimodallyPairedDeviceUUIDParam;
			bimodallyPairedDeviceOwnId = bimodallyPairedDeviceOwnIdParam;
      trustedBondInformation = trustedBondInformationParam;

      Task<IHearingModel> hearingModelTask = Singleton.Get<IHearingModel>();
      // Blocks the calling thread until the singleton lookup completes.
      hearingModelTask.Wait();
      hearingModel = hearingModelTask.Result as HearingModel;

			ApplyHearingInstrumentUUID(hiPlatform.Device.UUID.ToString());
			ApplyHearingInstrumentIsSeeded(skipSecurityStatusCheck);

			ApplyHearingInstrumentBimodallyPairedDeviceUUID(bimodallyPairedDeviceUUID);
			ApplyHearingInstrumentBimodallyPairedDeviceOwnId(bimodallyPairedDeviceOwnId);
 
      bool performFullDiscovery = hearingInstrument.State == HearingInstrumentState.NotUsed;
      await DiscoverAndReadHIPlatformCharacteristics(true, performFullDiscovery);
		}
    /// <summary>
    /// Unsubscribes platform and model events and sets the model to Paired when a hearing system is
    /// configured, else NotUsed. Marks the binding detached so a failing discovery does not re-add
    /// listeners.
    /// </summary>
    public override void DetachHearingInstrumentFromHIPlatform(bool forget)
    {
      hiPlatform.OnConnectionStateChanged -= HiPlatformOnConnectionStateChanged;
      hiPlatform.Device.OnDeviceBondStateChanged -= HiDeviceOnBondStateChanged;
      
      if (hearingModel.LiveHearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.None)
      {
				ApplyHearingInstrumentState(HearingInstrumentState.Paired);
      }
      else
      {
				ApplyHearingInstrumentState(HearingInstrumentState.NotUsed);
      }

      // The RSSI handler is attached only while the mirrored subscriber count is nonzero, so it is
      // removed only in that case.
      if (rssiSubscriberCount != 0)
      {
        hiPlatform.Device.OnRSSIReceived -= HiDeviceOnRSSIReceived; 
      }

      RemoveHearingModelListeners();
      RemoveHIPlatformPropertyListerners();

      hasBeenDetached = true;
    }
    /// <summary>
    /// Attaches on a 0-to-nonzero change and detaches on a nonzero-to-0 change; other changes only
    /// update the mirror. Example: 0 to 2 attaches, 2 to 1 does nothing, 1 to 0 detaches.
    /// </summary>
    private void HearingInstrumentRSSISubscriberCountChanged(object sender, EventArgs e)
    {
      if (rssiSubscriberCount == 0 && hearingInstrument.RSSISubscriberCount != 0)
      {
        hiPlatform.Device.OnRSSIReceived += HiDeviceOnRSSIReceived; 
      }
      else if (rssiSubscriberCount > 0 && hearingInstrument.RSSISubscriberCount == 0)
      {
        hiPlatform.Device.OnRSSIReceived -= HiDeviceOnRSSIReceived; 
      }
      
      rssiSubscriberCount = hearingInstrument.RSSISubscriberCount;
    }
    /// <summary>
    /// The model-to-device writers below read the model value, return if the characteristic is not
    /// yet fetched, write it and swallow any exception; as async void they run fire-and-forget.
    /// </summary>
    private async void HearingInstrumentLastFittedIdChanged()
    {
      ulong lastFittedId = hearingInstrument.LastFittedId;

      if (lastFittedIDProperty == null) return;

      // Written only when the model differs from the device's cached value, so values that came
      // from the device are not echoed back.
      if (lastFittedId != lastFittedIDProperty.GetLastFittedID())
      {
        try
        {
          await lastFittedIDProperty.SetLastFittedID(lastFittedId);
        }
        catch (Exception) {}
      }
    }
    /// <summary>
    /// Switches the device program only when it differs, then rereads and applies gain data.
    /// OngoingProgramChange stays true for the whole exchange and is cleared in finally.
    /// </summary>
    private async void HearingInstrumentSelectedProgramIndexChanged()
    {
      byte programIndex = (byte)hearingInstrument.SelectedProgramIndex;

      if (currentActiveProgramProperty == null || gainDataProperty == null) return;

      if (programIndex != currentActiveProgramProperty.GetCurrentActiveProgram()) 
      {
        hearingInstrument.OngoingProgramChange = true;
        try
        {
          await currentActiveProgramProperty.SetCurrentActiveProgram(programIndex);
          await gainDataProperty.Read();
          ApplyHearingInstrumentGainInfo(gainDataProperty.GetGainInfo());
        }
        catch (Exception) {}
        finally {
          hearingInstrument.OngoingProgramChange = false;
        }
      }
    }
    private async void HearingInstrumentMicrophoneVolumeChanged()
    {
      Volume microphoneVolume = hearingInstrument.MicrophoneVolume;
      // Muting is sent as attenuation 0; e.g. Muted with CurrentVolume 5 writes 0.
      byte attenuation = microphoneVolume.Muted ? (byte)0 : microphoneVolume.CurrentVolume;

      if (micAttenuationProperty == null) return;

      try
      {
        await micAttenuationProperty.SetMicrophoneAttenuation(attenuation);
      }
      catch (Exception) {}
    }
    private async void HearingInstrumentDeviceVolumeChanged()
    {
      Volume deviceVolume = hearingInstrument.DeviceVolume;
      byte attenuation = deviceVolume.Muted ? (byte)0 : deviceVolume.CurrentVolume;

      if (streamAttenuationProperty == null) return;

      try
      {
        await streamAttenuationProperty.SetStreamAttenuation(attenuation);
      }
      catch (Exception) {}
    }
    private async void HearingInstrumentGainInfoChanged()
    {
      GainInfo gainInfoHI = hearingInstrument.GainInfo;

      if (gainDataProperty == null) return;

      GainInfoBLE gainInfoBLE;
      // P4P5 instruments take the three-value form (bass, treble, cutoff); all others the
      // six-value form with middle, both crossovers and gain handles.
      if (gainInfoHI.IsP4P5)
      {
        gainInfoBLE = new GainInfoBLE(
          (sbyte)gainInfoHI.Bass, 
          (sbyte)gainInfoHI.Treble, 
          (byte)gainInfoHI.CutoffFrequencySelector);
      }
      else
      {
        gainInfoBLE = new GainInfoBLE(
          (sbyte)gainInfoHI.Bass, 
          (sbyte)gainInfoHI.Middle,
          (sbyte)gainInfoHI.Treble, 
          (byte)gainInfoHI.CrossoverFrequencyLowSelector, 
          (byte)gainInfoHI.CrossoverFrequencyHighSelector,
          gainInfoHI.GainHandles.ToArray());
      }

      try
      {
        await gainDataProperty.SetGainInfo(gainInfoBLE);
      }
      catch (Exception) {}
    }
    private async void HearingInstrumentMelodyChanged()
    {
      HearingInstrumentMelody melody = hearingInstrument.Melody;

      if (melodyProperty == null) return;

      try
      {
        await melodyProperty.SetMelody((byte)melody);
      }
      catch (Exception) {}
    }
    private async void HearingInstrumentLedChanged()
    {
      HearingInstrumentLed led = hearingInstrument.Led;

      if (ledProperty == null) return;

      try
      {
        await ledProperty.SetLed((byte)led);
      }
      catch (Exception) {}
    }
    /// <summary>
    /// The request handlers below fetch their characteristic on first use and keep it; a missing
    /// characteristic or any error yields null or the default result.
    /// </summary>
    private async Task<byte[]> HearingInstrumentOnGetAllGainDataArrayAsync()
    {
      byte[] response = null;
      try
      {
        if (allGainDataProperty == null) 
        {
          try
          {
            allGainDataProperty = await GetProperty<GNAllGainData>(false);
          }
          catch (PropertyNullException) {}
        }
        if (allGainDataProperty != null)
        {
          response = await allGainDataProperty.Read();
        }
      }
      catch (Exception) {}

      return response;
    }
    private async Task<ADLInfo> HearingInstrumentOnGetADLInfoAsync()
    {
      ADLInfo adlInfo = ADLInfo.Default();

      try
      {
        if (readADLProperty == null) 
        {
          try
          {
            readADLProperty = await GetProperty<GNReadADL>(false);
          }
          catch (PropertyNullException) {}
        }
        if (readADLProperty != null)
        {
          // The timestamp is taken from the property after the read completes.
          adlInfo.ADLData = await readADLProperty.Read();
          adlInfo.Timestamp = readADLProperty.Timestamp;
        }
      }
      catch (Exception) {}

      return adlInfo;
    }
    private async Task<byte[]> HearingInstrumentOnGetChallengeResponseAsync(byte[] challenge)
    {
      byte[] response = null;

      try
      {
        if (cloudLoginProperty == null) 
        {
          try
          {
            cloudLoginProperty = await GetProperty<GNCloudLogin>(false);
          }
          catch (PropertyNullException) {}
        }
        if (cloudLoginProperty != null)
        {
          // The challenge is stored on the property before Read so the read returns the response
          // to that challenge.
          cloudLoginProperty.SetChallenge(challenge);
          response = await cloudLoginProperty.Read();
        }
      }
      catch (Exception) {}

      return response;
    }
    private async Task<byte[]> HearingInstrumentOnGetDeviceHistoryRecordAsync(byte[] challenge)
    {
      byte[] response = null;

      try
      {
        if (deviceHistoryRecordProperty == null) 
        {
          try
          {
            deviceHistoryRecordProperty = await GetProperty<GNDHR>(false);
          }
          catch (PropertyNullException) {}
        }
        if (deviceHistoryRecordProperty != null)
        {
          deviceHistoryRecordProperty.SetChallenge(challenge);
          response = await deviceHistoryRecordProperty.Read();
        }
      }
      catch (Exception) {}

      return response;
    }
    /// <summary>
    /// Element-wise equality; two nulls are equal, one null is not. Example: {1,2} and {1,3} differ
    /// at index 1 and return false.
    /// </summary>
    private static bool CompareByteArrays(byte[] ba1, byte[] ba2)
    {
      if (ba1 != null && ba2 != null)
      {
        if (ba1.Length != ba2.Length) return false;
        for (int i = 0; i < ba1.Length; i++) if (ba1[i] != ba2[i]) return false;
        return true;
      }
      else return ba1 == null && ba2 == null;
    }
    /// <summary>
    /// A certificate change alone wakes the waiter but leaves the success flag false, so the caller
    /// fails with the certificate data.
    /// </summary>
    private void RftCertificatePropertyOnPropertyChangedDuringWriteRFTCertificate(IHIProperty property)
    {
      writeRFTCertificateTimedOut = false;
      writeRFTCertificateMRE.Set();
    }
    /// <summary>
    /// A notify change during the certificate step counts as success.
    /// </summary>
    private void RftNotifyPropertyOnPropertyChangedDuringWriteRFTCertificate(IHIProperty property)
    {
      writeRFTCertificateSucceeded = true;
      writeRFTCertificateTimedOut = false;
      writeRFTCertificateMRE.Set();
    }
    private void RftNotifyPropertyOnPropertyChangedDuringWriteRFTFittingBlock(IHIProperty property)
    {
      writeRFTFittingBlockSucceeded = true;
      writeRFTFittingBlockMRE.Set();
    }
    /// <summary>
    /// Writes a certificate and waits up to 30 s for a notify, writes the fitting block in
    /// MTU-sized chunks, then waits 30 s for another notify. It then writes a closing value and
    /// waits up to 30 s for a connected instrument to leave Connected. Progress goes 0, 0.05, 0.1,
    /// 0.1 to 0.9 while writing, 0.95, 1.
    /// </summary>
    async Task HearingInstrumentOnApplyRemoteFineTuningPackageAsync(byte[] rftInitialAuthenticationPackage, byte[] encryptedFittingBlock, IProgress<double> progressObserver = null, CancellationToken? token = null)
    {
      if (progressObserver != null) progressObserver.Report(0);

      if (rftCertificateProperty == null || rftWriteProperty == null || rftNotifyProperty == null)
      {
        try
        {
          rftCertificateProperty = await GetProperty<GNRFTCertificate>(false);
          rftWriteProperty = await GetProperty<GNRFTWrite>(false);
          rftNotifyProperty = await GetProperty<GNRFTNotify>(false);
        }
        catch (PropertyNullException) {}
      }

      if (progressObserver != null) progressObserver.Report(0.05);

      // Returns without error or further progress when any RFT characteristic is missing.
      if (rftCertificateProperty == null || rftWriteProperty == null || rftNotifyProperty == null) return;
    
      RFTInitialAuthentication rftInitialAuthentication = null;
      try
      {
        rftInitialAuthentication = new RFTInitialAuthentication(rftInitialAuthenticationPackage);
      }
      catch (Exception) {}

      // Parsing errors are swallowed so an unparsable package surfaces as this ArgumentException;
      // the package must also match the instrument's Bluetooth address and HIID.
      if (rftInitialAuthentication == null || rftInitialAuthentication.HIID == null || rftInitialAuthentication.HiRFTAuthenticationDataLength == 0 || rftInitialAuthentication.HiRFTAuthenticationData == null)
        throw new ArgumentException("rftInitialAuthenticationPackage has wrong length or contains invalid data");
      if (rftInitialAuthentication.BtAddress != hearingInstrument.Info.BluetoothAddress ||
        !CompareByteArrays(rftInitialAuthentication.HIID, hearingInstrument.Info.HIID))
        throw new ArgumentException("rftInitialAuthenticationPackage is not intended for this hearing instrument");

      rftNotifyProperty.OnPropertyChanged += RftNotifyPropertyOnPropertyChangedDuringWriteRFTCertificate;
      rftCertificateProperty.OnPropertyChanged += RftCertificatePropertyOnPropertyChangedDuringWriteRFTCertificate;
      // Starts as timed out and not succeeded; only the handlers change these before the event is
      // set.
      writeRFTCertificateSucceeded = false;
      writeRFTCertificateTimedOut = true;
      writeRFTCertificateMRE.Reset();
      await rftCertificateProperty.Write(rftInitialAuthentication.HiRFTAuthenticationData);
      // The token cancels Task.Run only before the task starts; a running WaitOne ends on a signal
      // or after 30 s.
      await Task.Run(() => writeRFTCertificateMRE.WaitOne(TimeSpan.FromSeconds(30)), (token??CancellationToken.None));
      if (progressObserver != null) progressObserver.Report(0.1);
      
      rftNotifyProperty.OnPropertyChanged -= RftNotifyPropertyOnPropertyChangedDuringWriteRFTCertificate;
      rftCertificateProperty.OnPropertyChanged -= RftCertificatePropertyOnPropertyChangedDuringWriteRFTCertificate;
      
      if (!writeRFTCertificateSucceeded)
      {
        throw new RFTCertificateException("Writing RFT certificate failed: " + ByteArrayToString(rftCertificateProperty.Data));
      }
      token?.ThrowIfCancellationRequested();

      rftNotifyProperty.OnPropertyChanged += RftNotifyPropertyOnPropertyChangedDuringWriteRFTFittingBlock;
      writeRFTFittingBlockSucceeded = false;
      writeRFTFittingBlockMRE.Reset();

      // Fail-safe (time to make sure that Notify is activated on HI):
      if (hearingModel.RunningOnDroid) await Task.Delay(2000);

      // Requests an MTU of 176 and uses the granted value minus 3 as chunk size; without a
      // platform device, chunks are 176 bytes. Example: granted 176 gives 173-byte chunks, so a
      // 500-byte block goes as 173, 173, 154, with progress 0.3768 after the first.
      uint mtu = 176;
      if (hiPlatform != null && hiPlatform.Device != null)
      {
        mtu = await hiPlatform.Device.RequestMTU(mtu);
        mtu = mtu - 3;
      }
      int encryptedFittingBlockWritePosition = 0;
      while (encryptedFittingBlockWritePosition < encryptedFittingBlock.Length)
      {
        token?.ThrowIfCancellationRequested();
        int writeLength = Math.Min((int)mtu, encryptedFittingBlock.Length - encryptedFittingBlockWritePosition);
        byte[] writeData = new byte[writeLength];
        Array.Copy(encryptedFittingBlock, encryptedFittingBlockWritePosition, writeData, 0, writeLength);
        encryptedFittingBlockWritePosition += writeLength;
        
        await rftWriteProperty.Write(writeData);
          
        if (progressObserver != null) progressObserver.Report(0.1 + 0.8 * ((double)encryptedFittingBlockWritePosition / (double)encryptedFittingBlock.Length));
      }

      token?.ThrowIfCancellationRequested();
      await Task.Run(() => writeRFTFittingBlockMRE.WaitOne(TimeSpan.FromSeconds(30)), (token??CancellationToken.None));
      rftNotifyProperty.OnPropertyChanged -= RftNotifyPropertyOnPropertyChangedDuringWriteRFTFittingBlock;
      if (!writeRFTFittingBlockSucceeded)
      {
        throw new RFTFittingBlockException("Writing RFT fitting block failed (write operation timed out)");
      }
      if (progressObserver != null) progressObserver.Report(0.95);

      try
      {
        // Failures of this closing write reported as BLEDeviceException are ignored; other
        // exceptions propagate.
        await rftWriteProperty.Write(new byte[]{0, 0});
      }
      catch(BLEDeviceException) {}

      // Only a connected instrument is waited on; it must leave Connected within 30 s or
      // RFTRebootHIException is thrown.
      if (hearingInstrument.State == HearingInstrumentState.Connected)
      {
        hearingInstrument.PropertyChanged += HearingInstrumentOnPropertyChangedWaitForHIDisconnected;
        WaitForHIDisconnectedMRE.Reset();
        await Task.Run(() => WaitForHIDisconnectedMRE.WaitOne(30000), (token??CancellationToken.None));
        hearingInstrument.PropertyChanged -= HearingInstrumentOnPropertyChangedWaitForHIDisconnected;

        if (hearingInstrument.State == HearingInstrumentState.Connected) 
          throw new RFTRebootHIException("Timeout while waiting for hearing instrument to start up after reboot");
      }

      token?.ThrowIfCancellationRequested();

      if (progressObserver != null) progressObserver.Report(1);
    }
    /// <summary>
    /// Signals the wait once the State property changes to anything other than Connected.
    /// </summary>
    void HearingInstrumentOnPropertyChangedWaitForHIDisconnected(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingInstrument.State))
      {
        if (!(hearingInstrument.State == HearingInstrumentState.Connected))
          WaitForHIDisconnectedMRE.Set();
      }
    }
    private ManualResetEvent WaitForHIDisconnectedMRE
    {
      get
      {
        if (waitForHIDisconnectedMRE == null) waitForHIDisconnectedMRE = new ManualResetEvent(false);
        return waitForHIDisconnectedMRE;
      }
    }
    /// <summary>
    /// Dispatches one model property change to its device writer. Changes flagged as
    /// dependent-property raises are ignored, as is every change while ongoingModelUpdate is true,
    /// except GainInfo when OngoingGainInfoAlignment is set.
    /// </summary>
    private void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      HearingInstrument hi = sender as HearingInstrument;
      if (!hi.RaisingDependentProperties)
      {
        if (!ongoingModelUpdate && e.PropertyName == PropertyUtility.GetPropertyName(() => hi.LastFittedId))
        {
          HearingInstrumentLastFittedIdChanged();
        }
        else if (!ongoingModelUpdate && e.PropertyName == PropertyUtility.GetPropertyName(() => hi.SelectedProgramIndex))
        {
          HearingInstrumentSelectedProgramIndexChanged();
        }
        else if (!ongoingModelUpdate && e.PropertyName == PropertyUtility.GetPropertyName(() => hi.MicrophoneVolume))
        {
          HearingInstrumentMicrophoneVolumeChanged();
        }
        else if (!ongoingModelUpdate && e.PropertyName == PropertyUtility.GetPropertyName(() => hi.DeviceVolume))
        {
          HearingInstrumentDeviceVolumeChanged();
        }
        else if ((!ongoingModelUpdate || hi.OngoingGainInfoAlignment) && e.PropertyName == PropertyUtility.GetPropertyName(() => hi.GainInfo))
        {
          HearingInstrumentGainInfoChanged();
        }
        else if (!ongoingModelUpdate && e.PropertyName == PropertyUtility.GetPropertyName(() => hi.Melody))
        {
          HearingInstrumentMelodyChanged();
        }
        else if (!ongoingModelUpdate && e.PropertyName == PropertyUtility.GetPropertyName(() => hi.Led))
        {
          HearingInstrumentLedChanged();
        }
      }
    }

    /// <summary>
    /// Under the selector lock, selects the program and writes its name, then rereads the version
    /// up to three times, stopping early once it differs. ongoingProgramNameChange stays true
    /// meanwhile. Returns without writing when the version characteristic is not yet fetched.
    /// </summary>
    private async void ProgramNameChanged(ProgramIndex programIndex)
    {
      string programName = hearingInstrument.GetProgramForIndex(programIndex).Name;

      try
      {
        if (programNameSelectorProperty == null || programNameProperty == null)
        {
          programNameSelectorProperty = await GetProperty<GNProgramNameSelector>(false);
          programNameProperty = await GetProperty<GNProgramName>(false);
        }
        if (availableProgramsVersionProperty == null) return;

        using (var releaser = await programNameSelectorLock.LockAsync())
        {
          ongoingProgramNameChange = true;
          uint availableProgramsVersion = availableProgramsVersionProperty.GetAvailableProgramsVersion();
          await programNameSelectorProperty.SetProgramNameSelector((byte)programIndex);
          await programNameProperty.SetProgramName(programName);
          for (int i = 0; i < 3; i++)
          {
            await availableProgramsVersionProperty.Read();
            if (availableProgramsVersionProperty.GetAvailableProgramsVersion() != availableProgramsVersion)
            {
              break;
            }
          }
          ongoingProgramNameChange = false;
        }
      }
      catch (Exception) {}
      finally
      {
        ongoingProgramNameChange = false;
      }
    }
    /// <summary>
    /// Only Name changes outside a model update are sent to the device.
    /// </summary>
    private void ProgramPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      Program program = sender as Program;
      if (!ongoingModelUpdate && e.PropertyName == PropertyUtility.GetPropertyName(() => program.Name))
      {
        ProgramNameChanged(program.Index);
      }
    }
    /// <summary>
    /// Writes the selected program's standard features when not in a model update, or during
    /// alignment or reapply. On P6 instruments whose firmware revision ends in "P662" the program's
    /// slot in the all-features array is also replaced and the array written.
    /// </summary>
    private async void ProgramOnCurrentFeatureValuesChanged()
    {
      Program selectedProgram = hearingInstrument.GetSelectedProgram() as Program;
      if (!ongoingModelUpdate || selectedProgram.OngoingStandardFeaturesAlignment || selectedProgram.OngoingStandardFeaturesReapply)
      {
        try
        {
          if (stdFeaturesProperty == null) 
          {
            stdFeaturesProperty = await GetProperty<GNStdFeatures>(false);
          }
          await stdFeaturesProperty.SetStdFeatures(selectedProgram.StandardFeatures.StandardFeaturesBLE);
          if (hearingInstrument.Info.IsP6 && hearingInstrument.Info.FirmwareRevision.EndsWith("P662"))
          {
            if (allStdFeaturesProperty != null)
            {
              StandardFeaturesBLE[] allStdFeatures = allStdFeaturesProperty.GetAllStdFeatures();
              allStdFeatures[(int)selectedProgram.Index] = selectedProgram.StandardFeatures.StandardFeaturesBLE;
              await allStdFeaturesProperty.SetAllStdFeatures(allStdFeatures);
            }
          }
        }
        catch (Exception) {}
      }
    }

    /// <summary>
    /// Repeats the bond attempt while the platform is Connecting or BondWaitEstablishTrust.
    /// Read/write errors and AuthExceptions other than SharedIndexNotSupported are retried after 2
    /// s up to 10 times, so 11 attempts at most; the next failure raises a Disconnected abort.
    /// SharedIndexNotSupported raises TrustedBond, other BLE errors Disconnected, without retry.
    /// </summary>
    private async Task EstablishTrustedBond(IHIPlatform hiPlatform, TrustedBondInformation information)
    {
      bool recoverableExceptionDuringTrustedBondEstablishment = false;
      int nbOfRetryAttempts = 0;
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
              if (DiscoveryAbortedDuringReconnect != null) DiscoveryAbortedDuringReconnect(DiscoveryAbortReason.Disconnected); 
              aborted = true;
            }
          }
          if (!aborted && (hiPlatform.State == HIPlatformConnectionState.Connecting || hiPlatform.State == HIPlatformConnectionState.BondWaitEstablishTrust))
          {
            await hiPlatform.EstablishTrustedBond(information);
          }
        }
        catch (AuthException authException)
        {
          if (authException is SharedIndexNotSupported)
          {
            if (DiscoveryAbortedDuringReconnect != null) DiscoveryAbortedDuringReconnect(DiscoveryAbortReason.TrustedBond);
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
            if (DiscoveryAbortedDuringReconnect != null) DiscoveryAbortedDuringReconnect(DiscoveryAbortReason.Disconnected); 
          }
        }
      } while (recoverableExceptionDuringTrustedBondEstablishment);
    }
    /// <summary>
    /// Acts only when the state differs from the last recorded one. Disconnect removes device
    /// listeners and sets the model to Paired or NotUsed; Connecting establishes a trusted bond
    /// when bond info was given; Connected reruns incremental discovery and reports aborts through
    /// the event. The new state is recorded after the awaited work.
    /// </summary>
    private async void HiPlatformOnConnectionStateChanged(IHIPlatform platform, HIPlatformConnectionState state)
    {
      switch (state)
      {
        case HIPlatformConnectionState.Disconnected:
          if (hiPlatformConnectionState != HIPlatformConnectionState.Disconnected)
          {
            RemoveHIPlatformPropertyListerners();
            if (hearingModel.LiveHearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.None)
            {
              ApplyHearingInstrumentState(HearingInstrumentState.Paired);
            }
            else
            {
              ApplyHearingInstrumentState(HearingInstrumentState.NotUsed);
            }
          }
          break;
        case HIPlatformConnectionState.Connecting:
          if (hiPlatformConnectionState != HIPlatformConnectionState.Connecting)
          {
            if (trustedBondInformation != null)
            {
              await EstablishTrustedBond(hiPlatform, trustedBondInformation.Value);
            }
          }
          break;
        case HIPlatformConnectionState.Connected:
          if (hiPlatformConnectionState != HIPlatformConnectionState.Connected)
          {
            try
            {
              await DiscoverAndReadHIPlatformCharacteristics(false, false);
            }
            catch (DiscoveryAbortedException e)
            {
              if (DiscoveryAbortedDuringReconnect != null) DiscoveryAbortedDuringReconnect(e.AbortReason); 
            }
          }
          break;
      }
      hiPlatformConnectionState = state;
    }
		private void HiDeviceOnBondStateChanged(IBLEDevice device)
    {
			// Any bond state other than Bonded maps to Unbonded.
			if (hiPlatform.Device.BondedState == BLEBondState.Bonded) hearingInstrument.LLBondState = HILLBondState.Bonded; else hearingInstrument.LLBondState = HILLBondState.Unbonded;
    }
    private void HiDeviceOnRSSIReceived(IBLEDevice device, float rssiValue)
    {      
      // The cast truncates toward zero, e.g. -67.8 becomes -67.
      ApplyHearingInstrumentRSSI((int)rssiValue);
    }
    private void BatteryLevelOnPropertyChanged(IHIProperty property)
    {
      if (batteryLevelProperty == null) return;
      ApplyHearingInstrumentBatteryLevel(batteryLevelProperty.GetBatteryLevel());
    }
    private void HIStateOnPropertyChanged(IHIProperty property)
    {
      if (hiStateProperty == null) return;
      ApplyHearingInstrumentBatteryChargerState(hiStateProperty.InCharger);
      ApplyHearingInstrumentIsStreamingAudio(hiStateProperty.StreamingAudio);
    }
    /// <summary>
    /// Applies availability, then reads proximity pairing now or marks it pending during discovery.
    /// The reread flag alternates: a notification with the flag clear starts a Read and sets it;
    /// the next one clears it without reading.
    /// </summary>
    private async void AvailableProgramsOnPropertyChanged(IHIProperty property)
    {
      if (availableProgramsProperty == null) return;
      ApplyProgramIsAvailable(availableProgramsProperty.GetAvailablePrograms());

      if (ongoingDiscovery) {
        pendingReadProximityPairingInfo = true;
      }
      else
      {
        try
        {
          await ReadProximityPairingInfo(true);
        }
        catch (Exception) {}
      }

      if (!ongoingRereadOfAvailablePrograms)
      {
        ongoingRereadOfAvailablePrograms = true;
        try
        {
          availableProgramsProperty.Read();
        }
        catch (Exception) {}
      }
      else
      {
        ongoingRereadOfAvailablePrograms = false;
      }
    }
    /// <summary>
    /// Ignored while an RFT package is applied; otherwise applies the device's program index and
    /// rereads gain data with OngoingProgramChange set, clearing it in finally.
    /// </summary>
    private async void CurrentActiveProgramOnPropertyChanged(IHIProperty property)
    {
      if (currentActiveProgramProperty == null) return;
      if (hearingInstrument.ApplyingRemoteFineTuningPackage) return;

      hearingInstrument.OngoingProgramChange = true;
      ApplyHearingInstrumentSelectedProgramIndex((ProgramIndex)currentActiveProgramProperty.GetCurrentActiveProgram());
      try
      {
        if (gainDataProperty != null)
        {
          await gainDataProperty.Read();
        }
      }
      catch (Exception) {}
      finally
      {
        hearingInstrument.OngoingProgramChange = false;
      }
    }
    private void MicAttenuationOnPropertyChanged(IHIProperty property)
    {
      if (micAttenuationProperty == null) return;
      ApplyHearingInstrumentMicrophoneVolume(micAttenuationProperty.GetProgramIndex(), micAttenuationProperty.GetMicrophoneAttenuation());
    }
    private void StreamAttenuationOnPropertyChanged(IHIProperty property)
    {
      if (streamAttenuationProperty == null) return;
      ApplyHearingInstrumentDeviceVolume(streamAttenuationProperty.GetProgramIndex(), streamAttenuationProperty.GetStreamAttenuation());
    }
    private void StreamStatusOnPropertyChanged(IHIProperty property)
    {
      if (streamStatusProperty == null) return;
      ApplyHearingInstrumentIsDeviceConnected(streamStatusProperty.IsConnected);
    }
    private void StreamTypeOnPropertyChanged(IHIProperty property)
    {
      if (streamTypeProperty == null) return;
      ApplyHearingInstrumentMixInState(streamTypeProperty.StreamType);
    }
    private void GainDataOnPropertyChanged(IHIProperty property)
    {
      if (gainDataProperty == null) return;
      // Device gain notifications are not applied while an RFT package is applied.
      if (hearingInstrument.ApplyingRemoteFineTuningPackage)
      {
        return;
      }
      ApplyHearingInstrumentGainInfo(gainDataProperty.GetGainInfo());
    }
    private async void MelodyOnPropertyChanged(IHIProperty property)
    {
      if (melodyProperty == null) return;

      byte melody = melodyProperty.GetMelody();
      ApplyHearingInstrumentMelody(melody);

      // A melody value of 13 triggers a proximity-pairing read without streamers, unless one is
      // already running; during discovery it is deferred, and the deferred read includes
      // streamers.
      if (melody == 13 && !ongoingProximityPairingInfoReading)
      {
        if (ongoingDiscovery) {
          pendingReadProximityPairingInfo = true;
        }
        else
        {
          try
          {
            await ReadProximityPairingInfo(false);
          }
          catch (Exception) {}
        }
      }
    }
    private void LedOnPropertyChanged(IHIProperty property)
    {
      if (ledProperty == null) return;
      ApplyHearingInstrumentLed(ledProperty.GetLed());
    }
    private async void AvailableProgramsVersionOnPropertyChanged(IHIProperty property)
    {
      if (availableProgramsVersionProperty == null) return;

      uint availableProgramsVersion = availableProgramsVersionProperty.GetAvailableProgramsVersion();
      // Compared before applying, since applying overwrites the model value used for the
      // comparison.
      bool updateProgramInfoNeeded = hearingInstrument.AvailableProgramsVersion != availableProgramsVersion;
      ApplyHearingInstrumentAvailableProgramsVersion(availableProgramsVersion);
      // A version change caused by this binding's own rename does not trigger a program-info
      // reread; otherwise the reread runs now, or is deferred during discovery.
      if (ongoingProgramNameChange) return;
      if (updateProgramInfoNeeded)
      {
        if (ongoingDiscovery) {
          pendingReadProgramInfo = true;
        }
        else
        {
          try
          {
            await DiscoverAndReadProgramInfo();
          }
          catch (Exception) {}
        }
      }
    }
  }
}
