using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLE;
using BLE.HI;
using Common;
using Nito.AsyncEx;
using Persistence;

namespace Model
{
    internal class HIPlatformFastBinding : HIPlatformBindingBase
    {
        /// <summary>
        /// Serializes SetProgramName calls. Selector and name are two separate writes, and an
        /// interleaved pair would name the wrong program.
        /// </summary>
        private readonly AsyncLock programlock = new AsyncLock();
        private bool rssiListenerAtached;
        private IPlatformHolder root;
        private GNRFTCertificate rftCertificateProperty;
        private GNRFTWrite rftWriteProperty;
        private GNRFTNotify rftNotifyProperty;
        private readonly ManualResetEvent writeRFTCertificateMRE = new ManualResetEvent(false);
        private bool writeRFTCertificateSucceeded;
        private bool writeRFTCertificateTimedOut;
        private readonly ManualResetEvent writeRFTFittingBlockMRE = new ManualResetEvent(false);
        private bool writeRFTFittingBlockSucceeded;
        private ManualResetEvent waitForHIDisconnectedMRE;

        #region HearingInstrument

        internal async Task ReadHearingInstrumentInformation()
        {
            var info = hearingInstrument.Info;
            if (hiPlatform.InterfaceType >= HIInterfaceType.GN)
            {
                var hi = await hiPlatform.Get<DeviceHIID>();
                info.HIID = hi.Data;

                var bt = await hiPlatform.Get<DeviceBTAddress>();
                info.BluetoothAddress = bt.GetBTAddress();

                info.DeviceId = BitConverter.ToUInt32(root.LookupProperty(typeof (GNDevInfoDeviceID)).CachedValue, 0);
                info.PrivateLabelId =
                    BitConverter.ToUInt16(root.LookupProperty(typeof (GNDevInfoPrivateLabelID)).CachedValue, 0);
                
            }
            info.SerialNumber = StringProperty.GetStringFromBytes(root.LookupProperty(typeof (DevInfoSerialNumber)).CachedValue);
            info.ModelNumber = StringProperty.GetStringFromBytes(root.LookupProperty(typeof (DevInfoModelNumber)).CachedValue);
            info.FirmwareRevision = StringProperty.GetStringFromBytes(root.LookupProperty(typeof(DevInfoFWRevision)).CachedValue);
            info.OwnId = StringProperty.GetNetworkAddressFromBytes(root.LookupProperty(typeof(GNOwnID)).CachedValue);
            info.OtherId = StringProperty.GetNetworkAddressFromBytes(root.LookupProperty(typeof(GNOtherID)).CachedValue);
            
            string deviceName = "";
            if (hiPlatform.InterfaceType >= HIInterfaceType.GN)
            {
                // Byte 0 of the brand property is the brand, and byte 1 is the receiver
                // configuration.
                byte brandId = root.LookupProperty(typeof(GNDevInfoBrandID)).CachedValue[0];
                byte receiverConfiguration = root.LookupProperty(typeof(GNDevInfoBrandID)).CachedValue[1];
                ReSound.XPlatform.BleIdentifier.Brand brand = default(ReSound.XPlatform.BleIdentifier.Brand);
                // Ids that are not defined in the enum fall back to the enum default, so an
                // unknown id still yields a name.
                if (Enum.IsDefined(typeof(ReSound.XPlatform.BleIdentifier.Brand), brandId))
                {
                    brand = (ReSound.XPlatform.BleIdentifier.Brand)Enum.ToObject(typeof(ReSound.XPlatform.BleIdentifier.Brand), brandId);
                }

                ReSound.XPlatform.BleIdentifier.DeviceConfiguration deviceConfiguration = default(ReSound.XPlatform.BleIdentifier.DeviceConfiguration);
                if (Enum.IsDefined(typeof(ReSound.XPlatform.BleIdentifier.DeviceConfiguration), receiverConfiguration))
                {
                    deviceConfiguration = (ReSound.XPlatform.BleIdentifier.DeviceConfiguration)Enum.ToObject(typeof(ReSound.XPlatform.BleIdentifier.DeviceConfiguration), receiverConfiguration);
                }
                deviceName = new ReSound.XPlatform.BleIdentifier.BleIdentifier((int)info.DeviceId, brand) { CalibrationPowerlevel = deviceConfiguration }.ToDeviceNameWithBrandAndVersionInfo();

                ReSound.XPlatform.BleIdentifier.BleIdentifier deviceConfigurationBLEIdentifier = new ReSound.XPlatform.BleIdentifier.BleIdentifier();
                deviceConfigurationBLEIdentifier.CalibrationPowerlevel = deviceConfiguration;
                string deviceConfigurationDeviceName = deviceConfigurationBLEIdentifier.ToDeviceName();
                string deviceConfigurationStr = deviceConfigurationDeviceName.Substring(deviceConfigurationDeviceName.Length - 2);
                // Splices the configuration code into the branded name. The last two characters of
                // a name built from the configuration alone go just before the final four
                // characters. For example, "NAME1234" with a configuration name ending in "XY"
                // becomes "NAMEXY1234".
                info.DeviceName = deviceName.Substring(0,deviceName.Length-4) + deviceConfigurationStr + deviceName.Substring(deviceName.Length - 4);

            }
            else if (hiPlatform.InterfaceType >= HIInterfaceType.ReSound2)
            {
                var firmware = await hiPlatform.Get<DevInfoFWRevision>();
                var deviceInfoProductIDProperty = await hiPlatform.Get<GNDevInfoProductID>();
                // On the ReSound2 stack, firmware and product ID are read explicitly before their
                // values are used below.
                await hiPlatform.Read(new IHIProperty[] {firmware, deviceInfoProductIDProperty}, null);
                info.PrivateLabelId =
                    BitConverter.ToUInt16(root.LookupProperty(typeof (GNDevInfoPrivateLabelID)).CachedValue, 0);

                info.FirmwareRevision = firmware.GetFirmwareRevision();
                info.ModelNumber =
                    StringProperty.GetStringFromBytes(root.LookupProperty(typeof (DevInfoModelNumber)).CachedValue);

                deviceName = deviceInfoProductIDProperty.GetDevInfoProductID();
                // The product ID string may carry padding, so it is trimmed before use as the
                // device name.
                info.DeviceName = deviceName.Trim();
            }
            hearingInstrument.Info = info;
            // Only ReSound2 and later stacks are checked against the supported-product list. An
            // unsupported device aborts discovery with
            // DiscoveryAbortedProductInformationException.
            if (hiPlatform.InterfaceType >= HIInterfaceType.ReSound2)
            {
                CheckHearingInstrumentInformation(info);
            }
        }

        private void CheckHearingInstrumentInformation(HearingInstrumentInfo info)
        {
            var checker = new HearingInstrumentCheckerBase();
            checker.HearingInstrumentInfo = info;
            if (!checker.IsHearingInstrumentSupported())
            {
                throw new DiscoveryAbortedProductInformationException(DiscoveryAbortReason.ProductInformation, info);
            }
        }

        internal async Task ReadAccessories(bool all)
        {
            await ReadStreamerTypes(all);
            // Outside a full read, a flag that is already true is kept without asking the device
            // again. Only unpaired states are re-checked.
            if (all || !hearingInstrument.IsBTBPaired)
            {
                await ReadBTBPaired();
            }
            if (all || !hearingInstrument.IsRemoteControlPaired)
            {
                await ReadRemoteControlPaired();
            }
        }

        internal async Task ReadStandardFeatures()
        {
            // Standard features exist only from ReSound3 upward. Older stacks return without
            // touching the programs.
            if (hiPlatform.InterfaceType < HIInterfaceType.ReSound3) return;

            GNFittedPrograms fittedPrograms = root.Lookup<GNFittedPrograms>();
            GNAllStdFeatures allStandardFeatures = root.Lookup<GNAllStdFeatures>();

            BitVector fittedProgramsFlag = fittedPrograms.GetFittedPrograms();
            StandardFeaturesBLE[] standardFeaturesArray = allStandardFeatures?.GetAllStdFeatures();
            // Reads from the device again so the features reflect the current state rather than
            // the connect-time cache.
            await allStandardFeatures.Read();
            var stdFeatures = allStandardFeatures.GetAllStdFeatures();

            for (int j = 0; j < fittedProgramsFlag.FlagCount; j++)
            {
                if (j < stdFeatures.Length)
                {
                    Program pr = hearingInstrument.GetProgramForIndex((ProgramIndex)j) as Program;
                    // The program index order follows the flag bit order, so bit j corresponds to
                    // program j.
                    pr.StandardFeatures = new StandardFeatures(stdFeatures[(byte)j]);
                }
            }
        }

        internal async Task ReadStreamerTypes(bool all)
        {
            var proximityOffset = await hiPlatform.Get<GNProximityPairingOffset>();
            var proximityTable = await hiPlatform.Get<GNProximityPairingTable>();
            var programNameSelector = root.Lookup<GNProgramNameSelector>();
            var programName = root.Lookup<GNProgramName>();

            var type = HIProximityPairingOffset.StreamerA;
            foreach (var pi in new[] { ProgramIndex.StreamerA, ProgramIndex.StreamerB, ProgramIndex.StreamerC })
            {
                var p = hearingInstrument.GetProgramForIndex(pi) as Program;
                // On a full read the accessory is cleared first, so a slot whose table entry is
                // now unknown does not keep a stale type.
                if (all) p.AccessoryType = ProgramAccessoryType.NoAccessory;
                if (p.IsAvailable)
                {
                    // Same pattern as for program names: the table offset selects which entry the
                    // following read returns.
                    await proximityOffset.SetProximityPairingTableOffset((byte)type);
                    await proximityTable.Read();
                    int accessoryTypeRawValue = proximityTable.GetAccessoryType();
                    // Raw values outside ProgramAccessoryType leave category and accessory
                    // unchanged.
                    if (Enum.IsDefined(typeof(ProgramAccessoryType), accessoryTypeRawValue))
                    {
                        p.Category = ProgramCategory.DeviceStreamer;
                        p.AccessoryType = (ProgramAccessoryType)accessoryTypeRawValue;
                    }
                }
                // Streamer slots A, B and C map to consecutive pairing-table offsets, starting at
                // StreamerA.
                type = type + 1;
            }
        }

        internal async Task ReadBTBPaired()
        {
            hearingInstrument.IsBTBPaired = await ReadRCOrBTB(HIProximityPairingOffset.BTB);
        }

        internal async Task ReadRemoteControlPaired()
        {
            hearingInstrument.IsRemoteControlPaired = await ReadRCOrBTB(HIProximityPairingOffset.RemoteControl);
        }

        internal async Task<bool> ReadRCOrBTB(HIProximityPairingOffset type)
        {
            var proximityOffset = await hiPlatform.Get<GNProximityPairingOffset>();
            var proximityTable = await hiPlatform.Get<GNProximityPairingTable>();
            await proximityOffset.SetProximityPairingTableOffset((byte)type);
            await proximityTable.Read();
            int accessoryTypeRawValue = proximityTable.GetAccessoryType();
            if (Enum.IsDefined(typeof(HIProximityPairingAccessoryType), accessoryTypeRawValue))
            {
                HIProximityPairingAccessoryType accessoryType = (HIProximityPairingAccessoryType)accessoryTypeRawValue;
                switch (accessoryType)
                {
                    case HIProximityPairingAccessoryType.BteRemoteControl:
                    case HIProximityPairingAccessoryType.SmartRemoteControl:
                        // True only if the paired accessory kind belongs to the slot that was
                        // asked about. For example, a remote control entry in the BTB slot returns
                        // false.
                        return type == HIProximityPairingOffset.RemoteControl;
                    case HIProximityPairingAccessoryType.StreamerAudioBTB:
                    case HIProximityPairingAccessoryType.GreenTin:
                        return HIProximityPairingOffset.BTB == type;
                }
            }
            // An unknown raw value or an unlisted accessory type means not paired.
            return false;
        }

        internal ProgramCategory ToCategory(int category)
        {
            if (Enum.IsDefined(typeof(ProgramCategory), category))
            {
                return (ProgramCategory) category;
            }

            return ProgramCategory.NoDevice;
        }

        internal async Task ReadAndHandlePrograms(bool all, float pct)
        {
            if (all)
            {
                await ReadHearingInstrumentInformation();
            }

            var fittingId = root.Lookup<GNLastFittedID>();
            var fittedPrograms = root.Lookup<GNFittedPrograms>();
            var programNameSelector = root.Lookup<GNProgramNameSelector>();
            var programName = root.Lookup<GNProgramName>();
            var category = root.Lookup<GNProgramCategory>();
            var environment = root.Lookup<GNProgramEnvironmentID>();
            var inputMode = root.Lookup<GNInputMode>();
            GNAllStdFeatures allStandardFeatures = root.Lookup<GNAllStdFeatures>();

            BitVector fittedProgramsFlag = fittedPrograms.GetFittedPrograms();
            StandardFeaturesBLE[] standardFeaturesArray = allStandardFeatures?.GetAllStdFeatures();
            var criticalAlgoStatus = root.Lookup<GNCriticalAlgoStatus>();
            var datalogArea = root.Lookup<GNReadDatalogAreaResult>();
            var remoteCtrl = root.Lookup<GNRemoteCtrl>();

            if (all)
            {
                float pct2 = pct/2.0f;
                await hiPlatform.Read(new IHIProperty[] {criticalAlgoStatus, datalogArea}, (p, c, t) =>
                {
                    // Progress for the algo and datalog read. The range starts at 1-pct and spans
                    // half of pct.
                    hearingInstrument.ConnectingProgress = (1-pct) + (pct2 * (float)c / (float)t);
                });

                hearingInstrument.LastFittedId = fittingId.GetLastFittedID();
                hearingInstrument.GainInfoEnabled = criticalAlgoStatus.GetIPhoneGainHandlerEnabled(0);

                if (hiPlatform.InterfaceType < HIInterfaceType.GNBoardi3100)
                {
                    hearingInstrument.SatisfyActivated = criticalAlgoStatus.GetSatisfyEnabled(0);
                    // 32767 is used as the "no progress data" value whenever the datalog area is
                    // absent, and also on GNBoardi3100 and later stacks.
                    hearingInstrument.SatisfyProgress = datalogArea != null ? datalogArea.GetSatisfyProgressLocal() : (ushort)32767;
                }
                else
                {
                    hearingInstrument.SatisfyActivated = false;
                    hearingInstrument.SatisfyProgress = 32767;
                }
                hearingInstrument.IsRFTEnabled = remoteCtrl != null ? remoteCtrl.GetRFTEnabled() : false;
                hearingInstrument.IsRFUEnabled = remoteCtrl != null ? remoteCtrl.GetRFUEnabled() : false;
                pct = pct + pct2;
            }
            else if (hearingInstrument.SatisfyActivated)
            {
                await hiPlatform.Read(new IHIProperty[] {datalogArea}, null);
                hearingInstrument.SatisfyProgress = datalogArea != null ? datalogArea.GetSatisfyProgressLocal() : (ushort)32767;
                // Once progress reaches 32767, Satisfy is treated as finished and later partial
                // connects stop polling the datalog.
                if (hearingInstrument.SatisfyProgress >= 32767) hearingInstrument.SatisfyActivated = false;
            }

            hearingInstrument.ApplyFittedPrograms(fittedProgramsFlag);

            StandardFeaturesBLE[] stdFeatures = null;
            // Standard features are taken only on a full read and only above ReSound2. Otherwise
            // stdFeatures stays null and is not touched, because the loop uses it only under the
            // same conditions.
            if (hiPlatform.InterfaceType > HIInterfaceType.ReSound2) stdFeatures = all ? allStandardFeatures.GetAllStdFeatures() : null;

            for (int completed = 0, i = 0; i < fittedProgramsFlag.FlagCount; i++)
            {
                var program = (Program) hearingInstrument.GetProgramForIndex((ProgramIndex) i);
                if (fittedProgramsFlag[i])
                {
                    // The name and category properties reflect the currently selected program, so
                    // the selector must be written before they are read.
                    await programNameSelector.SetProgramNameSelector((byte) i);
                    if (all)
                        await hiPlatform.Read(new IHIProperty[] {programName, category}, null);
                    else
                        await hiPlatform.Read(new IHIProperty[] {programName}, null);
                    program.Name = programName.GetProgramName();
                    if (all)
                    {
                        program.Category = ToCategory(category.GetProgramCategory());
                        program.InputMode = (ProgramInputMode)inputMode.GetInputMode((byte)i);
                        int index = i;
                        // Maps the program index to the environment table index: 0–4 stay the
                        // same, 5→4, 6–8→5, 9 and above→6. For example, program 7 reads
                        // environment entry 5.
                        if (i == 5)
                            index = 4;
                        else if (i >= 6 && i <= 8)
                            index = 5;
                        else if (i >= 9)
                            index = 6;
                        program.NativeEnvironmentId = environment.GetProgramEnvironmentID((byte)index);
                        program.TSGEnabled = criticalAlgoStatus.GetTSGEnabled((byte) i);
                        if (hiPlatform.InterfaceType > HIInterfaceType.ReSound2)
                        {
                            // The device may report fewer feature entries than program flags.
                            // Programs beyond that array keep their existing features.
                            if (i < stdFeatures.Length)
                            {
                                program.DefaultStandardFeatures = new StandardFeatures(stdFeatures[(byte)i]);
                                program.StandardFeatures = program.DefaultStandardFeatures;
                            }
                        }
                    }
                }
                // Progress moves evenly per flag bit, including unfitted programs. With pct = 0.5
                // it runs from 0.5 up to 1.0 after the last index.
                hearingInstrument.ConnectingProgress = (1-pct)+ pct*++completed/fittedProgramsFlag.FlagCount;

            }
        }

        public async Task ReadProperties(IHIProperty[] toRead, HIProgressReading progress)
        {
            await hiPlatform.Read(toRead, progress);
            foreach (var t in toRead)
            {
                HIPlatformPiping.PipeToModelInstrument(root, t, hearingInstrument);
            }
        }

        public async Task Connected(bool all = false)
        {
            try
            {
                NotifyPropertyChangedBase.BeginUpdating();
                hearingInstrument.IsBatchUpdating = true;
                var stamp = DateTime.Now;

                IPlatformHolder programsVersion = root.LookupProperty(typeof (GNAvailableProgramsVersion));
                IPlatformHolder fittedPrograms = root.LookupProperty(typeof (GNFittedPrograms));
                IPlatformHolder lastFittingID = root.LookupProperty(typeof (GNLastFittedID));
                IPlatformHolder firmwareRW = root.LookupProperty(typeof (DevInfoFWRevision));

                // Snapshot of the cached values taken before anything is re-read, so the values
                // after the first read pass can be compared with them. A missing value or one of
                // the wrong length counts as 0. The 4-byte values go through int and back to uint,
                // which keeps the same 32 bits.
                uint pvid = (uint) ((programsVersion != null && programsVersion.CachedValue != null && programsVersion.CachedValue.Length == 4) ? (int)BitConverter.ToUInt32(programsVersion.CachedValue, 0) : 0);
                uint fp = (uint)((fittedPrograms != null && fittedPrograms.CachedValue != null && fittedPrograms.CachedValue.Length == 4) ? (int)BitConverter.ToUInt32(fittedPrograms.CachedValue, 0) : 0);
                // The last fitted ID is 8 bytes. Any other length counts as 0, which means nothing
                // is cached.
                long lfid = (lastFittingID != null && lastFittingID.CachedValue != null && lastFittingID.CachedValue.Length == 8) ? BitConverter.ToInt64(lastFittingID.CachedValue, 0) : 0;
                string fwid = (firmwareRW != null && firmwareRW.CachedValue != null && firmwareRW.CachedValue.Length != 0) ? StringProperty.GetStringFromBytes(firmwareRW.CachedValue) : "";

                hearingInstrument.State = HearingInstrumentState.Connecting;
                hearingInstrument.ConnectingProgress = 0;
                // First pass. It reads every readable property that is not OnlyOnRequest and that
                // either has no cached value yet or uses the None strategy, which is never served
                // from cache. Progress runs from 0 to 0.5 here.
                await
                    ReadProperties(
                        root.Map(
                            (p, e) =>
                                e.Readable && p.Strategy != HICachedPropertyStrategy.OnlyOnRequest &&
                                (p.CachedValue == null || p.Strategy == HICachedPropertyStrategy.None)).ToArray(),
                        (p, c, t) => { hearingInstrument.ConnectingProgress = 0.5f*(float)c/(float)t; });

                bool fullAccessoryRead = false;

                var shouldApplyStandardFeatures = true;

                if (lfid != 0)
                {
                    var fwidnew = (firmwareRW != null && firmwareRW.CachedValue != null &&
                                   firmwareRW.CachedValue.Length != 0)
                        ? StringProperty.GetStringFromBytes(firmwareRW.CachedValue)
                        : "";
                    // Counts as a firmware change only when a firmware string was cached before
                    // the first pass; an empty previous value never forces the firmware properties
                    // to be re-read.
                    var fwchanged = fwid != "" && fwid != fwidnew;

                    var lfidnew = (lastFittingID != null && lastFittingID.CachedValue != null &&
                                   lastFittingID.CachedValue.Length == 8)
                        ? BitConverter.ToInt64(lastFittingID.CachedValue, 0)
                        : 0;

                    // A full fitting re-read happens when any of these is true: the last fitted ID
                    // changed during the first pass, the model's ID differs from the device's, a
                    // full read was requested, or the firmware string changed. The model's ID is
                    // set to UInt64.MaxValue when the device UUID changes, so a different device
                    // always lands here.
                    if (lfid != lfidnew || hearingInstrument.LastFittedId != (ulong) lfidnew || all || fwchanged)
                    {
                        this.Log("Lastfitting ID Changed reading all fitting properties");
                        shouldApplyStandardFeatures = false;
                        MapMethod properitesToRead;
                        // After a firmware change, the properties cached per firmware are read
                        // again as well as the fitting ones.
                        if (fwchanged)
                            properitesToRead =
                                (p, e) =>
                                    e.Readable &&
                                    (p.Strategy == HICachedPropertyStrategy.Fitting ||
                                     p.Strategy == HICachedPropertyStrategy.Firmware);
                        else
                            properitesToRead =
                                (p, e) => e.Readable && p.Strategy == HICachedPropertyStrategy.Fitting;
                        await
                            ReadProperties(
                                root.Map(
                                    properitesToRead)
                                    .ToArray(),
                                (p, c, t) =>
                                {
                                    // Progress for this pass runs from 0.5 to 0.75.
                                    // ReadAndHandlePrograms is then given the remaining 0.25.
                                    hearingInstrument.ConnectingProgress = 0.5f + 0.25f*((float) c/(float) t);
                                });
                        await ReadAndHandlePrograms(true, 0.25f);
                        fullAccessoryRead = true;
                        hearingInstrument.LastFittedId = (ulong) lfidnew;
                    }
                    else
                    {
                        var pvidnew = (uint)((programsVersion != null && programsVersion.CachedValue != null &&
                                       programsVersion.CachedValue.Length == 4)
                            ? (int)BitConverter.ToUInt32(programsVersion.CachedValue, 0)
                            : 0);

                        var fpnew = (uint)((fittedPrograms != null && fittedPrograms.CachedValue != null &&
                                     fittedPrograms.CachedValue.Length == 4)
                            ? (int)BitConverter.ToUInt32(fittedPrograms.CachedValue, 0)
                            : 0);

                        // The fitting is unchanged, so the programs are re-read only when the
                        // available-programs version or the fitted-program mask changed. Otherwise
                        // the cached model stays as it is.
                        if (pvidnew != pvid || fpnew != fp)
                        {
                            await ReadAndHandlePrograms(false, 0.5f);
                        }
                    }
                }
                else
                {
                    // With no cached last fitted ID (0) nothing can be compared, so all programs
                    // are read. Their standard features come from that read, and
                    // ReadStandardFeatures is skipped.
                    shouldApplyStandardFeatures = false;
                    await ReadAndHandlePrograms(true, 0.5f);
                    long lfidnew = (lastFittingID != null && lastFittingID.CachedValue != null &&
                                    lastFittingID.CachedValue.Length == 8)
                        ? BitConverter.ToInt64(lastFittingID.CachedValue, 0)
                        : 0;
                    hearingInstrument.LastFittedId = (ulong) lfidnew;
                }
                hearingInstrument.ConnectingProgress = 1;
                hearingInstrument.State = HearingInstrumentState.Connected;

                // Applied only when no full program read ran above, because a full read already
                // sets the standard features.
                if (shouldApplyStandardFeatures) await ReadStandardFeatures();

                await ReadAccessories(fullAccessoryRead);

                // Stores the property cache first. The model-to-device handlers are attached only
                // after the model has been filled, so the values loaded during connect are not
                // piped back to the device as writes.
                await HIPropertyGroupFactory.Store(root);
                hearingInstrument.PropertyChanged += Instrument_PropertyChanged;
                foreach (var p in hearingInstrument.AllPrograms)
                {
                    p.PropertyChanged += Program_PropertyChanged;
                }
            }
            finally
            {
                // In finally, so the batch-update flags are cleared and system completion is
                // signalled even when a read throws, for example on
                // DiscoveryAbortedProductInformationException.
                NotifyPropertyChangedBase.EndUpdating();
                hearingInstrument.IsBatchUpdating = false;
                hearingInstrument.OwnerHS.OwnerHM.TriggerSystemCompleted();
            }
        }

        public override async Task AttachHearingInstrumentToHIPlatform(IHearingInstrument iinstrument, IHIPlatform iplatform, bool skipSecurityStatusCheckParam, string bimodallyPairedDeviceUUIDParam, string bimodallyPairedDeviceOwnIdParam, TrustedBondInformation? trustedBondInformationParam = null)
        {
            IPersistenceManager persistence = await Singleton.Get<IPersistenceManager>();

            hearingInstrument = iinstrument as HearingInstrument;
            // A different device UUID invalidates the model's fitting ID. UInt64.MaxValue can
            // never equal the device value, so Connected takes the full re-read path.
            if (hearingInstrument.UUID != iplatform.Device.UUID.ToString()) hearingInstrument.LastFittedId = UInt64.MaxValue;
            bool all = hearingInstrument.UUID != iplatform.Device.UUID.ToString();
            hearingInstrument.UUID = iplatform.Device.UUID.ToString();
            hiPlatform = iplatform;
            root = await HIPropertyGroupFactory.GetForPlatform(hiPlatform, hearingInstrument);

            hiPlatform.OnConnectionStateChanged += HiPlatform_OnConnectionStateChanged;
            hiPlatform.Device.OnDeviceBondStateChanged += HiDeviceOnBondStateChanged;
            hearingInstrument.RSSISubscriberCountChanged += HearingInstrumentRSSISubscriberCountChanged;
            hearingInstrument.OnGetAllGainDataArrayAsync +=HearingInstrumentOnGetAllGainDataArrayAsync;
            hearingInstrument.OnGetADLInfoAsync += HearingInstrumentOnGetADLInfoAsync;
            hearingInstrument.OnGetChallengeResponseAsync += HearingInstrumentOnGetChallengeResponseAsync;
            hearingInstrument.OnGetDeviceHistoryRecordAsync += HearingInstrumentOnGetDeviceHistoryRecordAsync;
            hearingInstrument.OnApplyRemoteFineTuningPackageAsync += HearingInstrumentOnApplyRemoteFineTuningPackageAsync;

            // Called once directly so the RSSI listener matches subscribers that existed before
            // this binding was attached.
            HearingInstrumentRSSISubscriberCountChanged(hearingInstrument, EventArgs.Empty);
            
            // Syncs the bond state now, because the bond-changed event only reports later changes.
            HiDeviceOnBondStateChanged(hiPlatform.Device);

            // Listens to every notifying property, plus GNGainData even when it does not notify.
            await hiPlatform.AddChangeListeners(root.Map((p, e) => e.Notifying || e is GNGainData).ToArray(), HI_OnPropertyChanged);
            hearingInstrument.State = HearingInstrumentState.Connecting;
            await Connected(all);
        }

        public override void DetachHearingInstrumentFromHIPlatform(bool forget)
        {
            hiPlatform.OnConnectionStateChanged -= HiPlatform_OnConnectionStateChanged;
            hiPlatform.Device.OnDeviceBondStateChanged -= HiDeviceOnBondStateChanged;
            hearingInstrument.OnGetAllGainDataArrayAsync -= HearingInstrumentOnGetAllGainDataArrayAsync;
            hearingInstrument.OnGetADLInfoAsync -= HearingInstrumentOnGetADLInfoAsync;
            hearingInstrument.OnGetChallengeResponseAsync -= HearingInstrumentOnGetChallengeResponseAsync;
            hearingInstrument.OnGetDeviceHistoryRecordAsync -= HearingInstrumentOnGetDeviceHistoryRecordAsync;
            hearingInstrument.OnApplyRemoteFineTuningPackageAsync -= HearingInstrumentOnApplyRemoteFineTuningPackageAsync;
            hearingInstrument.PropertyChanged -= Instrument_PropertyChanged;
            foreach (var p in hearingInstrument.AllPrograms)
            {
                p.PropertyChanged -= Program_PropertyChanged;
            }

            // Forgetting marks the instrument NotUsed, and otherwise it stays Paired for the next
            // attach.
            if (forget)
                hearingInstrument.State = HearingInstrumentState.NotUsed;
            else
                hearingInstrument.State = HearingInstrumentState.Paired;
        }


        /// <summary>Waits for OnPropertyChange event on HI property rftCertificateProperty</summary>
        /// <remarks>Called from this.HearingInstrumentOnApplyRemoteFineTuningPackageAsync</remarks>
        /// <param name="property">Unused parameter</param>
        private void RftCertificatePropertyOnPropertyChangedDuringWriteRFTCertificate(BLE.HI.IHIProperty property)
        {
            // Wakes the certificate wait without marking success. The decision is left to
            // writeRFTCertificateSucceeded.
            writeRFTCertificateTimedOut = false;
            writeRFTCertificateMRE.Set();
        }

        /// <summary>Waits for OnPropertyChange event on HI property rftNotifyProperty</summary>
        /// <remarks>Called from this.HearingInstrumentOnApplyRemoteFineTuningPackageAsync</remarks>
        /// <param name="property">Unused parameter</param>
        private void RftNotifyPropertyOnPropertyChangedDuringWriteRFTCertificate(BLE.HI.IHIProperty property)
        {
            // The only place where the certificate write counts as successful.
            writeRFTCertificateSucceeded = true;
            writeRFTCertificateTimedOut = false;
            writeRFTCertificateMRE.Set();
        }

        /// <summary>Waits for OnPropertyChange event on HI property rftNotifyProperty</summary>
        /// <remarks>Called from this.HearingInstrumentOnApplyRemoteFineTuningPackageAsync</remarks>
        /// <param name="property">Unused parameter</param>
        private void RftNotifyPropertyOnPropertyChangedDuringWriteRFTFittingBlock(BLE.HI.IHIProperty property)
        {
            // The first notify after the blocks are written marks the fitting block as accepted.
            writeRFTFittingBlockSucceeded = true;
            writeRFTFittingBlockMRE.Set();
        }

        /// <summary>Waits up to 30 seconds until writeRFTCertificateMRE is signaled by one of the RFT certificate property change handlers</summary>
        /// <remarks>Called from this.HearingInstrumentOnApplyRemoteFineTuningPackageAsync</remarks>
        /// <returns>true if the event was signaled, false on timeout</returns>
        private bool WaitForHIConnected() => writeRFTCertificateMRE.WaitOne(TimeSpan.FromSeconds(30));

        /// <summary>Waits up to 30 seconds until writeRFTFittingBlockMRE is signaled after the fitting block was written</summary>
        /// <remarks>Called from this.HearingInstrumentOnApplyRemoteFineTuningPackageAsync</remarks>
        /// <returns>true if the event was signaled, false on timeout</returns>
        private bool WaitForHIFittingBlockSucceeded() => writeRFTFittingBlockMRE.WaitOne(TimeSpan.FromSeconds(30));

        /// <summary>Waits up to 30 seconds until WaitForHIDisconnectedMRE is signaled because the hearing instrument left the Connected state</summary>
        /// <remarks>Called from this.HearingInstrumentOnApplyRemoteFineTuningPackageAsync</remarks>
        /// <returns>true if the event was signaled, false on timeout</returns>
        private bool WaitForHIDisconnected() => WaitForHIDisconnectedMRE.WaitOne(30000);

        /// <summary>Gets the ManualResetEvent waitForHIDisconnectedMRE</summary>
        /// <remarks>ManualResetEvent is just a wrapper for <see href="http://msdn.microsoft.com/en-us/library/system.threading.manualresetevent(v=vs.110).aspx">ManualResetEvent</see></remarks>
        /// <remarks>The same Microsoft page describes the ManualResetEvent very well:</remarks>
        /// <remarks>"You can control the signaling state of a ManualResetEvent object by calling the ManualResetEvent.Set() method to set it to signaled or by calling the ManualResetEvent.Reset() method to set it to non-signaled. When a thread calls the WaitOne method of the event and the event has a signaled state, execution of that thread continues without blocking."</remarks>
        /// <value>If we have never used the waitForHIDisconnectedMRE event before, we sets up the reset event to be nonsignaled. Whatever happens, we return the ManualResetEvent</value>
        private ManualResetEvent WaitForHIDisconnectedMRE
        {
            // Created on first use, in the non-signaled state.
            get { return waitForHIDisconnectedMRE ?? (waitForHIDisconnectedMRE = new ManualResetEvent(false)); }
        }

        /// <summary>Method which reacts on HearingInstrument.PropertyChanged events</summary>
        /// <remarks>Attached in method HearingInstrumentOnApplyRemoteFineTuningPackageAsync</remarks>
        /// <remarks>Called by all changes in the 'settings' of this.hearingInstrument</remarks>
        /// <remarks>Will not do anything if the State of the HI is HearingInstrumentState.Connected</remarks>
        /// <remarks>Will set an ManualResetEvent instance signaled - meaning a thread waiting on it will continue</remarks>
        /// <param name="sender">HearingInstrument that fired the event</param>
        /// <param name="e">Argument (property name), which should be found in HearingInstrument class</param>
        private void HearingInstrumentOnPropertyChangedWaitForHIDisconnected(object sender, PropertyChangedEventArgs e)
        {
            // Any state other than Connected (Connecting, Paired and so on) counts as the
            // disconnect that signals the reboot.
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingInstrument.State))
                if (hearingInstrument.State != HearingInstrumentState.Connected) WaitForHIDisconnectedMRE.Set();
        }

        /// <summary>Method to check if any wiring is needed for RSSI property</summary>
        /// <remarks>This method is wired to event hearingInstrument.RSSISubscriberCountChanged on the hearingInstrument in method AttachHearingInstrumentToHIPlatform</remarks>
        /// <param name="sender">HearingInstrument that called the event</param>
        /// <param name="e">Arguments - not used in the method</param>
        private void HearingInstrumentRSSISubscriberCountChanged(object sender, EventArgs e)
        {
            //If we have not attached the RSSI listener before and the RSSISubscriberCount is not zero, we will trigger the attaching of the listener
            if (!rssiListenerAtached && hearingInstrument.RSSISubscriberCount != 0)
            {
                // The flag keeps the handler from being added twice when the count changes between
                // non-zero values.
                rssiListenerAtached = true;
                hiPlatform.Device.OnRSSIReceived += HiDeviceOnRSSIReceived;
            }

            //If we previously have attached the RSSI listener and the RSSISubscriberCount is zero - meaning we are not using the RSSI property - we trigger the detach of the listener
            else if (rssiListenerAtached && hearingInstrument.RSSISubscriberCount == 0)
            {
                hiPlatform.Device.OnRSSIReceived -= HiDeviceOnRSSIReceived;
                rssiListenerAtached = false;
            }
        }

        /// <summary>Event for Listning for RSSI update</summary>
        /// <remarks>Attached and triggered by method HearingInstrumentRSSISubscriberCountChanged</remarks>
        /// <param name="device">The device which sent the event</param>
        /// <param name="rssiValue">The updated RSSI value</param>
        private void HiDeviceOnRSSIReceived(IBLEDevice device, float rssiValue)
        {
            ApplyHearingInstrumentRSSI((int) rssiValue);
        }

        /// <summary>Method which updates the Hearing Instrument BondState property</summary>
        /// <remarks>Wired to OnDeviceBondStateChanged event in method AttachHearingInstrumentToHIPlatform, where it is also called directly. It is unwired in method DetachHearingInstrumentFromHIPlatform</remarks>
        /// <param name="device">The device who called the OnDeviceBondStateChanged event</param>
        private void HiDeviceOnBondStateChanged(IBLEDevice device)
        {
            if (hiPlatform.Device.BondedState == BLEBondState.Bonded)
                hearingInstrument.LLBondState = HILLBondState.Bonded;
            else
                hearingInstrument.LLBondState = HILLBondState.Unbonded;
        }

        /// <summary>Gets an array of containing all gain data</summary>
        /// <remarks>This array is used in iPhone gain scenario</remarks>
        /// <remarks>Wired to event GetAllGainDataArrayAsync in class HearingInstrument in public method AttachHearingInstrumentToHIPlatform</remarks>
        /// <returns>A byte array with all gain data</returns>
        private async Task<byte[]> HearingInstrumentOnGetAllGainDataArrayAsync()
	    {            
            // Any failure is swallowed, and the caller receives null instead of an exception.
            try
            {
                //Get the all Gain Data from the HIPlatform and try to read it
                GNAllGainData allGainData = await hiPlatform.Get<GNAllGainData>();
                var ret  = await allGainData.Read();
                //Return the array
                return ret;                
            }
            catch (Exception)
            {                
            }
            //Return null if we did not manage to read the HIPlatform for all gain data
            return null;
        }
    
        /// <summary>Get the challenge response from the HI to send to the cloud for authentication</summary>
        /// <remarks>Wired to event HearingInstrumentOnGetChallengeResponseAsync in class HearingInstrument in public method AttachHearingInstrumentToHIPlatform</remarks>
        /// <remarks>First the platform property is retrieved with method this.hiPlatform.Get (GNCloudLogin)</remarks>
        /// <remarks>Then the response is obtained with method cloudLogin.Challenge(challenge)</remarks>
        /// <param name="challenge">The challenge to pass to the HI</param>
        /// <returns>The response wrapped in a byte array</returns>
        private async Task<byte[]> HearingInstrumentOnGetChallengeResponseAsync(byte[] challenge)
        {

            // Any failure is swallowed, and the caller receives null instead of a response.
            try
            {
                //Identify the HI Platform
                GNCloudLogin cloudLogin = await hiPlatform.Get<GNCloudLogin>();
                //Read it and get the response (using "challenge")
                byte[] res = await cloudLogin.Challenge(challenge);
                //Return the result
                return res;
            }
            catch (Exception)
            {                
            }
            //We return null if we did not manage to get the actual response
            return null;
        }

        /// <summary>First we identify the HI Platform, then we return the device history record from the platform</summary>
        /// <remarks>Wired to event GetDeviceHistoryRecordAsync in class HearingInstrument in public method AttachHearingInstrumentToHIPlatform</remarks>
        /// <param name="challenge">challenge byte array</param>
        /// <returns>The device history record, returned from the platform</returns>
        private async Task<byte[]> HearingInstrumentOnGetDeviceHistoryRecordAsync(byte[] challenge)
        {
            // Any failure is swallowed, and the caller receives null instead of a record.
            try
            {
                //Identify the HI Platform
                GNDHR dhr = await hiPlatform.Get<GNDHR>();
                //Return the device history record from the platform
                return await dhr.GetDHR(challenge);
            }
            catch (Exception)
            {
            }
            //We return null if we did not manage to read the device history record
            return null;
        }

        /// <summary>Retrieves ADL infomation from the Hearing instrument to send to cloud</summary>
        /// <remarks>Indetifies HI Platform with GNReadADL</remarks>
        /// <remarks>Reads the property and wraps its timestamp and data</remarks>
        /// <returns>ADL Info read from the hearing instrument</returns>
        private async Task<ADLInfo> HearingInstrumentOnGetADLInfoAsync()
        {
            // On any failure, ADLInfo.Default() is returned instead of an exception.
            try
            {
                //Identify HI platform using GNReadADL
                GNReadADL adlData = await hiPlatform.Get<GNReadADL>();
                //Read the data from the platform
                await adlData.Read();
                //Return the ADL Info to the cloud
                return new ADLInfo(adlData.Timestamp, adlData.Data);
            }
            catch (Exception)
            {                
            }
            //We return the default ADL Info - if the process failed we will send a default ADL Info to the cloud
            return ADLInfo.Default();
        }

        /// <summary>Write the RFT authentication package and applies new fitting parameters on the hearing instrument</summary>
        /// <remarks>Wired to event OnApplyRemoteFineTuningPackageAsync on the class HearingInstrument in public method AttachHearingInstrumentToHIPlatform</remarks>
        /// <remarks>On success returns a Task with no return statement - on failure an exception will be raised</remarks>
        /// <param name="rftInitialAuthenticationPackage">Byte array describing an RFTInitialAuthentication in byte format</param>
        /// <param name="encryptedFittingBlock">Encrypted data blob (containing new fitting parameters)</param>
        /// <param name="progressObserver">IProgress observer needed to report back processing status to the platform layer</param>
        /// <param name="token">Needed in case of external cancellation of method</param>
        /// <returns>Void asynchronous task</returns>
        /// <exception cref="ArgumentException">Thrown if the format of rftInitialAuthenticationPackage is not as expected, or if the content is not usable for the actual HI</exception>
        /// <exception cref="RFTCertificateException">Thrown if writing the RFT certificate was not confirmed by the hearing instrument</exception>
        /// <exception cref="OperationCanceledException">Thrown if the RFT process was cancelled</exception>
        /// <exception cref="RFTFittingBlockException">Thrown if writing the RFT fitting block data was not confirmed within the timeout</exception>
        /// <exception cref="RFTRebootHIException">Thrown if the hearing instrument is still connected after waiting for the reboot</exception>
        private async Task HearingInstrumentOnApplyRemoteFineTuningPackageAsync(byte[] rftInitialAuthenticationPackage, byte[] encryptedFittingBlock, IProgress<double> progressObserver = null, CancellationToken? token = null)
        {
            // Progress plan: 0 at start, 0.05 once the properties are found, 0.10 once the
            // certificate is acknowledged, 0.1–0.9 while blocks are written, 0.95 after the
            // fitting block is confirmed, and 1 after the reboot.
            if(progressObserver!=null)progressObserver.Report(0);

            //We get the RFT properties from the HiPlatform if we do not have them yet
            if (rftCertificateProperty == null || rftWriteProperty == null || rftNotifyProperty == null)
            {
                // A PropertyNullException leaves the fields null. The whole procedure is then
                // skipped without an exception, and only progress 0.05 is reported.
                try
                {
                    rftCertificateProperty = await hiPlatform.Get<GNRFTCertificate>();
                    rftWriteProperty = await hiPlatform.Get<GNRFTWrite>();
                    rftNotifyProperty = await hiPlatform.Get<GNRFTNotify>();
                }
                catch (PropertyNullException)
                {
                }
            }

            if (progressObserver != null) progressObserver.Report(0.05d);

            //We check if  rftCertificateProperty is null, rftWriteProperty and the rftNotifyProperty - to make sure the communication is ok
            if (rftCertificateProperty != null && rftWriteProperty != null && rftNotifyProperty != null)
            {
                //Initialize the authenitcation certificate to null
                RFTInitialAuthentication rftInitialAuthentication = null;

                //We try to instanciate an RFTInitialAuthentication based on the input we got and we check if it contains anything
                try
                {
                    rftInitialAuthentication = new RFTInitialAuthentication(rftInitialAuthenticationPackage);
                }
                catch (Exception)
                {
                }

                //Check the format of the input parameter
                if (rftInitialAuthentication == null || rftInitialAuthentication.HIID == null || rftInitialAuthentication.HiRFTAuthenticationDataLength == 0 || rftInitialAuthentication.HiRFTAuthenticationData == null) throw new ArgumentException("rftInitialAuthenticationPackage has wrong length or contains invalid data");

                //Compare the bluetooth address in the rftInitialAuthentication in the authenticationpackage received in the input parameter - and the bluetooth address of the HearingInstrument sub-class of hearingInstrument. Moreover we compare the HIIDs as well - and if something is wrong - we fail
                if (rftInitialAuthentication.BtAddress != hearingInstrument.Info.BluetoothAddress || !CompareByteArrays(rftInitialAuthentication.HIID, hearingInstrument.Info.HIID)) throw new ArgumentException("rftInitialAuthenticationPackage is not intended for this hearing instrument"); 

                //We attach events both to the rftNotifyProperty and the rftCertificateProperty (from the HIPlatform)
                rftNotifyProperty.OnPropertyChanged += RftNotifyPropertyOnPropertyChangedDuringWriteRFTCertificate;

                //We expect the reboot of the HI after we write the certificate, so we attach event to rftCertificateProperty as well
                rftCertificateProperty.OnPropertyChanged += RftCertificatePropertyOnPropertyChangedDuringWriteRFTCertificate;
                
                //Prepare for the write event by setting the writeRFTCertificateSucceeded and writeRFTCertificateTimedOut variables
                writeRFTCertificateSucceeded = false;
                // Starts as timed out. Either handler clears this flag, but only the notify
                // handler marks success. A certificate change alone wakes the wait without
                // success.
                writeRFTCertificateTimedOut = true;
                //We use the ManualResetEvent writeRFTCertificateMRE to then continue after the write event has been triggered (with maximum waiting time of 30 seconds)
                writeRFTCertificateMRE.Reset();

                //Write the rftInitialAutheticationData to the rftCertificateProperty 
                //(after this it will reset to null data as the hearing instrument reboots) 
                await rftCertificateProperty.Write(rftInitialAuthentication.HiRFTAuthenticationData);

                //Wait for the write event to occur or for a timeout of 30 seconds
                await Task.Run(WaitForHIConnected, token.HasValue ? token.Value : CancellationToken.None);

                //The write is done - so we report 10% progress on the report
                if (progressObserver != null) progressObserver.Report(0.10d);
                
                //Now we are done waiting to observe raw authentication certificate written on rftNotifyProperty - so we remove the two events we were waiting for
                rftNotifyProperty.OnPropertyChanged -= RftNotifyPropertyOnPropertyChangedDuringWriteRFTCertificate;
                rftCertificateProperty.OnPropertyChanged -= RftCertificatePropertyOnPropertyChangedDuringWriteRFTCertificate;

                //If we have not succeeded writing to the rftNotifyProperty - we fail with an RFTCertificateException()
                if (!writeRFTCertificateSucceeded)
                {
                    throw new RFTCertificateException("Writing RFT certificate failed");
                }

                //We wait for new data on rftNotifyProperty

                //We check for cancellation
                token?.ThrowIfCancellationRequested();

                // Subscribed before any block is written, so a notify that arrives during the last
                // block is not missed.
                rftNotifyProperty.OnPropertyChanged += RftNotifyPropertyOnPropertyChangedDuringWriteRFTFittingBlock;

                //Prepare for the write event after setting the writeRFTFittingBlockSucceeded variable to false
                writeRFTFittingBlockSucceeded = false;
                writeRFTFittingBlockMRE.Reset();

                //We need to write fitting blocks which are not longer than the MTU
                uint mtu = 176;

                //We read the current MTU and update mtu accordingly (data length = mtu - 3)
                if (this.hiPlatform != null && this.hiPlatform.Device != null)
                {
                    //Request the MTU
                    uint MtuReceived = await this.hiPlatform.Device.RequestMTU(mtu);

                    // Each write carries the negotiated MTU minus the 3-byte ATT header. For
                    // example, a granted MTU of 185 gives 182-byte chunks. Without a device, 176
                    // is used as the chunk size directly.
                    mtu = MtuReceived - 3;
                }

                //We use an index to split the data into blocks of maximum/size of mtu

                int index = 0;
                //While the index is smaller than the actual length of the fitting block data (encryptedFittingBlock)
                while (index < encryptedFittingBlock.Length)
                {
                    //We check for token cancellation
                    token?.ThrowIfCancellationRequested();

                    //Builds a block based on encrypted fitting blob (this) and  mtu and index
                    int chunkSize = Math.Min((int)mtu, encryptedFittingBlock.Length - index);
                    //We copy to the block what actual data we can - from the encryptedFittingBlock
                    byte[] block = new byte[chunkSize];
                    // The last chunk is shorter when the blob length is not a multiple of the
                    // chunk size. For example, 400 bytes at 182 gives 182, 182 and 36.
                    Array.Copy(encryptedFittingBlock, index, block, 0, chunkSize);
                    index += chunkSize;

                    //Perform the actual write
                    await rftWriteProperty.Write(block);

                    // Maps the bytes written onto 0.1–0.9. For example, half the blob written
                    // reports 0.5.
                    if (progressObserver != null) progressObserver.Report(0.1d + 0.8d * ((double)index / (double)encryptedFittingBlock.Length));

                }

                //We check for cxellation
                token?.ThrowIfCancellationRequested();

                //Wait for the write event to occur or for a timeout of 30 seconds
                await Task.Run(WaitForHIFittingBlockSucceeded, token.HasValue ? token.Value : CancellationToken.None);

                //We are done waiting for write, so we remove the event
                rftNotifyProperty.OnPropertyChanged -= RftNotifyPropertyOnPropertyChangedDuringWriteRFTFittingBlock;

                //The writeRFTFittingBlockSucceeded should be true - if it is not - we fail with RFTFittingBlockException()
                if (!writeRFTFittingBlockSucceeded) 
                {
                    throw new RFTFittingBlockException("Writing RFT fitting block failed (write operation timed out)");
                }

                //We are 95% done, so we report back to platform
                if (progressObserver != null) progressObserver.Report(0.95d);

                //Write an empty packet to make the Hearing instrument reboot
                try
                {
                    // A two-byte zero packet tells the aid to reboot. The link may drop during
                    // this write, so a BLEDeviceException is expected and ignored.
                    await rftWriteProperty.Write(new byte[2]);
                }
                catch (BLEDeviceException)
                {
                }

                //If the current Hearing instrument state is connected - we will wait for the hearing instrument state to change from "Connected" state
                if (hearingInstrument.State == HearingInstrumentState.Connected)
                {
                    //Subscribe to property changes on HearingInstrument in method HearingInstrumentOnPropertyChangedWaitForHIDisconnected 
                    hearingInstrument.PropertyChanged += HearingInstrumentOnPropertyChangedWaitForHIDisconnected;

                    //We set the WaitForHIDisconnectedMRE ManualResetEvent to non-signaled - this will let the thread block after the next call to "WaitOne" (used later in this method). 
                    //The ManualResetEvent is set to signaled later in the HearingInstrumentOnPropertyChangedWaitForHIDisconnected method
                    WaitForHIDisconnectedMRE.Reset();
                    
                    //We define a task to wait for the WaitForHIDisconnect event occurs (change in state of hearingInstrument - as defined in method HearingInstrumentOnPropertyChangedWaitForHIDisconnected)
                    Task waitTask = Task.Run(WaitForHIDisconnected, token.HasValue ? token.Value : CancellationToken.None);

                    //We wait for the task waitTask - the level of exception catching expected is handled in the method calling this
                    await waitTask;

                    //When the WaitTask is done running, we unsubscribe to property changed for the hearingInstrument
                    hearingInstrument.PropertyChanged -= HearingInstrumentOnPropertyChangedWaitForHIDisconnected;

                    //If the hearing instrument state is connected after the wait finished - we did not successfully wait for the disconnect, so we fail
                    if (hearingInstrument.State == HearingInstrumentState.Connected)
                    {                            
                        // The state was still Connected after the 30-second wait, so the aid did
                        // not reboot.
                        throw new RFTRebootHIException("Timeout while waiting for hearing instrument to start up after reboot");
                    }
                }

                //We check for cancellation if needed
                token?.ThrowIfCancellationRequested();

                //Report 100% hearing instrument rebooted
                if (progressObserver != null) progressObserver.Report(1d);

                rftInitialAuthentication = null;
            }
        }

        /// <summary>Compares two byte arrays</summary>
        /// <remarks>We check first if both are non-null</remarks>
        /// <remarks>Then we check if the length of them are equal</remarks>
        /// <remarks>Finally we compare each value within the byte arrays</remarks>
        /// <param name="ba1">Byte array 1</param>
        /// <param name="ba2">Byte array 2</param>
        /// <returns>True: byte arrays A and B are equal. False: they are not equal</returns>
        static private bool CompareByteArrays(byte[] ba1, byte[] ba2)
        {
            if (ba1 != null && ba2 != null)
            {
                if (ba1.Length != ba2.Length) return false;
                for (int i = 0; i < ba1.Length; i++) if (ba1[i] != ba2[i]) return false;
                return true;
            }
            // Two null arrays count as equal, and one null array against a non-null array does
            // not.
            return (ba1 == null && ba2 == null);
        }

        /// <summary>Pipes property changes in model to hi properties</summary>
        /// <remarks>Wired from public method</remarks>
        /// <param name="sender">The property which sent the property changed</param>
        /// <param name="e">The event handler - where the name of the property is found</param>
        private void Instrument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            HIPlatformPiping.PipeToPhysicalInstrument(hiPlatform, hearingInstrument, e.PropertyName);
        }

        /// <summary>Method which updates the name of a program on the platform and on the HI</summary>
        /// <remarks>Wired from the public method</remarks>
        /// <param name="sender">The program sent from the public method</param>
        /// <param name="e">The event handler (name of the program)</param>
        private void Program_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var program = sender as Program;
            if (program != null)
            {
                if (e.PropertyName == "Name")
                {
                    // Fire-and-forget. SetProgramName swallows BLEDeviceException itself, and the
                    // lock orders concurrent renames.
                    Task ignore = SetProgramName(program);
                }
            }
        }

        /// <summary>Sets the name of a program using the platform</summary>
        /// <remarks>Called from method Program_PropertyChanged</remarks>
        /// <param name="p">The program which the name change event has been triggered for</param>
        /// <returns>A task that completes when the name has been written</returns>
        private async Task SetProgramName(Program p)
        {
            // Selecting the index and writing the name must run as one unit under the lock, since
            // the name property acts on whichever index was last selected.
            using (await programlock.LockAsync())
            {
                try
                {
                    //Get the GNProgramNameSelector using the platform
                    var selector = await hiPlatform.Get<GNProgramNameSelector>();
                    //Get the GNProgramName using the platform
                    var name = await hiPlatform.Get<GNProgramName>();
                    //Set the program number on the GNProgramNameSelector which was found with the platform
                    await selector.SetProgramNameSelector((byte) p.Index);
                    //Set the program name on the GNProgramName which was found using the platform
                    await name.SetProgramName(p.OriginalName);
                }
                catch (BLEDeviceException)
                {
                }
            }
        }

        /// <summary>Method which pipes changes in a HI property to the model - if the name of the property can be found in a dictionary</summary>
        /// <param name="property">The name of the property</param>
        private void HI_OnPropertyChanged(IHIProperty property)
        {
            HIPlatformPiping.PipeToModelInstrument(root, property, hearingInstrument);
        }

        #endregion

        #region HIPlatform

        /// <summary>Method which changes connection state of the hearing instrument</summary>
        /// <param name="platform">The platform which has sent the event</param>
        /// <param name="state">Enum of "real" state</param>
        private void HiPlatform_OnConnectionStateChanged(IHIPlatform platform, HIPlatformConnectionState state)
        {
            try
            {
                // The reconnect runs as fire-and-forget. The catch below handles only synchronous
                // failures.
                if (state == HIPlatformConnectionState.ConnectedFullyInitialized)
                {
                    Task ignore = Connected(false);
                }
                else if (state == HIPlatformConnectionState.ConnectingPart1 || state == HIPlatformConnectionState.ConnectingPart2)
                {
                    hearingInstrument.State = HearingInstrumentState.Connecting;
                    // Stops piping model changes to the device while the link is reconnecting.
                    // Connected re-attaches the handler.
                    hearingInstrument.PropertyChanged -= Instrument_PropertyChanged;
                }
                else if (state == HIPlatformConnectionState.NotConnected)
                {
                    // Losing the link leaves the aid paired, not forgotten.
                    hearingInstrument.State = HearingInstrumentState.Paired;
                    hearingInstrument.PropertyChanged -= Instrument_PropertyChanged;
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }

}
