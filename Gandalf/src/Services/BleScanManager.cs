/*
 * Scans over BLE for hearing instruments and picks the strongest complete left/right pair.
 * SearchForDevices repeats Find until such a pair exists. Each Find round starts a scan and lets
 * the ScannedDevicesFound callback collect items into ScanResultDevices and FoundDevices. It then
 * waits on _mre until the callback signals a qualifying match or DefaultMonitoringInterval passes.
 * After the scan stops, SortAndPairDevices turns FoundDevices into pairs; when repeated sightings
 * without a network ID mark a legacy device, ConnectP4P5 first reads IDs over a connection, then
 * pairs and bonds. Status text reaches ScanStatusChanged on the main thread, and
 * SaveSelectedHiDevice writes the chosen pair into the pairing cache.
 */
using BLE;
using BLE.HI;
using Common;
using Gandalf.ViewModels.EntryFlow.Elements;
using Model;
using MvvmCross.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;



namespace Gandalf.Services
{
    public class BleScanManager<TDevice, TPlatform> : IBleScanManager<TDevice, TPlatform>, IManager, IDisposable
        where TDevice : class, IBLEDevice
        where TPlatform : class, IHIPlatform
    {
        private readonly IBLEManager _bleManager;
        private readonly BlePairingCache _blePairingCache;
        /// <summary>
        /// Thresholds are RSSI values in dBm, where a value closer to zero is a stronger signal, so
        /// -56 is stricter than -60.
        /// </summary>
        private readonly int _maxRssiThreshold = -65;
        private readonly int _firstDeviceRssiThreshold = -56;
        private readonly int _secondDeviceRssiThreshold = -60;
        /// <summary>
        /// Number of strong sightings of an advertisement without a network ID after which it
        /// counts as a legacy device.
        /// </summary>
        private readonly int _timesSeenForDetectingLegacyDevices = 5;

        private bool isSearching;

        /// <summary>
        /// Items chosen in the current round for pairing; the scan callback replaces or extends
        /// this list as better matches arrive.
        /// </summary>
        private List<BleScanHIItem> FoundDevices { get; } = new List<BleScanHIItem>();
        /// <summary>
        /// Sighting counts for advertisements without a network ID, keyed by device and cleared at
        /// the start of each round.
        /// </summary>
        private Dictionary<IBLEDevice, int> MaybeP4P5 { get; } = new Dictionary<IBLEDevice, int>();
        private bool FoundP4P5 = false;

        public BleScanManager(IBLEManager bleManager, BlePairingCache blePairingCache, ResourceManager manager)
        {
            _bleManager = bleManager;
            _blePairingCache = blePairingCache;
            // The resource values replace the field initializers; a missing resource gives null
            // and a non-numeric one fails int.Parse, and either throws out of the constructor.
            _maxRssiThreshold = int.Parse(manager.GetString("MaxRssiThreshold"));
            _firstDeviceRssiThreshold = int.Parse(manager.GetString("FirstDeviceRssiThreshold"));
            _secondDeviceRssiThreshold = int.Parse(manager.GetString("SecondDeviceRssiThreshold"));
            _timesSeenForDetectingLegacyDevices = int.Parse(manager.GetString("TimesSeenForDetectingLegacyDevices"));

            // Starts with a filter that accepts every device; ApplyFilter can replace it before a
            // scan.
            ApplyFilter(DefaultGNFilter.Filter);
        }

        ~BleScanManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// The finalizer passes false, so DetachEventHandlers runs only on an explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DetachEventHandlers();
            }
        }

        private void DetachEventHandlers()
        {
        }

        public bool IsSearching
        {
            get
            {
                return isSearching;
            }
            set
            {
                isSearching = value;
                // Raised on every set, even when the value does not change; Find sets it true on
                // entry and false in its finally block.
                SearchingChanged?.Invoke(this, isSearching);
            }
        }

        /// <summary>
        /// Applied to every advertisement in ScannedDevicesFound after the device is cast to
        /// TDevice.
        /// </summary>
        private Func<TDevice, bool> Filter { get; set; }

        public void ApplyFilter(Func<TDevice, bool> filter) => Filter = filter;

        public event EventHandler<string> ScanStatusChanged;

        public event EventHandler<bool> SearchingChanged;

        /// <summary>
        /// The task finishes only once SortAndPairDevices yields a complete pair, or when a
        /// BleScanFoundP4P5Exception from ConnectP4P5 propagates to the caller.
        /// </summary>
        public async Task<BleScanPairViewModel> SearchForDevices(TimeSpan scanTime = default(TimeSpan))
        {
            do
            {
                // Sets IsSearching false, so the Find call below is not skipped, and drops the
                // items of the previous round.
                StopScanning();
                await Find();
            }
            while (foundPair == null || !foundPair.IsComplete);

            return foundPair;
        }

        public void StopScanning()
        {
            // Also drops every stored item with its RSSI samples, so the next round starts without
            // signal history.
            _mre.Reset();
            _bleManager.StopScanning();
            IsSearching = false;
            ScanResultDevices.Clear();
            FoundDevices.Clear();
        }

        /// <summary>
        /// Upper limit of one round's wait; the scan callback can end it earlier by setting _mre.
        /// </summary>
        protected virtual TimeSpan DefaultMonitoringInterval { get { return TimeSpan.FromSeconds(20); } }

        private async Task Find()
        {
            // A second caller during a running round returns at once, without waiting for that
            // round's result.
            if (IsSearching)
                return;

            try
            {
                IsSearching = true;

                do
                {
                    // Per-round state is reset here, but ScanResultDevices is kept, so RSSI
                    // samples accumulate across the rounds of one Find.
                    FoundP4P5 = false;
                    MaybeP4P5.Clear();
                    FoundDevices.Clear();
                    _mre.Reset();
                    _bleManager.StartScanning(ScannedDevicesFound, new List<Guid> { GNConstants.GNService, GNConstants.LeaService });

                    // WaitOne blocks, so it runs on a thread-pool thread while this method awaits;
                    // it returns when the callback calls _mre.Set or after
                    // DefaultMonitoringInterval.
                    await Task.Run(() => { _mre.WaitOne(DefaultMonitoringInterval); });

                    // The scan is stopped before the found devices are read, so no late
                    // advertisement changes them while they are paired.
                    _bleManager.StopScanning();

                    // Null when no complete pair was found in this round.
                    foundPair = SortAndPairDevices();

                    // Legacy devices advertise no IDs, so ConnectP4P5 reads them over a connection
                    // before pairing again.
                    if (FoundP4P5)
                        await ConnectP4P5();
                }
                while (NotFoundCompletePair());
            }
            finally
            {
                // Runs also when ConnectP4P5 throws, so IsSearching does not stay true and a later
                // Find is not skipped.
                IsSearching = false;
            }
        }

        private async Task ConnectP4P5()
        {
            // When the checker data lists neither Palpatine4 nor Palpatine5, this exception leaves
            // Find and SearchForDevices and reaches the caller.
            if (!SearchForP4P5) throw new BleScanFoundP4P5Exception();

            var devicePlatform = await Singleton.Get<IHIPlatformDeviceManager>();

            // Strongest devices are queried first; for interface types below a2dp, each device's
            // side and own and other IDs are read and written back to its scan item.
            foreach (var scandevice in FoundDevices.OrderByDescending(a => a.Rssi))
            {
                IHIPlatform platform = null;

                try
                {
                    var deviceState = await scandevice.Device.Connect();

                    if (deviceState == BLEDeviceState.Connected)
                    {
                        platform = await devicePlatform.Connect(scandevice.Device);

                        if (platform.InterfaceType < HIInterfaceType.a2dp)
                        {
                            var side = await platform.Get<GNLeftRight>();
                            var gnOwnID = await platform.Get<GNOwnID>();
                            var gnOtherID = await platform.Get<GNOtherID>();

                            await side.Read();
                            await gnOwnID.Read();
                            await gnOtherID.Read();

                            scandevice.OwnId = gnOwnID.ToLong();
                            scandevice.OtherId = gnOtherID.ToLong();
                            scandevice.Side = (side.IsLeftSide) ? ConnectionSide.Left : ConnectionSide.Right;
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure on any device ends the method without re-pairing or bonding,
                    // leaving foundPair as Find set it.
                    return;
                }

                platform = null;
            }

            // Legacy items were created with OwnId 0 from their advertisement, so only now, with
            // the IDs read above, can SortAndPairDevices match them.
            foundPair = SortAndPairDevices();
            await CreateBonds(foundPair);
        }

        private async Task CreateBonds(BleScanPairViewModel bleScanPairViewModel)
        {
            // Left is bonded before right; a side without a device is skipped.
            if (bleScanPairViewModel.LeftHearingInstrument?.Device != null) await BondDevice(bleScanPairViewModel.LeftHearingInstrument.Device);
            if (bleScanPairViewModel.RightHearingInstrument?.Device != null) await BondDevice(bleScanPairViewModel.RightHearingInstrument.Device);
        }

        private async Task BondDevice(IBLEDevice device)
        {
            // Devices already bonded are left as they are, so repeated rounds do not bond them
            // again.
            if (device.BondedState != BLEBondState.Bonded)
            {
                await device.CreateBond();
            }
        }

        /// <summary>
        /// Decides whether a detected legacy device is connected by ConnectP4P5 or reported through
        /// BleScanFoundP4P5Exception.
        /// </summary>
        private bool SearchForP4P5 => HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationPlatform.Contains(ProductInformationPlatform.Palpatine4) ||
                                      HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationPlatform.Contains(ProductInformationPlatform.Palpatine5);

        /// <summary>
        /// When Palpatine6 or Dooku1 is listed, a match in ScannedDevicesFound does not end the
        /// wait early, so the round runs the full monitoring interval.
        /// </summary>
        private bool SearchForP6D1 => HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationPlatform.Contains(ProductInformationPlatform.Palpatine6) ||
                                      HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationPlatform.Contains(ProductInformationPlatform.Dooku1);

        private bool NotFoundCompletePair()
        {
            // True only when the strongest scanned signal is weaker than _maxRssiThreshold and the
            // last pairing gave a pair that is not complete; with -65 and a best RSSI of -70, such
            // a pair repeats the round.
            return MaxRssi() < _maxRssiThreshold && foundPair != null && !foundPair.IsComplete;
        }

        private float MaxRssi()
        {
            // With no scanned items the result stays float.MinValue, below any threshold.
            float maxRssi = float.MinValue;

            foreach (var i in ScanResultDevices)
            {
                if (i.Rssi > maxRssi)
                {
                    if (i.OtherId == 0 || ScanResultDevices.Any(s => s.OtherId == i.OtherId))
                    {
                        maxRssi = Math.Max(maxRssi, i.Rssi);
                    }
                }
            }

            return maxRssi;
        }

        /// <summary>
        /// Every distinct scan item seen since the last StopScanning, each carrying its RSSI
        /// samples.
        /// </summary>
        private IList<BleScanHIItem> ScanResultDevices { get; } = new List<BleScanHIItem>();

        /// <summary>
        /// Starts unsignalled; Find resets it before each scan, and ScannedDevicesFound sets it to
        /// end the wait early.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _mre = new System.Threading.ManualResetEvent(false);

        private void ScannedDevicesFound(IBLEDevice device, BLEAdvertisementPackage package, int rssi)
        {
            // An exception while handling one advertisement is caught and dropped, so scanning
            // goes on with the next one.
            try
            {
                if (Filter((TDevice)device))
                {
                    // A non-zero own network ID marks a device advertising its IDs; zero goes to
                    // the legacy branch below.
                    if (package.OwnNetworkId != 0)
                    {
                        var item = CreateBleScanHiItem(device, package, rssi);

                        if (!ScanResultDevices.Contains(item))
                        {
                            ScanResultDevices.Add(item);
                        }

                        // The sample goes to the first stored item with this OwnId, not
                        // necessarily the one just created, so repeated advertisements add up on
                        // that item.
                        var foundDevice = ScanResultDevices.FirstOrDefault(d => d.OwnId == package.OwnNetworkId);  //Find the device with id maching the one found in the ble package

                        foundDevice.AddRssi(rssi);

                        // Example with the default thresholds: an own item at -50 passes -56; a
                        // partner whose OwnId equals OtherNetworkId at -58 passes -60, and both
                        // become FoundDevices, while at -62 nothing changes.
                        if (foundDevice.Rssi >= _firstDeviceRssiThreshold)
                        {
                            // A zero other ID means a single instrument, which replaces any
                            // earlier selection in FoundDevices.
                            if (package.OtherNetworkId == 0)
                            {
                                FoundDevices.Clear();
                                FoundDevices.Add(foundDevice);
                                // The wait ends early only when Palpatine6 and Dooku1 are not
                                // searched; otherwise the latest qualifying match stays in
                                // FoundDevices until the interval ends.
                                if (!SearchForP6D1)
                                    _mre.Set();
                            }
                            else
                            {
                                if (ScanResultDevices.Any(d => d.OwnId == package.OtherNetworkId)) //Find the device with id maching the one we expect to find from the ble package
                                {
                                    var siblingDevice = ScanResultDevices.FirstOrDefault(d => d.OwnId == package.OtherNetworkId);

                                    if (siblingDevice.Rssi >= _secondDeviceRssiThreshold)
                                    {
                                        FoundDevices.Clear();
                                        FoundDevices.Add(foundDevice);
                                        FoundDevices.Add(siblingDevice);
                                        if (!SearchForP6D1)
                                            _mre.Set();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Legacy advertisements are judged by this sighting's raw RSSI, not by an
                        // accumulated value.
                        if (rssi >= _firstDeviceRssiThreshold)   //Plausible legacy device
                        {
                            var times = 0;

                            // Remove followed by Add with times + 1 keeps one count per device; a
                            // first sighting starts from zero and becomes 1.
                            if (MaybeP4P5.TryGetValue(device, out times))
                                MaybeP4P5.Remove(device);

                            times = times + 1;

                            MaybeP4P5.Add(device, times);

                            // Equality means that with a value of 5 the fifth strong sighting
                            // triggers this once per device and round, since later counts go past
                            // it.
                            if (times == _timesSeenForDetectingLegacyDevices)
                            {
                                FoundP4P5 = true;

                                // Without legacy platforms in the checker data the wait ends at
                                // once, and ConnectP4P5 then throws BleScanFoundP4P5Exception.
                                if (!SearchForP4P5)
                                    _mre.Set();
                                else
                                {
                                    // Otherwise the device is queued for ConnectP4P5 without
                                    // ending the wait, so further legacy devices can still be
                                    // collected.
                                    var item = CreateBleScanHiItem(device, package, rssi);

                                    if (!ScanResultDevices.Contains(item))
                                    {
                                        ScanResultDevices.Add(item);
                                        FoundDevices.Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private BleScanHIItem CreateBleScanHiItem(IBLEDevice device, BLEAdvertisementPackage advertismentData, int rssi)
        {
            // Side comes from the advertisement, and the first RSSI sample is this sighting's
            // value.
            var item = new BleScanHIItem(advertismentData.IsLeftSide ? ConnectionSide.Left : ConnectionSide.Right);

            item.AddRssi(rssi);
            item.OwnId = advertismentData.OwnNetworkId;
            item.OtherId = advertismentData.OtherNetworkId;
            item.Device = device;
            item.Uuid = device.UUID;

            return item;
        }

        /// <summary>
        /// Example: OwnId 7, OtherId 0 and left side give MonauralLeft; any non-zero OtherId gives
        /// Binaural, whatever the side.
        /// </summary>
        private HearingSystemConfiguration DetectHiConfiguration(BleScanHIItem scanDevice)
        {
            if (scanDevice.OtherId == 0)
            {
                if (scanDevice.OwnId == 0)
                {
                    return HearingSystemConfiguration.None;
                }
                else
                {
                    return scanDevice.Side == ConnectionSide.Left ? HearingSystemConfiguration.MonauralLeft : HearingSystemConfiguration.MonauralRight;
                }
            }
            else
            {
                return HearingSystemConfiguration.Binaural;
            }
        }

        /// <summary>
        /// Result of the latest SortAndPairDevices call, which SearchForDevices checks to decide
        /// whether to scan again.
        /// </summary>
        private BleScanPairViewModel foundPair;

        private BleScanPairViewModel SortAndPairDevices()
        {
            var bleHis = new List<BleScanPairViewModel>();

            foreach (var item in FoundDevices)
            {
                // The partner is the first found item that names this item's OwnId as its OtherId.
                var partnerItem = FoundDevices.FirstOrDefault(p => p.OtherId == item.OwnId);
                BleScanPairViewModel pair;

                // A missing partner is replaced by a placeholder for the opposite side, so every
                // pair has a left and a right entry.
                if (item.Side == ConnectionSide.Left)
                {
                    if (partnerItem == null)
                    {
                        partnerItem = new InCompleteBleScanHIItem(ConnectionSide.Right);
                    }

                    pair = new BleScanPairViewModel(item, partnerItem) { Configuration = DetectHiConfiguration(item) };
                }
                else
                {
                    if (partnerItem == null)
                    {
                        partnerItem = new InCompleteBleScanHIItem(ConnectionSide.Left);
                    }

                    pair = new BleScanPairViewModel(partnerItem, item) { Configuration = DetectHiConfiguration(item) };
                }

                // Each member of a binaural pair builds a candidate; the Contains check drops one
                // already listed.
                if (!bleHis.Contains(pair))
                {
                    bleHis.Add(pair);
                }
            }

            // A complete pair clears the status text; otherwise an incomplete pair or an empty
            // list picks the message.
            if (bleHis.Any(d => d.IsComplete))
            {
                UpdateStatus(string.Empty);
            }
            else if (bleHis.Any(d => !d.IsComplete))
            {
                UpdateStatus(Resources.Strings.GCErrorMsgPairingSearchFoundIncompleteHi);
            }
            else if (!bleHis.Any())
            {
                UpdateStatus(Resources.Strings.GCErrorMsgPairingSearchNotFoundAnyHi);
            }

            // The complete pair with the highest PairRssi, or null when none is complete.
            var unPaired = bleHis.Where(d => d.IsComplete).OrderByDescending(p => p.PairRssi).FirstOrDefault();

            return unPaired;
        }

        /// <summary>
        /// Last message raised; it starts null, so the first call raises the event even for an
        /// empty string.
        /// </summary>
        string previousStatusMessage;

        private void UpdateStatus(string statusMessage)
        {
            MvvmCross.Platform.Core.IMvxMainThreadDispatcher dispatcher = Mvx.Resolve<MvvmCross.Platform.Core.IMvxMainThreadDispatcher>();
            // Comparison and update both run in the main-thread action, so a message repeated in a
            // row is raised only once.
            dispatcher.RequestMainThreadAction(() =>
            {
                if (previousStatusMessage != statusMessage)
                {
                    previousStatusMessage = statusMessage;
                    ScanStatusChanged?.Invoke(this, statusMessage);
                }
            });
        }

        public void SaveSelectedHiDevice(BleScanPairViewModel selectedHiDevice)
        {
            // The cache is emptied first, so afterwards it holds only the selected pair.
            _blePairingCache.Items.Clear();
            List<BlePairingCacheItem> pairItems = CreateBlePairingCacheItemList(selectedHiDevice);
            foreach (var item in pairItems)
            {
                _blePairingCache.Items.Add(item);
            }
        }

        private List<BlePairingCacheItem> CreateBlePairingCacheItemList(BleScanPairViewModel selectedDevice)
        {
            List<BlePairingCacheItem> cacheItems = new List<BlePairingCacheItem>();
            // A side whose item is null or has an empty Uuid gets no entry, so a monaural
            // selection stores one item.
            if (selectedDevice.LeftHearingInstrument != null && selectedDevice.LeftHearingInstrument.Uuid != Guid.Empty)
            {
                cacheItems.Add(CreateBlePairingCacheItem(selectedDevice.LeftHearingInstrument));
            }
            if (selectedDevice.RightHearingInstrument != null && selectedDevice.RightHearingInstrument.Uuid != Guid.Empty)
            {
                cacheItems.Add(CreateBlePairingCacheItem(selectedDevice.RightHearingInstrument));
            }
            return cacheItems;
        }

        private BlePairingCacheItem CreateBlePairingCacheItem(BleScanHIItem device)
        {
            // Only the device UUID and side are stored.
            BlePairingCacheItem blePairingCacheItem = new BlePairingCacheItem();
            blePairingCacheItem.DeviceUuid = device.Uuid;
            blePairingCacheItem.Side = device.Side;
            return blePairingCacheItem;
        }

        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }
    }

    public class BleScanManagerFactory : IManagerFactory
    {
        public Task<IManager> CreateInstance()
        {
            // Services come from the MvvmCross container; construction is synchronous, so the
            // result is wrapped in an already completed task.
            var bleManager = Mvx.Resolve<IBLEManager>();
            var bleCache = Mvx.Resolve<BlePairingCache>();
            var resourceManager = Mvx.GetSingleton<ResourceManager>();
            var bleScanManager = new BleScanManager<IBLEDevice, IHIPlatform>(bleManager, bleCache, resourceManager);
            return Task.FromResult<IManager>(bleScanManager);
        }

        /// <summary>
        /// Lists IBLEManager as the only dependency; a new list is built on each read.
        /// </summary>
        public List<Type> Dependencies
        {
            get
            {
                var list = new List<Type>();
                list.Add(typeof(IBLEManager));
                return list;
            }
        }

        public ManagerInitializationMode InitializationMode
        {
            // Returns the enum's default value, its zero member.
            get { return default(ManagerInitializationMode); }
        }
    }

    public class BleScanFoundP4P5Exception : Exception
    {
        public BleScanFoundP4P5Exception() : base()
        {
        }
    }
}
