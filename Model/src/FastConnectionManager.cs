/*
 * Finds, connects and keeps connected the hearing instruments of the live hearing system over BLE,
 * and keeps the discovery state, progress and trusted-bond phase that the UI observes through
 * events. There are two entry paths. TriggerDiscovery runs a first-time discovery, either from OS
 * pairing or from explicitly seeded device ids, and stores the chosen devices as locked-in
 * instruments. StartPoll reconnects to devices already known, either by polling OS-retrieved
 * devices or by using the stored lock-in ids. Both paths share one AsyncLock, one
 * CancellationTokenSource (cancelPollSource) and the same device, platform and binding
 * collections. Each device then goes through ConnectToDevice, HandlePlatformState and
 * AttachPlatformToSystem. BLE power changes, pairing changes, demo mode and app foreground or
 * background changes start, stop or reset that work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLE;
using Common;
using BLE.HI;
using ReSound.XPlatform.BleIdentifier;
using System.Collections.Concurrent;
using static Model.HearingInstrumentCheckerJSON;
using Persistence;
using Nito.AsyncEx;

namespace Model
{
    /// <summary>
    /// Retrieve already connected srtuff or discover new GN instruments
    /// </summary>
    internal class FastConnectionManager : IConnectionManager, IManager
    {
        /// <summary>
        /// Value stored through the persistence manager. When the stored value differs, Initialize
        /// writes this one and runs the migration check once.
        /// </summary>
        const int ModelVersion = 2;

        HearingModel hearingModel;
        HearingSystem hearingSystemLive;
        IBLEManager bleManager;
        IPairingProvider pairingProvider;
        IHIPlatformDeviceManager platformDeviceManager;
        DeviceStorage deviceStorage;
        IPersistenceManager persistenceManager;
        IConnectionManagerConfiguration configurationManager;

        /// <summary>
        /// Starts as PoweredOff, so BleManager_OnStateChanged ignores a first PoweredOff report
        /// unless it is forced.
        /// </summary>
        BLEState lastState = BLEState.PoweredOff;

        List<IBLEDevice> connectedDevices = new List<IBLEDevice>();
        List<IBLEDevice> unavailableKnownDevices = new List<IBLEDevice>();
        /// <summary>
        /// Every platform created by ConnectToDevice since the last Reset. HandlePlatformState
        /// checks their states together to decide when all of them are attached or waiting for
        /// boot.
        /// </summary>
        List<IHIPlatform> hiPlatformsToBeAttached = new List<IHIPlatform>();
        /// <summary>
        /// One binding per attached platform. AttachPlatformToSystem uses it to avoid attaching
        /// twice, CalculateDiscoveryProgress sums over it, and GetHIPlatformBindingForHI searches
        /// it by device UUID.
        /// </summary>
        List<IHIPlatformBinding> hiPlatformBindings = new List<IHIPlatformBinding>();

        ConnectionManagerDiscoverIdleStatus discoverIdleStatus = ConnectionManagerDiscoverIdleStatus.NotIdle;
        ConnectionManagerDiscoverState discoverState = ConnectionManagerDiscoverState.Undecided;
        ConnectionManagerTrustedBondPhase trustedBondPhase = ConnectionManagerTrustedBondPhase.None;
        HearingSystemDescriptor hearingSystemDescriptor = new HearingSystemDescriptor();

        bool discoverySuspended = true;

        /// <summary>
        /// Bonds created in this session by CreateTrustedBond, keyed by device UUID.
        /// GetTrustedBondInformation checks this map before device storage, and
        /// TriggerDiscoveryAttempt clears it.
        /// </summary>
        Dictionary<Guid, TrustedBondInformation> nonPersistentTrustedBondInformation = new Dictionary<Guid, TrustedBondInformation>();

        public event DiscoverStateChanged DiscoverStateChanged;
        public event DiscoverProgressChanged DiscoverProgressChanged;
        public event TrustedBondPhaseChanged TrustedBondPhaseChanged;
        public event TrustedBondRequired TrustedBondRequired;
        /// <summary>
        /// Set when a platform reports a lost trusted connection. It is cleared either by the
        /// delayed restart in Platform_OnLostTrustedConnection or by AppStateChanged when the app
        /// becomes active, so only one of them restarts polling.
        /// </summary>
        bool establistWhenInForegroundNextTime = false;


        double discoverProgress;
        List<IBLEDevice> discoveredGNDevices;

        private static readonly List<Guid> LeaServices = new List<Guid>() { GNConstants.LeaService };

        /// <summary>
        /// Gets all collaborators from Singleton, subscribes to pairing, hearing-system and BLE
        /// state events, and then processes the current BLE state once. The handler call must come
        /// after the subscriptions and after persistenceManager and configurationManager are
        /// assigned, because it reads both.
        /// </summary>
        internal  async Task Initialize(bool clearDeviceStorage)
        {
            deviceStorage = DeviceStorage.GetInstance();
            pairingProvider = await Singleton.Get<IPairingProvider>();
            configurationManager = await Singleton.Get<IConnectionManagerConfiguration>();
            persistenceManager = await Singleton.Get<IPersistenceManager>();
            hearingModel = await Singleton.Get<IHearingModel>() as HearingModel;
            hearingSystemLive = hearingModel.LiveHearingSystem as HearingSystem;
            bleManager = await Singleton.Get<IBLEManager>();
            platformDeviceManager = await Singleton.Get<IHIPlatformDeviceManager>();
            pairingProvider.OnPairingChanged += PairingProvider_OnPairingChanged;

            hearingModel.HearingSystemChanged += HearingModel_HearingSystemChanged;

            // Runs once per ModelVersion change. Existing locked-in instruments with no OS pairing
            // are switched to locked-in mode, so StartPoll reconnects by stored id instead of
            // polling paired devices.
            if (persistenceManager.ModelVersion() != ModelVersion)
            {
                persistenceManager.ModelVersion(ModelVersion);
                if ((pairingProvider.Configuration == PairingConfiguration.None) && persistenceManager.AnyLockedInInstruments())
                {
                    persistenceManager.UsesLockedInInstrument(true);
                }
            }

            bleManager.OnStateChanged += BleManager_OnStateChanged;
            // The forced call makes sure a BLE state that is already PoweredOn at startup starts
            // polling, even without a later state event.
            BleManager_OnStateChanged(bleManager.State, force: bleManager.State == BLEState.PoweredOn);

            lastDemoState = hearingModel.DemoMode;
        }

        bool lastDemoState;

        /// <summary>
        /// Tears down every connection this manager holds. It first snapshots devices, bindings and
        /// cached platforms, then clears the shared collections, so the loops below work on copies
        /// while new work sees empty state. Each disconnect, detach and unsubscribe sits in its own
        /// try, so one failure does not stop the rest. The returned task completes when the device
        /// disconnects finish. Platform disconnects and detaches are not part of it.
        /// </summary>
        public Task Reset(bool descriptorState, bool discoverState)
        {
            this.Log($"Reset({descriptorState}, {discoverState})");
            var platformDeviceManager = Singleton.Get<IHIPlatformDeviceManager>().Result;
            var connectedDevice = this.connectedDevice.ToArray();
            var hiPlatformBindings = this.hiPlatformBindings.ToArray();
            var platform = cachedPlatforms.ToArray();
            TrustedBondPhase = ConnectionManagerTrustedBondPhase.None;
            hiPlatformsToBeAttached.Clear();
            this.hiPlatformBindings.Clear();
            connectedDevices.Clear();
            cachedPlatforms.Clear();
            unavailableKnownDevices.Clear();

            List<Task> disconnectTasks = new List<Task>();
            foreach (var device in connectedDevice)
            {
                try
                {
                    disconnectTasks.Add(device.Disconnect());
                }
                catch
                {
                }
            }

            foreach (var binding in hiPlatformBindings)
            {
                try
                {
                    binding.DetachHearingInstrumentFromHIPlatform(descriptorState);
                }
                catch
                {
                }
                // Unsubscribing is outside the try, so the progress handler is removed even when
                // the detach throws.
                binding.HearingInstrument.ConnectionProgressChanged -= HearingInstrument_ConnectionProgressChanged;
            }

            foreach (var p in platform)
            {
                try
                {
                    p.Value.OnConnectionStateChanged -= Platform_OnConnectionStateChanged;
                    p.Value.OnLostTrustedConnection -= Platform_OnLostTrustedConnection;
                    platformDeviceManager.Disconnect(p.Value);
                }
                catch
                {
                }
            }

            // descriptorState also forgets the system configuration, the bond method and the
            // stored bimodal side, and flushes user settings. TriggerDiscovery and
            // TerminateDiscovery pass true. The BLE and timeout paths pass false and keep the
            // descriptor.
            if (descriptorState)
            {
                hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.None;
                hearingSystemDescriptor.TrustedBondMethod = HIPlatformTrustedBondMethod.None;
                HearingSystemDescriptor.TrustedBondRequired = false;
                persistenceManager.BimodalLockedIn(BimodalSide.None);
                persistenceManager.FlushUserSettings();
            }

            if (discoverState)
            {
                // Goes back to Undecided and NotIdle. Setting progress to 0 raises
                // DiscoverProgressChanged only when the old value was more than 0.01 away from 0.
                SetStates(ConnectionManagerDiscoverState.Undecided, ConnectionManagerDiscoverIdleStatus.NotIdle);
                DiscoverProgress = 0;
            }
            return Task.WhenAll(disconnectTasks);
        }

        /// <summary>
        /// Reacts only when demo mode flips. Entering demo mode ends polling and leaving it starts
        /// polling again. Other hearing-system changes are ignored.
        /// </summary>
        private void HearingModel_HearingSystemChanged(object sender, HearingSystemChangedEventArgs e)
        {
            if (lastDemoState != hearingModel.DemoMode)
            {
                lastDemoState = hearingModel.DemoMode;
                if (hearingModel.DemoMode)
                    EndPoll();
                else
                    StartPoll();
            }
        }

        /// <summary>
        /// A change in OS pairing matters only when the system was found through OS pairing, not
        /// through locked-in ids. In that case all connection state, lock-ins and instrument states
        /// are dropped. A new discovery starts only if something is still paired.
        /// </summary>
        private async void PairingProvider_OnPairingChanged(object sender, EventArgs e)
        {
            if (!persistenceManager.UsesLockedInInstrument())
            {
                persistenceManager.EntryFlowCompleted(false);
                await EndPoll();
                var resetTask = Reset(descriptorState: true, discoverState: true);
                persistenceManager.ClearLockInInstruments();
                foreach (var instrument in hearingSystemLive.HearingInstruments)
                {
                    (instrument as HearingInstrument).State = HearingInstrumentState.NotUsed;
                }
                if (pairingProvider.Configuration != PairingConfiguration.None)
                    TriggerDiscoveryAttempt();
            }
        }

        private void BleManager_OnStateChanged(BLEState state)
        {
            BleManager_OnStateChanged(state, force: false);
        }

        /// <summary>
        /// PoweredOn restarts polling only when the entry flow is done and the app may hold
        /// connections now: either it does not disconnect in the background, or it is active. In
        /// every other case only the state is reset. Any state other than PoweredOn resets and ends
        /// polling.
        /// </summary>
        private async void BleManager_OnStateChanged(BLEState state, bool force)
        {
            if (force || (state != lastState))
            {
                lastState = state;
                this.Log($"BLE State changed {state}");
                if (state == BLEState.PoweredOn)
                {
                    if (persistenceManager.EntryFlowCompleted())
                    {
                        if (!configurationManager.DisconnectWhenGoingToBackground || AppIsActive)
                        {
                            // Reset is awaited so StartPoll begins with empty device, platform and
                            // binding lists.
                            await Reset(false, true);
                            StartPoll();
                        }
                    }
                    else
                    {
                        var resetTask = Reset(false, true);
                    }
                }
                else
                {
                    haveTriggerAlreadyBeenTriggered = true;
                    var resetTask = Reset(false, true);
                    await EndPoll();
                }
            }
        }

        /// <summary>
        /// Builds foundDevices from the stored lock-in ids for both sides. Returns true when at
        /// least one side has a stored id.
        /// </summary>
        bool FillFoundDevicesList()
        {
            foundDevices.Clear();
            AddBLEDeviceToFoundDevicesList(hearingSystemLive.HILeft);
            AddBLEDeviceToFoundDevicesList(hearingSystemLive.HIRight);
            return foundDevices.Count > 0;
        }

        /// <summary>
        /// A side with a stored id gets a BLE device created from that Guid. Its instrument shows
        /// 0.01 progress and a state mapped from the device's BLE state, so the UI shows it as in
        /// progress. A side without an id is marked NotUsed. A stored id that is not a valid Guid
        /// makes Guid.Parse throw a FormatException.
        /// </summary>
        void AddBLEDeviceToFoundDevicesList(IHearingInstrument instrument)
        {
            var hiInstance = instrument as HearingInstrument;
            string lockInInstrument = instrument.Side == HearingInstrumentSide.Left ?
                persistenceManager.LockInLeftInstrument() :
                persistenceManager.LockInRightInstrument();
            if (!string.IsNullOrEmpty(lockInInstrument))
            {
                var p = bleManager.CreateDevice(Guid.Parse(lockInInstrument));
                foundDevices.Add(p);
                hiInstance.ConnectingProgress = 0.01;
                hiInstance.State = p.State.HIState();
            }
            else
            {
                hiInstance.State = HearingInstrumentState.NotUsed;
            }
        }

        /// <summary>
        /// Starts or restarts reconnection to known instruments. It returns early in demo mode,
        /// with no locked-in instruments, or when BLE is powered off. The new token source is
        /// installed before the old one is cancelled, so the old run stops while this run waits on
        /// discoverLock with a fresh token. A cancel during that wait throws
        /// OperationCanceledException, which the outer catch absorbs.
        /// </summary>
        public async void StartPoll()
        {
            if (hearingModel.DemoMode || !persistenceManager.AnyLockedInInstruments() || bleManager.State == BLEState.PoweredOff)
                return;
            try
            {
                var current = cancelPollSource;
                cancelPollSource = new CancellationTokenSource();
                current?.Cancel();
                using (await discoverLock.LockAsync(cancelPollSource.Token))
                {
                    firstLaunch = false;

                    // OS-pairing mode: the system shape follows the pairing provider and the
                    // devices come from polling. If a device without a bond shows up,
                    // PollForConnectedInstruments throws DiscoverNewHearingSystemException and a
                    // full discovery runs with the current seeds.
                    if (!persistenceManager.UsesLockedInInstrument())
                    {
                        try
                        {
                            AdjustSystemBasedOnPairingProvider();
                            await PollForConnectedInstruments(cancelPollSource.Token);
                        }
                        catch (DiscoverNewHearingSystemException)
                        {
                            // The discovery task is not awaited here. TriggerDiscovery creates its
                            // own token source and waits on discoverLock, which this method still
                            // holds until the using block ends.
                            var _ = TriggerDiscovery(seedDeviceLeft, seedDeviceRight);
                        }
                        catch (Exception ex)
                        {
                            
                        }
                    }
                    else
                    {
                        // Locked-in mode: each stored device is connected in parallel with its
                        // state handler running. If nothing is stored, the idle status becomes
                        // OkCompleteSystem.
                        if (FillFoundDevicesList())
                        {
                            var tasks = new List<Task>();
                            try
                            {
                                foreach (var instrument in foundDevices)
                                {
                                    tasks.Add(ConnectToDevice(instrument, cancelPollSource.Token, runHandler: true));
                                }
                                await Task.WhenAll(tasks.ToArray());
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        else
                        {
                            SetStates(ConnectionManagerDiscoverState.Undecided, ConnectionManagerDiscoverIdleStatus.OkCompleteSystem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clearing cancelPollSource before cancelling does two things.
        /// Platform_OnConnectionStateChanged starts ignoring events, and ResumeDiscovery can tell
        /// that no poll is running. The returned task disconnects every device in connectedDevice.
        /// </summary>
        Task EndPoll()
        {
            try
            {
                var current = cancelPollSource;
                cancelPollSource = null;
                current?.Cancel();
                return CleanUpCurrentConnectionState();
            }
            catch
            {
                return Task.FromResult<object>(null);
            }
        }

        /// <summary>
        /// Number of instruments expected in the system. PollForConnectedInstruments and
        /// DiscoverHearingSystem compare device counts against it, and CalculateDiscoveryProgress
        /// divides by it.
        /// </summary>
        int devicesToFind;
        /// <summary>
        /// Seeds from the last seeded TriggerDiscovery. StartPoll passes them back when a new
        /// hearing system has to be discovered.
        /// </summary>
        Guid? seedDeviceLeft = null;
        Guid? seedDeviceRight = null;
        List<IBLEDevice> foundDevices = new List<IBLEDevice>();
        /// <summary>
        /// Every device ConnectToDevice has started on, added before the connect succeeds. Its
        /// Count therefore measures started attempts, and EndPoll and Reset disconnect everything
        /// in it.
        /// </summary>
        List<IBLEDevice> connectedDevice = new List<IBLEDevice>();
        Stack<IBLEDevice> devicesToConnect = new Stack<IBLEDevice>();
        /// <summary>
        /// One platform per connected device. ConnectToDevice uses it to skip creating a second
        /// platform after a reconnect and returns from it.
        /// </summary>
        Dictionary<IBLEDevice, IHIPlatform> cachedPlatforms = new Dictionary<IBLEDevice, IHIPlatform>();
        CancellationTokenSource cancelPollSource = null;
        /// <summary>
        /// Cleared by the first StartPoll or TriggerDiscovery. Until then AppStateChanged starts
        /// polling on foreground even when background disconnects are off.
        /// </summary>
        bool firstLaunch = true;
        bool haveTriggerAlreadyBeenTriggered = false;



        /// <summary>
        /// Starts from the pairing configuration's device count and removes one slot when a bimodal
        /// side is stored, because that side is not polled. Example: a count of 2 with
        /// BimodalSide.Left stored gives devicesToFind = 1.
        /// </summary>
        void CalculateDevicesToFind()
        {
            devicesToFind = pairingProvider.Configuration.DeviceCount();
            if (devicesToFind != 0 && persistenceManager.BimodalLockedIn() != BimodalSide.None)
            {
                --devicesToFind;
            }
        }

        DateTime started;
        bool inDiscovery = false;

        /// <summary>
        /// Polls OS-retrieved devices that expose GNService. The delay between polls grows 10, 50,
        /// 250 and then stays at 500 ms. Outside the pairing flow, each new device is connected in
        /// the background as soon as it is seen, and polling stops once that many connects have
        /// started. In the pairing flow nothing is connected until enough devices are seen. Then
        /// all are connected first and their states are handled together with check set to true.
        /// </summary>
        async Task PollForConnectedInstruments(CancellationToken cancellation)
        {
            this.Log("PollForConnectedInstruments");
            if (pairingProvider.Configuration != PairingConfiguration.None)
            {
                started = DateTime.Now;
                devicesToConnect.Clear();
                foundDevices.Clear();
                connectedDevice.Clear();
                bool isInPairingFlow = !persistenceManager.EntryFlowCompleted();
                CalculateDevicesToFind();

                this.Log($"Devices to find {devicesToFind}");

                int DelayBeforeNextPoll = 10;
                while (!cancellation.IsCancellationRequested)
                {
                    var devices = await bleManager.RetrieveDevices(new List<Guid> { GNConstants.GNService });
                    if (cancellation.IsCancellationRequested) return;
                    // The delay is still 10 only on the first pass, so the bond check runs once.
                    // Any retrieved device without stored or session bond information means an
                    // unknown system, and this ends polling with
                    // DiscoverNewHearingSystemException.
                    if (DelayBeforeNextPoll == 10)
                    {
                        if (devices.Any(d => GetTrustedBondInformation(d.UUID) == null))
                            throw new DiscoverNewHearingSystemException();
                    }

                    foreach (var device in devices)
                    {
                        if (!foundDevices.Contains(device))
                        {
                            this.Log($"Found Device {device.UUID}");
                            foundDevices.Add(device);
                            if (!isInPairingFlow)
                            {
                                var _ = ConnectToDevice(device, cancellation, true);
                            }
                        }
                    }

                    // we don't connect...
                    if (isInPairingFlow && foundDevices.Count >= devicesToFind)
                    {
                        break;
                    }

                    if (connectedDevice.Count >= devicesToFind)
                    {
                        break;
                    }

                    this.Log($"Still polling for {devicesToFind - connectedDevice.Count} devices");
                    await Task.Delay(DelayBeforeNextPoll, cancellation);
                    // Example: 10 becomes 50, then 250, then min(500, 1250) = 500, which stays the
                    // limit.
                    DelayBeforeNextPoll = Math.Min(500, 5 * DelayBeforeNextPoll);
                }
                this.Log("Poll completed");
                if (isInPairingFlow)
                {
                    // Connecting without the handler only creates the platforms. The handlers then
                    // run on all platforms together, so HandlePlatformState sees every pending
                    // platform in hiPlatformsToBeAttached.
                    var platforms = await Task.WhenAll(foundDevices.Select(d => ConnectToDevice(d, cancellation, runHandler: false)));
                    await Task.WhenAll(platforms.Select(platform => HandlePlatformState(platform, platform.State, check: true, cancellationToken: cancellation)));
                }
            }
        }

        /// <summary>
        /// Progress is the sum of each bound instrument's ConnectingProgress divided by
        /// devicesToFind. Example: two expected, left at 1.0 and right at 0.5, gives 0.75. With
        /// devicesToFind at 0 the result is infinite or NaN, and the DiscoverProgress setter
        /// ignores both.
        /// </summary>
        void CalculateDiscoveryProgress()
        {
            double discoverProgress = 0;
            foreach (var binding in hiPlatformBindings)
            {
                if (binding.HearingInstrument != null)
                    discoverProgress += binding.HearingInstrument.ConnectingProgress / devicesToFind;
            }
            this.DiscoverProgress =  discoverProgress;
        }

        /// <summary>
        /// Once the summed progress reaches 1.0, discovery is Idle with a complete system, and the
        /// instrument that reported last is marked Connected.
        /// </summary>
        void HearingInstrument_ConnectionProgressChanged(IHearingInstrument instrument)
        {
            CalculateDiscoveryProgress();
            if (DiscoverProgress >= 1.0)
            {
                SetStates(ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.OkCompleteSystem);
                (instrument as HearingInstrument).State = HearingInstrumentState.Connected;
            }
        }


        /// <summary>
        /// Attaches a platform only once; a binding already in the list means it is attached. It
        /// reads GNLeftRight to decide the side, stores the device UUID as that side's lock-in, and
        /// binds the matching live instrument. Bond information is saved afterwards, so the next
        /// PollForConnectedInstruments finds bond info for this device and does not start a new
        /// discovery.
        /// </summary>
        async Task AttachPlatformToSystem(IHIPlatform platform, CancellationToken cancellationToken)
        {
            var binding = hiPlatformBindings.SingleOrDefault(e => e.HIPlatform == platform) as HIPlatformFastBinding;
            if (binding == null)
            {
                SetStates(ConnectionManagerDiscoverState.DiscoverKnownHIs, DiscoverIdleStatus);
                var left = await platform.Get<GNLeftRight>();
                await left.Read();
                if (left.IsLeftSide)
                    persistenceManager.LockInLeftInstrument(platform.Device.UUID.ToString());
                else
                    persistenceManager.LockInRightInstrument(platform.Device.UUID.ToString());

                this.Log($"{platform.Device.UUID} attaching to system");
                var hearingInstrument = (left.IsLeftSide ? hearingModel.LiveHearingSystem.HILeft : hearingModel.LiveHearingSystem.HIRight) as HearingInstrument;
                var hiPlatformBinding = new HIPlatformFastBinding();
                CalculateDiscoveryProgress();
                hearingInstrument.ConnectionProgressChanged += HearingInstrument_ConnectionProgressChanged;
                // EntryFlowCompleted is set to true before attaching. The previous value is put
                // back when the attach is cancelled or the product check aborts.
                var currentEntryFlowState = persistenceManager.EntryFlowCompleted();
                try
                {
                    hiPlatformBindings.Add(hiPlatformBinding);
                    hearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
                    hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.Supported;
                    persistenceManager.EntryFlowCompleted(true);
                    await hiPlatformBinding.AttachHearingInstrumentToHIPlatform(hearingInstrument, platform, true, "", "", GetTrustedBondInformation(platform.Device.UUID));
                    if (cancellationToken.IsCancellationRequested)
                    {
                        persistenceManager.EntryFlowCompleted(currentEntryFlowState);
                        return;
                    }
                }
                catch (DiscoveryAbortedProductInformationException exx)
                {
                    persistenceManager.EntryFlowCompleted(currentEntryFlowState);
                    hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.NotSupported;
                    // TerminateDiscovery always throws TerminateDiscoveryException, so in this
                    // case the bond information below is not saved.
                    TerminateDiscovery(platform.Device, ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs);
                }

                // Interface types ordered below GNJerseyCic get a bond record built from 0 and an
                // empty byte array. Newer types store the platform's current bond, if it has one.
                if (platform.InterfaceType < HIInterfaceType.GNJerseyCic)
                {
                    deviceStorage.SaveTrustedBondInformation(platform.Device, new TrustedBondInformation(0, new byte[] { }));
                }
                else if (platform.CurrentTrustedBondInformation != null)
                {
                    deviceStorage.SaveTrustedBondInformation(platform.Device, platform.CurrentTrustedBondInformation.Value);
                }
                this.Log("Binding is attached");
            }
        }

        /// <summary>
        /// Older platforms: the product id characteristic is read and turned into a string name.
        /// </summary>
        async Task<ProductInformation> GetProductInformationFromP4P5(IHIPlatform platform)
        {
            var deviceName = await platform.Get<GNDevInfoProductID>();
            await deviceName.Read();
            string deviceNameDescription = BLE.HI.StringProperty.GetStringFromBytes(deviceName.Data);
            return new ProductInformation(deviceNameDescription);
        }

        /// <summary>
        /// Newer platforms: brand id and device id are read in one call. Byte 0 of the brand
        /// property is the brand and byte 1 is the receiver configuration. Values not defined in
        /// the enums fall back to Brand.Undecided and LeftAndRightAlignedConfiguration.
        /// BleIdentifier then builds the name from the device id and brand.
        /// </summary>
        async Task<ProductInformation> GetProductInformationFromP6AndD(IHIPlatform platform)
        {
            var brandIdProperty = await platform.Get<GNDevInfoBrandID>();
            var deviceId = await platform.Get<GNDevInfoDeviceID>();
            await platform.Read(new IHIProperty[] { brandIdProperty, deviceId }, null);
            byte brandId = brandIdProperty.Data[0];
            byte receiverConfiguration = brandIdProperty.Data[1];
            Brand brand = Brand.Undecided;
            if (Enum.IsDefined(typeof(Brand), brandId))
            {
                brand = (Brand)Enum.ToObject(typeof(Brand), brandId);
            }
            DeviceConfiguration deviceConfiguration = DeviceConfiguration.LeftAndRightAlignedConfiguration;
            if (Enum.IsDefined(typeof(DeviceConfiguration), receiverConfiguration))
            {
                deviceConfiguration = (DeviceConfiguration)Enum.ToObject(typeof(DeviceConfiguration), receiverConfiguration);
            }
            string deviceName = new BleIdentifier((int)deviceId.GetDevInfoDeviceID(), brand)
            {
                CalibrationPowerlevel = deviceConfiguration
            }.ToDeviceNameWithBrandAndVersionInfo();
            return new ProductInformation(deviceName);
        }

        /// <summary>
        /// Picks the reader by where InterfaceType falls in the enum order relative to GNJerseyCic,
        /// the same split used when saving bond records.
        /// </summary>
        Task<ProductInformation> GetProductInformation(IHIPlatform platform)
        {
            if (platform.InterfaceType < HIInterfaceType.GNJerseyCic)
                return GetProductInformationFromP4P5(platform);
            return GetProductInformationFromP6AndD(platform);
        }

        /// <summary>
        /// Decides why an unlisted platform cannot be used, and then always ends discovery through
        /// TerminateDiscovery, which throws. If the checker supports native-brand instruments and
        /// either no brand is configured or the product brand matches it, the status is
        /// OnlySupportedByOtherApp. Every other case gives NotSupported. When reading product
        /// information fails with a BLEDeviceException, the status is left unchanged but discovery
        /// still ends.
        /// </summary>
        async Task CheckBrand(IHIPlatform platform)
        {
            try
            {
                HearingSystemSupportedStatus oknok;
                if (HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.IsNativeBrandHIsSupported)
                {
                    if (HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationBrand != ProductInformationBrand.None)
                    {
                        var brand = await GetProductInformation(platform);
                        if (brand.Brand == HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationBrand)
                            oknok = HearingSystemSupportedStatus.OnlySupportedByOtherApp;
                        else
                            oknok = HearingSystemSupportedStatus.NotSupported;
                    }
                    else
                    {
                        oknok = HearingSystemSupportedStatus.OnlySupportedByOtherApp;
                    }
                }
                else  // unusual case but you never know
                {
                    oknok = HearingSystemSupportedStatus.NotSupported;
                }

                hearingSystemDescriptor.HearingSystemSupportedStatus = oknok;
            }
            catch (BLEDeviceException)
            {
            }

            TerminateDiscovery(platform.Device, ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs);
        }

        /// <summary>
        /// A platform is checked when it is attached or its interface type is not GNJerseyCic. It
        /// counts as supported when the interface type's name equals the name of an entry in the
        /// checker's platform list. Otherwise CheckBrand ends discovery.
        /// </summary>
        async Task CheckIfInstrumentPlatformAreSupported(IHIPlatform platform)
        {
            var prodinfos = HearingInstrumentCheckerData.ProductInformationPlatform;
            string platforms = platform.InterfaceType.ToString();

            if (platform.State == HIPlatformConnectionState.Attached || platform.InterfaceType != HIInterfaceType.GNJerseyCic)
            {
                if (!prodinfos.Any(e => e.ToString() == platforms))
                {
                    await CheckBrand(platform);
                }
            }
        }

        /// <summary>
        /// Ends discovery with the given state. It resets the descriptor and connections, clears
        /// the entry flow, lock-ins and stored bonds, and marks every instrument NotUsed. It always
        /// throws TerminateDiscoveryException. TriggerDiscovery catches that exception and treats
        /// it as a normal end.
        /// </summary>
        void TerminateDiscovery(IBLEDevice device, ConnectionManagerDiscoverState state, ConnectionManagerDiscoverIdleStatus idle)
        {
            Reset(true, false);
            SetStates(state, idle);
            persistenceManager.EntryFlowCompleted(false);
            persistenceManager.ClearLockInInstruments();
            deviceStorage.ClearTrustedBondInformation();
            foreach (var instrument in hearingSystemLive.HearingInstruments)
            {
                (instrument as HearingInstrument).State = HearingInstrumentState.NotUsed;
            }

            throw new TerminateDiscoveryException("No instruments paired");
        }

        /// <summary>
        /// Runs only when paired devices are used for discovery and the OS reports no pairing. A
        /// device that still exposes the LEA service then ends discovery with FailedNoPairedHIs and
        /// both sides missing.
        /// </summary>
        async Task CheckIfShouldBePairedInOS(IBLEDevice device)
        {
            if (configurationManager.UsePairedDevicesForDiscovery)
            {
                if (pairingProvider.Configuration == PairingConfiguration.None)
                {
                    var services = await device.DiscoverServices(new List<Guid> { GNConstants.LeaService });
                    if (services.Count > 0)
                    {
                        hearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteBothSidesMissing;
                        TerminateDiscovery(device, ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs);
                    }
                }
            }
        }

        /// <summary>
        /// Connects a device and returns its platform. The BLE connect is retried with no timeout
        /// until it reports Connected or cancellation comes. A platform is created only once per
        /// device, subscribed to state and lost-trust events, and cached. With runHandler set, its
        /// state is handled straight away. Without it, the outer loop connects again, finds the
        /// cached platform and exits. A null platform, outside cancellation, throws
        /// BLEDeviceDisconnectedException.
        /// </summary>
        async Task<IHIPlatform> ConnectToDevice(IBLEDevice device, CancellationToken cancellation, bool runHandler)
        {
           
            connectedDevice.Add(device);
            while (!cancellation.IsCancellationRequested)
            {
                this.Log($"{device.UUID} Connecting");
                while (!cancellation.IsCancellationRequested && (await device.Connect(timeout: -1, autoConnect: false) != BLEDeviceState.Connected)) ;
                this.Log($"{device.UUID} Connected");
                if (cachedPlatforms.ContainsKey(device))
                {
                    break;
                }
                else if (!cancellation.IsCancellationRequested)
                {
                    var platform = await platformDeviceManager.Connect(device);
                    if (platform != null && !cancellation.IsCancellationRequested)
                    {
                        this.Log($"{device.UUID} Got platform {platform.InterfaceType}");
                        hiPlatformsToBeAttached.Add(platform);
                        platform.OnConnectionStateChanged += Platform_OnConnectionStateChanged;
                        platform.OnLostTrustedConnection += Platform_OnLostTrustedConnection;
                        cachedPlatforms.Add(device, platform);
                        if (runHandler)
                        {
                            await HandlePlatformState(platform, platform.State, check: false, cancellationToken: cancellation);
                            break;
                        }
                    }
                    else if (!cancellation.IsCancellationRequested)
                    {
                        throw new BLEDeviceDisconnectedException(device);
                    }
                }
            }
            return cachedPlatforms[device];
        }

        /// <summary>
        /// Ends polling and, after a 10 second wait, restarts it if nothing else took care of the
        /// flag in between and the app may hold connections now.
        /// </summary>
        async void Platform_OnLostTrustedConnection(IHIPlatform platform)
        {
            await EndPoll();
            establistWhenInForegroundNextTime = true;
            await Task.Delay(TimeSpan.FromSeconds(10));
            if (establistWhenInForegroundNextTime)
            {
                establistWhenInForegroundNextTime = false;
                if (AppIsActive || !configurationManager.DisconnectWhenGoingToBackground)
                    StartPoll();
            }
        }

        /// <summary>
        /// Events after EndPoll are dropped, because cancelPollSource is then null. Otherwise the
        /// new state goes through HandlePlatformState with the current poll token, and the returned
        /// task is not awaited.
        /// </summary>
        void Platform_OnConnectionStateChanged(IHIPlatform platform, HIPlatformConnectionState state)
        {
            if (cancelPollSource == null)
                return;
            try
            {
                var _ = HandlePlatformState(platform, state, check: false, cancellationToken: cancelPollSource.Token);
            }
            catch (Exception e)
            {
                // disconnected or whatever
                this.Log($"Unhandled exception in connection state changed {e.StackTrace}");
            }
        }

        /// <summary>
        /// Bond information comes from the session map first and from device storage second. No
        /// stored bond returns false without contacting the platform.
        /// </summary>
        async Task<bool> EstablishTrustedBond(IHIPlatform platform, CancellationToken cancellationToken)
        {
            var trustedBondInformation = GetTrustedBondInformation(platform.Device.UUID);
            
            if (trustedBondInformation != null)
            {
                // This retries without limit on write errors. A rejected stored bond returns false
                // so the caller creates a new one. Cancellation reports success so the caller does
                // not go on to create a new bond.
                for (; ; )
                {
                    try
                    {
                        if (cancellationToken.IsCancellationRequested) return true;
                        await platform.EstablishTrustedBond(trustedBondInformation.Value);
                        return true;
                    }
                    catch (SharedIndexNotSupported)
                    {
                        return false;
                    }
                    catch (AuthException)
                    {
                        return false;
                    }
                    catch (BLEDeviceWriteException)
                    {
                        continue;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Starts a new bond by boot and announces it through TrustedBondRequired and the
        /// NotTrustedConnected phase. The loop watches the poll source captured on entry, while
        /// each create call is skipped once the given token is cancelled. Disconnects, rejected
        /// auth and other BLE errors share one budget of 5 retries. Example: two disconnects and
        /// three auth rejections rethrow on the fifth failure.
        /// </summary>
        private async Task CreateTrustedBond(IHIPlatform platform, CancellationToken cancellationToken)
        {
            var current = cancelPollSource;

            HearingSystemDescriptor.TrustedBondRequired = true;
            hearingSystemDescriptor.IsRechargeableSupported = await GetIsRechargeable(platform);
            HearingSystemDescriptor.TrustedBondMethod = HIPlatformTrustedBondMethod.ExplicitBoot;
            TrustedBondPhase = ConnectionManagerTrustedBondPhase.NotTrustedConnected;
            // The rechargeable flag is read before this event fires, so handlers see the
            // descriptor filled in.
            TrustedBondRequired?.Invoke();

            int retry = 5;

            while (!current.IsCancellationRequested)
            {
                try
                {
                    if (!cancellationToken.IsCancellationRequested)
                        nonPersistentTrustedBondInformation.Add(platform.Device.UUID, await platform.CreateTrustedBondUsingBoot());
                }
                catch (BLEDeviceDisconnectedException)
                {
                    if (current.IsCancellationRequested)
                    {
                        break;
                    }
                    if (--retry == 0)
                        throw;
                    continue; // retry creating the bond if we get disconnected
                }
                catch (TrustedBondTimeoutException e)
                {
                    // A timeout in a live run cancels that run, resets connections, and reports
                    // FailedTimeout before rethrowing. HandleTriggerException keeps FailedTimeout
                    // because the idle status is no longer NotIdle. If the run was already
                    // cancelled, continue goes back to the loop condition, which then exits.
                    if (!current.IsCancellationRequested)
                    {
                        current.Cancel();
                        Reset(false, false);
                        SetStates(ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedTimeout);
                        throw;
                    }
                    continue;
                }
                catch (AuthNotAccepted)
                {
                    if (--retry == 0)
                        throw;
                    continue;
                }
                catch (BLEDeviceException)
                {
                    if (--retry == 0)
                        throw;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// With check set, it first tests the OS-pairing requirement and then platform support. BLE
        /// errors are rethrown only while the token is live, so a drop caused by cancellation ends
        /// quietly.
        /// </summary>
        private async Task ValidateInstrument(IHIPlatform platform, CancellationToken cancelToken, bool check)
        {
            try
            {
                if (check)
                {
                    await CheckIfShouldBePairedInOS(platform.Device);
                }
                await CheckIfInstrumentPlatformAreSupported(platform);
            }
            catch (BLEDeviceException)
            {
                if (!cancelToken.IsCancellationRequested)
                    throw;
            }
        }

        /// <summary>
        /// Moves a platform along its connection states. GettingProperties outside bond creation
        /// tries the stored bond and, if that fails, validates the instrument and creates a new
        /// bond. Attached validates and attaches to the system. Disconnected outside bond creation
        /// reports FailedHIsDisconnected and throws. After that, the platform's current State, not
        /// the passed one, sets the public bond phase.
        /// </summary>
        async Task HandlePlatformState(IHIPlatform platform, HIPlatformConnectionState state, bool check, CancellationToken cancellationToken)
        {

            this.Log($"{platform.Device.UUID} Start Platform State Change {platform.State} in trusted bond {platform.InTrustedBondCreation} {TrustedBondPhase}");

            if (state == HIPlatformConnectionState.GettingProperties && !platform.InTrustedBondCreation)
            {
                if (! await EstablishTrustedBond(platform, cancellationToken))
                {
                    await ValidateInstrument(platform, cancellationToken, check);
                    await CreateTrustedBond(platform, cancellationToken);
                }
            }
            else if (state == HIPlatformConnectionState.Attached)
            {
                await ValidateInstrument(platform, cancellationToken, check);

                // The phase becomes TrustedConnected only when every platform created since Reset
                // is attached. With one attached and one still connecting, the phase stays as it
                // was.
                if (!hiPlatformsToBeAttached.Any(e => e.State != HIPlatformConnectionState.Attached))
                    TrustedBondPhase = ConnectionManagerTrustedBondPhase.TrustedConnected;
                await AttachPlatformToSystem(platform, cancellationToken);
            }
            else if (state == HIPlatformConnectionState.Disconnected && !platform.InTrustedBondCreation)
            {
                SetStates(DiscoverState, ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected);
                throw new BLEDeviceDisconnectedException(platform.Device);
            }
            else
            {
                // When some pending platform is neither booting nor attached, but another is
                // waiting for boot, the phase is left alone. This keeps WaitingForBoot from being
                // overwritten while the other side catches up.
                if (!hiPlatformsToBeAttached.All(p => p.State == HIPlatformConnectionState.WaitingForBootToComplete || p.State == HIPlatformConnectionState.Attached))
                {
                    if (hiPlatformsToBeAttached.Any(p => p.State == HIPlatformConnectionState.WaitingForBootToComplete))
                    {
                        this.Log($"{platform.Device.UUID} Leaving in state {platform.State} {TrustedBondPhase}");
                        return;
                    }
                }
            }

            switch (platform.State)
            {
                case HIPlatformConnectionState.Disconnected:
                case HIPlatformConnectionState.Unknown:
                    // A drop during bond creation is shown as BootingDisconnected, while a plain
                    // drop resets the phase to None.
                    TrustedBondPhase = platform.InTrustedBondCreation ? ConnectionManagerTrustedBondPhase.BootingDisconnected : ConnectionManagerTrustedBondPhase.None;
                    break;
                case HIPlatformConnectionState.GettingProperties:
                    TrustedBondPhase = platform.InTrustedBondCreation ? ConnectionManagerTrustedBondPhase.BootingNotTrustedConnected : ConnectionManagerTrustedBondPhase.Connecting;
                    break;
                case HIPlatformConnectionState.Connected:
                    TrustedBondPhase = ConnectionManagerTrustedBondPhase.StartingTrustedBond;
                    break;
                case HIPlatformConnectionState.WaitingForBootToComplete:
                    TrustedBondPhase = ConnectionManagerTrustedBondPhase.WaitingForBoot;
                    break;
                case HIPlatformConnectionState.Connecting:
                    TrustedBondPhase = ConnectionManagerTrustedBondPhase.Connecting;
                    break;
                case HIPlatformConnectionState.Attaching:
                    TrustedBondPhase = ConnectionManagerTrustedBondPhase.Connecting;
                    break;
                case HIPlatformConnectionState.Attached:
                    if (!hiPlatformsToBeAttached.Any(e => e.State != HIPlatformConnectionState.Attached))
                        TrustedBondPhase = ConnectionManagerTrustedBondPhase.TrustedConnected;
                    break;
            }
            this.Log($"{platform.Device.UUID} End Platform State Change {platform.State} {TrustedBondPhase}");
        }

        /// <summary>
        /// Disconnects every device whose connect was started, after clearing the found and pending
        /// lists. EndPoll relies on this.
        /// </summary>
        async Task CleanUpCurrentConnectionState()
        {
            devicesToConnect.Clear();
            foundDevices.Clear();
            await Task.WhenAll(connectedDevice.Select(d => d.Disconnect()));
            connectedDevice.Clear();
        }

        /// <summary>
        /// While BLE is not powered on, every idle status is replaced by FailedBluetoothOff.
        /// DiscoverStateChanged fires on every call, also when nothing changed.
        /// </summary>
        internal void SetStates(ConnectionManagerDiscoverState ds, ConnectionManagerDiscoverIdleStatus dis)
        {
            var newDiscoverState = ds;
            var newdiscoverIdleStatus = bleManager.State == BLEState.PoweredOn ? dis : ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff;
            if (newDiscoverState != discoverState || newdiscoverIdleStatus != discoverIdleStatus)
            {
                discoverState = ds;
                discoverIdleStatus = newdiscoverIdleStatus;
            }
            DiscoverStateChanged?.Invoke(DiscoverState, DiscoverIdleStatus);
        }

        public ConnectionManagerDiscoverState DiscoverState
        {
            get
            {
                return discoverState;
            }
        }

        public ConnectionManagerDiscoverIdleStatus DiscoverIdleStatus
        {
            get
            {
                return discoverIdleStatus;
            }
        }

        /// <summary>
        /// Changes of 0.01 or less, and infinite values, are dropped without an event. Example:
        /// going from 0.50 to 0.505 keeps 0.50.
        /// </summary>
        public double DiscoverProgress
        {
            get
            {
                return discoverProgress;
            }
            private set
            {
                if (Math.Abs(value - discoverProgress) > 0.01 && !double.IsInfinity(value))
                {
                    discoverProgress = value;
                    DiscoverProgressChanged?.Invoke(DiscoverProgress);
                }
            }
        }

        public HearingSystemDescriptor HearingSystemDescriptor
        {
            get
            {
                return hearingSystemDescriptor;
            }
        }

        /// <summary>
        /// TrustedBondPhaseChanged fires only when the value really changes.
        /// </summary>
        public ConnectionManagerTrustedBondPhase TrustedBondPhase
        {
            get
            {
                return trustedBondPhase;
            }
            internal set
            {
                if (value != trustedBondPhase)
                {
                    trustedBondPhase = value;
                    TrustedBondPhaseChanged?.Invoke(TrustedBondPhase);
                }
            }
        }

        /// <summary>
        /// Returns false until Initialize has set the pairing provider.
        /// </summary>
        public bool AnyHearingInstrumentsPairedAtOSLevel()
        {
            if (pairingProvider != null)
                return pairingProvider.Configuration != PairingConfiguration.None;
            return false;
        }

        public bool DiscoverySuspended()
        {
            return discoverySuspended;
        }

        /// <summary>
        /// EndPoll clears cancelPollSource, which is the condition ResumeDiscovery checks before
        /// restarting.
        /// </summary>
        public void SuspendDiscovery()
        {
            EndPoll();
        }

        public void ResumeDiscovery()
        {
            // Restarts only the poll that SuspendDiscovery ended (EndPoll clears the source); a
            // running poll or discovery is left alone.
            if (cancelPollSource == null && bleManager.State == BLEState.PoweredOn && persistenceManager.EntryFlowCompleted()
                && (!configurationManager.DisconnectWhenGoingToBackground || AppIsActive))
                StartPoll();
        }

        /// <summary>
        /// Drops the bonds created in this session. If a discovery is running, it cancels it and
        /// waits for a reset before starting a new discovery.
        /// </summary>
        public async void TriggerDiscoveryAttempt(bool retryIfNoPairedHIsFound = false, Guid? seededDeviceIdLeft = null, Guid? seededDeviceIdRight = null)
        {
            nonPersistentTrustedBondInformation.Clear();
            if (inDiscovery)
            {
                var current = cancelPollSource;
                cancelPollSource = null;
                current?.Cancel();
                await Reset(false, true);
            }
            await TriggerDiscovery(seededDeviceIdLeft, seededDeviceIdRight);
        }


        /// <summary>
        /// Runs a first-time discovery under discoverLock. The new token source replaces the old
        /// one before the wait, so a running poll or discovery is cancelled and gives up the lock.
        /// Any earlier lock-ins and entry-flow completion are erased first. Without seeds it relies
        /// on OS pairing. With seeds it connects exactly the given device ids and locks them in.
        /// Success marks the system Supported and completes the entry flow.
        /// </summary>
        public async Task TriggerDiscovery(Guid? seededDeviceIdLeft = null, Guid? seededDeviceIdRight = null)
        {
            if (hearingModel.DemoMode) return;

            var current = cancelPollSource;
            cancelPollSource = new CancellationTokenSource();
            var cancelToken = cancelPollSource;

            inDiscovery = true;
            try
            {
                if (current != null && !current.IsCancellationRequested)
                    current?.Cancel();
                using (await discoverLock.LockAsync(cancelToken.Token))
                {
                    hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.Undecided;
                    firstLaunch = false;
                    persistenceManager.EntryFlowCompleted(false);
                    persistenceManager.ClearLockInInstruments();
                    // Awaiting the full reset empties the collections before any device is
                    // connected for this discovery.
                    await Reset(true, true);

                    if (seededDeviceIdLeft == null && seededDeviceIdRight == null)
                    {
                        seedDeviceLeft = null;
                        seedDeviceRight = null;
                        persistenceManager.UsesLockedInInstrument(false);
                        if (bleManager.State == BLEState.PoweredOn)
                        {
                            if (pairingProvider != null)
                            {
                                if (pairingProvider.Configuration == PairingConfiguration.None)
                                {
                                    // Without OS pairing there is nothing to discover, so the run
                                    // stops as FailedNoPairedHIs.
                                    SetStates(ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedNoPairedHIs);
                                    return;
                                }
                                try
                                {
                                    SetStates(ConnectionManagerDiscoverState.DiscoverUnknownHIs, DiscoverIdleStatus);
                                    await DiscoverHearingSystem(cancelToken.Token);
                                    if (!cancelToken.IsCancellationRequested)
                                    {
                                        hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.Supported;
                                        persistenceManager.EntryFlowCompleted(true);
                                    }
                                }
                                catch (DiscoverNewHearingSystemException)
                                {
                                    //this is ok!
                                }
                                catch (TerminateDiscoveryException)
                                {
                                    //this is ok!
                                }
                                catch (Exception ex)
                                {
                                    HandleTriggerException(ex, cancelToken);
                                }
                            }
                            else
                            {
                                throw new Exception("Cannot call TriggerDiscoveryAttempt with no seed and without pairing provider");
                            }
                        }
                        else
                        {
                            SetStates(ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedBluetoothOff);
                        }
                    }
                    else
                    {
                        seedDeviceLeft = seededDeviceIdLeft;
                        seedDeviceRight = seededDeviceIdRight;

                        persistenceManager.UsesLockedInInstrument(true);
                        foundDevices.Clear();
                        if (seededDeviceIdLeft != null)
                        {
                            foundDevices.Add(bleManager.CreateDevice(seededDeviceIdLeft.Value));
                            persistenceManager.LockInLeftInstrument(seededDeviceIdLeft.Value.ToString());
                        }
                        if (seededDeviceIdRight != null)
                        {
                            foundDevices.Add(bleManager.CreateDevice(seededDeviceIdRight.Value));
                            persistenceManager.LockInRightInstrument(seededDeviceIdRight.Value.ToString());
                        }

                        // The system shape follows the seeds. Two seeds give Binaural, and one
                        // seed gives Monaural on that seed's side. Example: only a right seed
                        // gives devicesToFind = 1 and MonauralRight.
                        devicesToFind = foundDevices.Count();
                        HearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
                        if (devicesToFind == 2)
                            HearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.Binaural;
                        else if (seededDeviceIdLeft != null)
                            HearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralLeft;
                        else
                            HearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralRight;
                       

                        var tasks = new List<Task<IHIPlatform>>();
                        try
                        {
                            foreach (var instrument in foundDevices)
                            {
                                SetStates(ConnectionManagerDiscoverState.DiscoverUnknownHIs, DiscoverIdleStatus);
                                tasks.Add(ConnectToDevice(instrument, cancelToken.Token, false));
                            }
                            // All platforms are created before any state handler runs, so each
                            // handler sees every seeded platform in hiPlatformsToBeAttached.
                            var platforms = await Task.WhenAll(tasks);
                            if (!cancelToken.IsCancellationRequested)
                            {
                                await Task.WhenAll(platforms.Select(platform => HandlePlatformState(platform, platform.State, check: true, cancellationToken: cancelPollSource.Token)));
                            }
                            if (!cancelToken.IsCancellationRequested)
                            {
                                hearingSystemDescriptor.HearingSystemSupportedStatus = HearingSystemSupportedStatus.Supported;
                                persistenceManager.EntryFlowCompleted(true);
                            }
                        }
                        catch (TerminateDiscoveryException)
                        {
                            //this is ok!
                            persistenceManager.ClearLockInInstruments();
                        }
                        catch (Exception ex)
                        {
                            persistenceManager.ClearLockInInstruments();
                            HandleTriggerException(ex, cancelToken);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HandleTriggerException(e, cancelToken);
            }
            inDiscovery = false;
        }

        /// <summary>
        /// Does nothing when the token was already cancelled, so a run replaced by a newer one does
        /// not overwrite that run's state. Otherwise it stops the run, resets connections without
        /// touching the descriptor, and clears cancelPollSource. It reports FailedUnexpectedError
        /// only when no failure status was set earlier.
        /// </summary>
        void HandleTriggerException(Exception ex, CancellationTokenSource token)
        {
            if (!token.IsCancellationRequested)
            {
                token.Cancel();
                Reset(false, false);
                cancelPollSource = null;
                if (DiscoverIdleStatus == ConnectionManagerDiscoverIdleStatus.NotIdle)
                {
                    SetStates(ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedUnexpectedError);
                }
                else
                {
                    SetStates(ConnectionManagerDiscoverState.Idle, DiscoverIdleStatus);
                }
            }
        }

        /// <summary>
        /// Interface types up to and including GNJerseyCic report false without reading anything,
        /// and so do BLE read errors. Newer types decode the device id with BleIdentifier and ask
        /// whether its battery size is rechargeable.
        /// </summary>
        private async Task<bool> GetIsRechargeable(IHIPlatform hiPlatform)
        {
            if (hiPlatform.InterfaceType <= HIInterfaceType.GNJerseyCic) return false;
            try
            {
                var devName = await hiPlatform.Get<GNDevInfoDeviceID>();
                await devName.Read();
                var identifier = new BleIdentifier((int)devName.GetDevInfoDeviceID());
                var isRechargeable = identifier.BatterySize.IsRechargeableBattery();
                return isRechargeable;
            }
            catch (BLEDeviceException)
            {
                return false;
            }
        }

        /// <summary>
        /// Polls devices that expose the LEA service, with the same 10, 50, 250, 500 ms backoff,
        /// until enough are found. The 15th unsuccessful poll fails with FailedHIsDisconnected,
        /// after about 10+50+250+11*500 = 5810 ms of delays plus retrieval time.
        /// </summary>
        async Task DiscoverHearingSystem(CancellationToken cancelToken)
        {
            int DelayBeforeNextPoll = 10;
            int pollCount = 0;
            CalculateDevicesToFind();

            while (!cancelToken.IsCancellationRequested)
            {
                var connectedInstruments = await bleManager.RetrieveDevices(new List<Guid> { GNConstants.LeaService });
                if (connectedInstruments.Count >= devicesToFind)
                {
                    await TiggerDiscoverPolledInstruments(connectedInstruments, cancelToken);
                    break;
                }

                pollCount++;
                if (pollCount == 15)
                {
                    SetStates(ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedHIsDisconnected);
                    throw new TerminateDiscoveryException();
                }

                await Task.Delay(DelayBeforeNextPoll, cancelToken);
                DelayBeforeNextPoll = Math.Min(500, 5 * DelayBeforeNextPoll);
            }
        }

        /// <summary>
        /// Maps the OS pairing configuration to the descriptor's system configuration and the left
        /// and right instrument states. A stored bimodal side of Left leaves only the right
        /// instrument Paired, and the reverse for Right. With no pairing, both sides become NotUsed
        /// unless a locked-in system is used together with scan discovery.
        /// </summary>
        void AdjustSystemBasedOnPairingProvider()
        {
            var hiLeft = hearingSystemLive.HILeft as HearingInstrument;
            var hiRight = hearingSystemLive.HIRight as HearingInstrument;

            if (pairingProvider.Configuration == PairingConfiguration.None)
            {
                if (!persistenceManager.UsesLockedInInstrument() || !configurationManager.UseScanForDiscovery)
                {
                    HearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteBothSidesMissing;
                    hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.None;
                    hiLeft.State = HearingInstrumentState.NotUsed;
                    hiRight.State = HearingInstrumentState.NotUsed;
                }
            }
            else if (pairingProvider.Configuration == PairingConfiguration.Both)
            {
                var bm = persistenceManager.BimodalLockedIn();
                if (bm == BimodalSide.None)
                {
                    hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.Binaural;
                    hiLeft.State = HearingInstrumentState.Paired;
                    hiRight.State = HearingInstrumentState.Paired;
                }
                else
                {
                    if (bm == BimodalSide.Left)
                    {
                        hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralRight;
                        hiLeft.State = HearingInstrumentState.NotUsed;
                        hiRight.State = HearingInstrumentState.Paired;
                    }
                    else
                    {
                        hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralLeft;
                        hiLeft.State = HearingInstrumentState.Paired;
                        hiRight.State = HearingInstrumentState.NotUsed;
                    }
                }
            }
            else if (pairingProvider.Configuration == PairingConfiguration.Left)
            {
                hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralLeft;
                hiLeft.State = HearingInstrumentState.Paired;
                hiRight.State = HearingInstrumentState.NotUsed;
            }
            else if (pairingProvider.Configuration == PairingConfiguration.Right)
            {
                hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralRight;
                hiLeft.State = HearingInstrumentState.NotUsed;
                hiRight.State = HearingInstrumentState.Paired;
            }
        }

        /// <summary>
        /// Compares devices with the LEA service against those that also expose GNService. When the
        /// counts match, the system shape comes from pairing and all devices are connected with
        /// handlers. When fewer have GNService, the first of them goes through the bimodal
        /// handling. When none have it, discovery ends as FailedUnsupportedHIs.
        /// </summary>
        async Task TiggerDiscoverPolledInstruments(List<IBLEDevice> connectedInstruments, CancellationToken cancelToken)
        {
            var gnInstruments = await bleManager.RetrieveDevices(new List<Guid> { GNConstants.GNService });
            if (gnInstruments.Count == connectedInstruments.Count)
            {
                AdjustSystemBasedOnPairingProvider();
                hearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
                await Task.WhenAll(connectedInstruments.Select(e => ConnectToDevice(e, cancelToken, true)));
            }
            else
            {
                if (gnInstruments.Count > 0)
                {
                    await HandleCochlearPairedDevices(gnInstruments[0], cancelToken);
                }
                else
                {
                    hearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteBothSidesMissing;
                    SetStates(ConnectionManagerDiscoverState.Idle, ConnectionManagerDiscoverIdleStatus.FailedUnsupportedHIs);
                }
            }
        }

        /// <summary>
        /// Handles a system where only one LEA device exposes GNService, so one slot fewer is
        /// expected. A single byte read from a characteristic of the LEA service picks the side. A
        /// value of 1 uses the right instrument and stores BimodalSide.Left. Any other value uses
        /// the left and stores BimodalSide.Right. The device is then disconnected and connected
        /// again through ConnectToDevice with its handler.
        /// </summary>
        async Task HandleCochlearPairedDevices(IBLEDevice gnDevice, CancellationToken cancelToken)
        {
            --devicesToFind;

            var hiLeft = hearingSystemLive.HILeft as HearingInstrument;
            var hiRight = hearingSystemLive.HIRight as HearingInstrument;

            // handle the paired stuff
            if (await gnDevice.Connect(timeout: -1, autoConnect: true) == BLEDeviceState.Connected)
            {
                var leaService = (await gnDevice.DiscoverServices(new List<Guid> { GNConstants.LeaService })).FirstOrDefault();
                if (leaService != null)
                {
                    var side = (await leaService.DiscoverCharacteristics(new List<Guid> { Guid.Parse("8D17AC2F-1D54-4742-A49A-EF4B20784EB3") })).FirstOrDefault();
                    await side.Read();
                    var sideData = side.Data;
                    if (sideData != null && sideData.Length == 1)
                    {
                        if (sideData[0] == 1)
                        {
                            hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralRight;
                            hiLeft.State = HearingInstrumentState.NotUsed;
                            hiRight.State = HearingInstrumentState.Paired;
                            persistenceManager.BimodalLockedIn(BimodalSide.Left);
                        }
                        else
                        {
                            hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.MonauralLeft;
                            hiLeft.State = HearingInstrumentState.Paired;
                            hiRight.State = HearingInstrumentState.NotUsed;
                            persistenceManager.BimodalLockedIn(BimodalSide.Right);
                        }
                    }
                    hearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
                }
            }
            await gnDevice.Disconnect();
            await ConnectToDevice(gnDevice, cancelToken, true);
        }

        /// <summary>
        /// Connects the device with autoConnect and creates its platform, passing the token on. A
        /// failed connect throws BLEDeviceDisconnectedException.
        /// </summary>
        async Task<IHIPlatform> CreatePlatform(IBLEDevice device, CancellationToken concelToken)
        {
            if (await device.Connect(timeout: -1, autoConnect: true) == BLEDeviceState.Connected)
            {
                return await platformDeviceManager.Connect(device, concelToken);
            }
            throw new BLEDeviceDisconnectedException(device);
        }

        /// <summary>
        /// Creates platforms for all devices in parallel. If any of them has no bond information,
        /// the descriptor and phase switch to requiring a new bond by explicit boot. Otherwise each
        /// platform is bonded with its stored bond, and a rejected one falls back to requiring a
        /// new bond.
        /// </summary>
        async Task DiscoverGNDevices(List<IBLEDevice> connectedInstruments, CancellationToken cancelToken)
        {
            var platforms = await Task.WhenAll(connectedInstruments.Select(e => CreatePlatform(e, cancelToken)));
            discoveredGNDevices = connectedInstruments;
            if (IsTrustedBondRequired(connectedInstruments))
            {
                hearingSystemDescriptor.TrustedBondRequired = true;
                hearingSystemDescriptor.TrustedBondMethod = HIPlatformTrustedBondMethod.ExplicitBoot;
                TrustedBondPhase = ConnectionManagerTrustedBondPhase.NotTrustedConnected;
            }
            else
            {
                try
                {
                    await Task.WhenAll(platforms.Select(p => p.EstablishTrustedBond(GetTrustedBondInformation(p.Device.UUID).Value)));
                    hearingSystemDescriptor.DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.Complete;
                    hearingSystemDescriptor.HearingSystemConfiguration = HearingSystemConfiguration.Binaural;
                    hearingSystemDescriptor.TrustedBondMethod = HIPlatformTrustedBondMethod.ExplicitBoot;
                    TrustedBondPhase = ConnectionManagerTrustedBondPhase.TrustedConnected;
                }
                catch (AuthException)
                {
                    hearingSystemDescriptor.TrustedBondRequired = true;
                    hearingSystemDescriptor.TrustedBondMethod = HIPlatformTrustedBondMethod.ExplicitBoot;
                    TrustedBondPhase = ConnectionManagerTrustedBondPhase.NotTrustedConnected;
                }
            }
        }

        /// <summary>
        /// True as soon as one device has neither a session bond nor a stored bond. An empty list
        /// gives false.
        /// </summary>
        bool IsTrustedBondRequired(List<IBLEDevice> connectedInstruments)
        {
            foreach (var instrument in connectedInstruments)
            {
                if (GetTrustedBondInformation(instrument.UUID) == null)
                    return true;
            }
            return false;
        }

        public bool OngoingDiscovery()
        {
            return false;
        }

        public Task DisconnectAsync()
        {
            return EndPoll();
        }

        public void ClearTrustedBondInformation()
        {
            deviceStorage.ClearTrustedBondInformation();
        }

        /// <summary>
        /// The session map takes precedence, so a bond just created by CreateTrustedBond is used
        /// before an older stored one for the same UUID.
        /// </summary>
        public TrustedBondInformation? GetTrustedBondInformation(Guid uuid)
        {
            if (nonPersistentTrustedBondInformation.ContainsKey(uuid))
                return nonPersistentTrustedBondInformation[uuid];
            return deviceStorage.GetTrustedBondInformation(uuid);
        }

        /// <summary>
        /// The instrument's UUID must parse as a Guid. SingleOrDefault returns null when no binding
        /// matches and throws when more than one does.
        /// </summary>
        public IHIPlatformBinding GetHIPlatformBindingForHI(IHearingInstrument hearingInstrument)
        {
            Guid uuid = Guid.Parse(hearingInstrument.UUID);
            return hiPlatformBindings.SingleOrDefault(e => e.HIPlatform.Device.UUID == uuid);
        }

        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }

        public Task InitiateTrustedBondUsingBootAsync()
        {
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Only boot-based bonding is offered here, so a passcode request always throws
        /// NotSupportedException.
        /// </summary>
        public Task InitiateTrustedBondUsingPasscodeAsync(string passcode)
        {
            throw new NotSupportedException();
        }

        public void AbortTrustedBond()
        {
        }

        /// <summary>
        /// Serializes StartPoll and TriggerDiscovery. Each cancels the other's token before waiting
        /// here, so a newer run gets the lock once the older one gives up.
        /// </summary>
        Nito.AsyncEx.AsyncLock discoverLock = new Nito.AsyncEx.AsyncLock();

        public bool AppIsActive { get; private set; }

        /// <summary>
        /// OnStart and OnResume pass on only a real change to active, and OnSleep only a change to
        /// inactive. OnActivate always passes it on.
        /// </summary>
        public void OnStart()
        {
            if (!AppIsActive)
            {
                AppStateChanged(true);
            }
        }

        public void OnSleep()
        {
            if (AppIsActive)
            {
                AppStateChanged(false);
            }
        }

        public void OnResume()
        {
            if (!AppIsActive)
            {
                AppStateChanged(true);
            }
        }

        public void OnActivate()
        {
            AppStateChanged(true);
        }

        /// <summary>
        /// Records foreground state. Connections are changed only when background disconnects are
        /// configured, on first launch, or when a lost connection waits for a restart. Becoming
        /// active starts polling when the entry flow is done and clears the pending restart. Going
        /// to the background ends polling only when background disconnects are configured.
        /// </summary>
        private async void AppStateChanged(bool isActive)
        {
            AppIsActive = isActive;
            if (configurationManager.DisconnectWhenGoingToBackground || firstLaunch || establistWhenInForegroundNextTime)
            {
                if (isActive)
                {
                    if (persistenceManager.EntryFlowCompleted())
                        StartPoll();
                    establistWhenInForegroundNextTime = false;
                }
                else
                {
                    if (configurationManager.DisconnectWhenGoingToBackground)
                        await EndPoll();
                }
            }
        }
    }
}
