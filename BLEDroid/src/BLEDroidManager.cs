/*
 * Wraps the Android Bluetooth stack behind IBLEManager. It reports adapter power state, runs LE
 * scans filtered by service UUID, and turns system devices into cached BLEDroidDevice wrappers.
 * The same object is the GattCallback for every connection it opens, so each callback finds its
 * device from gatt.Device through Wrap. Most callbacks repost their work to the main looper, so
 * cache and queue changes happen there. GATT operations go in through AddToQueue and move forward
 * only when a completion callback calls PopAction; a callback that skips PopAction leaves the
 * queue waiting. The cache, the queues and a single retry counter are shared by all devices.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.Lang.Reflect;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Common;
using System.Linq;
using BLE.HI;
using Android.Bluetooth.LE;

namespace BLE.Droid
{
    /// <summary>
    /// One instance serves as the GATT callback for every device, so callbacks from different
    /// devices arrive on the same overrides.
    /// </summary>
    class BLEDroidManager : BluetoothGattCallback, IBLEManager
    {
        internal Context context;
        internal BluetoothManager bluetoothManager;

        internal BluetoothAdapter bluetoothAdapter;

        /// <summary>
        /// Keyed by the Guid that DeviceToUUID derives, so Wrap hands out one wrapper per remote
        /// device. Scan results, callbacks and user code then share the same device state. Wrap
        /// adds entries and nothing in this file removes them.
        /// </summary>
        Dictionary<Guid, BLEDroidDevice> deviceCache = new Dictionary<Guid, BLEDroidDevice>();
        /// <summary>
        /// Holds one advertisement package per device, reused for every scan record from that
        /// device, so each record is parsed into the same object.
        /// </summary>
        Dictionary<Guid, BLEAdvertisementPackage> advertisementScanCache = new Dictionary<Guid, BLEAdvertisementPackage>();

        /// <summary>
        /// Non-null while a scan is active; IsScanning reads this field, and the adapter power-off
        /// path clears it.
        /// </summary>
        FoundScannedDevice foundScanCallback;
        BLEDroidScanCallback scanBack;
        /// <summary>
        /// Service filter for the current scan; a null or empty list lets every result through.
        /// </summary>
        List<Guid> scanForServices;

        internal BLEDroidManager(Context context)
        {
            this.context = context;
            // The scan callback is created before the adapter is looked up, so it exists even when
            // no adapter is found.
            CreateScanCallback();
            InitBluetoothAdapter();
        }

        void CreateScanCallback()
        {
            scanBack = new BLEDroidScanCallback(this);
        }

        public BLE.HI.PlatformOS Platform => BLE.HI.PlatformOS.Android;

        /// <summary>
        /// A null manager or adapter leaves bluetoothAdapter null and registers no receivers; State
        /// then reports PoweredOff.
        /// </summary>
        void InitBluetoothAdapter()
        {
            // The cast of a null service stays null and is handled just below.
            bluetoothManager = (BluetoothManager)context.GetSystemService(Context.BluetoothService);

            if (bluetoothManager == null)
            {
                return;
            }

            bluetoothAdapter = bluetoothManager.Adapter;

            if (bluetoothAdapter == null)
            {
                return;
            }

            // Receivers are registered only after both the manager and the adapter were found.
            RegisterBroadcastReceivers();
        }

        void RegisterBroadcastReceivers()
        {
            // Three actions share one filter and one listener; OnReceive tells them apart by
            // intent.Action.
            IntentFilter filter = new IntentFilter();
            filter.AddAction(BluetoothAdapter.ActionStateChanged);
            filter.AddAction(BluetoothAdapter.ActionConnectionStateChanged);
            filter.AddAction(BluetoothDevice.ActionBondStateChanged);

            context.RegisterReceiver(new BluetoothStateListener(this), filter);
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and exceptions from the awaited
        /// disconnects do not reach them.
        /// </summary>
        internal async void OnReceive(Context context, Intent intent)
        {
            Tracer.Trace($"Intent from Bluetooth {intent.Action}");

            if (BluetoothAdapter.ActionStateChanged.Equals(intent.Action))
            {
                // Any state other than On counts as off here, so scanning is marked stopped and
                // every cached device is disconnected.
                if (State != BLEState.PoweredOn)
                {
                    foundScanCallback = null;

                    // Enumerates a copy of the values, because the cache may change while the loop
                    // is suspended at each await.
                    foreach (var device in new List<BLEDroidDevice>(deviceCache.Values))
                    {
                        await device.Disconnect();
                    }
                }

                // Listeners hear about the new state only after every disconnect has finished.
                if (OnStateChanged != null)
                    OnStateChanged(State); 
            }
            else if (BluetoothAdapter.ActionConnectionStateChanged.Equals(intent.Action))
            {

            }
            else if (BluetoothDevice.ActionBondStateChanged.Equals(intent.Action))
            {
                // Bond changes are forwarded to the cached wrapper on the main looper, so the
                // wrapper is updated on the same thread as the GATT callbacks.
                var device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                Tracer.Trace($"{device.Address} Changed bonding state to {device.BondState}");
                using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                    handler.Post(() => Wrap(device).BondedStateUpdated());
            }
        }

        public event BLEStateChanged OnStateChanged;

        /// <summary>
        /// Asks for GATT devices in all four connection states, which covers every device the
        /// system tracks for the GATT profile. With a filter, a device is kept if any of its cached
        /// service UUIDs is in the list. A device with no cached UUIDs is kept only if its name is
        /// "GN". For example, filter [A] and device UUIDs [B, A] adds the device once, because the
        /// break stops at the first match.
        /// </summary>
        public Task<List<IBLEDevice>> RetrieveDevices(List<Guid> serviceUUIDs)
        {
            List<IBLEDevice> list = new List<IBLEDevice>();

            var devices = bluetoothManager.GetDevicesMatchingConnectionStates(ProfileType.Gatt, new int[] { (int)ProfileState.Disconnected, (int)ProfileState.Connecting, (int)ProfileState.Connected, (int)ProfileState.Disconnecting });

            foreach (BluetoothDevice device in devices)
            {
                if (serviceUUIDs != null && serviceUUIDs.Count > 0)
                {
                    var q = device.GetUuids();
                    bool found = false;
                    if (q != null)
                        foreach (var e in q)
                        {
                            // The ParcelUuid text is parsed into a Guid so that it compares by
                            // value with the caller's Guids.
                            if (serviceUUIDs.Contains(Guid.Parse(e.Uuid.ToString())))
                            {
                                list.Add(Wrap(device));
                                found = true;
                                break;
                            }
                        }
                    else
                    {
                        if (!found && "GN".Equals(device.Name))
                            list.Add(Wrap(device)); 
                    }
                }
                else
                {
                    list.Add(Wrap(device));
                }
            }

            // All the work is synchronous, so the task is already complete when it is returned.
            return Task.FromResult(list);
        }

        /// <summary>
        /// All three paths ask for autoConnect and pass this manager as the callback. Below
        /// Lollipop, the plain overload is used. From Lollipop up to M, reflection calls the
        /// four-argument connectGatt with the TRANSPORT_LE constant read from the device class.
        /// From M on, the public overload with the LE transport is used.
        /// </summary>
        internal BluetoothGatt Connect(BLEDroidDevice device)
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                return device.device.ConnectGatt(context, true, this);
            }
            else if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                var cmethod = device.device.Class.GetDeclaredMethod("connectGatt", Java.Lang.Class.FromType(typeof(Context)), Java.Lang.Boolean.Type, Java.Lang.Class.FromType(typeof(BluetoothGattCallback)), Java.Lang.Integer.Type);
                var transport = device.device.Class.GetDeclaredField("TRANSPORT_LE").GetInt(null);

                return (BluetoothGatt)cmethod.Invoke(device.device, context, true, this, transport);
            }
            else
            {
                return device.device.ConnectGatt(context, true, this, BluetoothTransports.Le);
            }
        }

        /// <summary>
        /// Discovery waits its turn in the queue. When it starts, a device that is no longer
        /// connected fails at once instead of issuing the request. A successful result is finished
        /// by OnServicesDiscovered.
        /// </summary>
        internal void DiscoverServices(BLEDroidDevice device)
        {
            AddToQueue(device, () =>
            {
                if (device.State == BLEDeviceState.Connected)
                {
                    Tracer.Trace("Start discover services");
                    device.gattDevice.DiscoverServices();
                }
                else
                {
                    device.DiscoveryFailed();
                }
            });
        }

        /// <summary>
        /// A scan that is already running is stopped first, so only one callback and one filter are
        /// active at a time. A null callback starts no scan.
        /// </summary>
        public void StartScanning(FoundScannedDevice callback, List<Guid> serviceUUIDs)
        {
            if (bluetoothAdapter != null)
            {
                if (foundScanCallback != null)
                    StopScanning();

                foundScanCallback = callback;

                if (foundScanCallback != null && bluetoothAdapter.BluetoothLeScanner != null)
                {
                    scanForServices = serviceUUIDs;
                    // The scan starts with no system filter; service filtering happens later, in
                    // ShouldScanResultBeDeliveredToCallback.
                    bluetoothAdapter.BluetoothLeScanner.StartScan(scanBack);
                }
            }
        }

        public void StopScanning()
        {
            if (bluetoothAdapter != null && bluetoothAdapter.BluetoothLeScanner != null)
            {
                bluetoothAdapter.BluetoothLeScanner.StopScan(scanBack);
                // The callback is cleared only when a scanner was available to stop.
                foundScanCallback = null;
            }
        }

        /// <summary>
        /// The scan record is parsed into the device's cached package before the filter checks that
        /// package's services.
        /// </summary>
        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            BLEDroidDevice wrapDevice = Wrap(device);

            Tracer.Trace($"OnLeScan {wrapDevice.UUID} {rssi} record={BitConverter.ToString(scanRecord)}");

            BLEAdvertisementPackage package = GetAdvertismentPackageForDevice(wrapDevice.UUID);

            package.ParseCompleteAdvertismentPackage(scanRecord);

            if (ShouldScanResultBeDeliveredToCallback(package))
                foundScanCallback?.Invoke(wrapDevice, package, rssi);
        }

        /// <summary>
        /// Passes when no filter is set; otherwise any single advertised service in the filter is
        /// enough. For example, filter [X] with services [Y, X] returns true.
        /// </summary>
        private bool ShouldScanResultBeDeliveredToCallback(BLEAdvertisementPackage package)
        {
            if (scanForServices == null || scanForServices.Count == 0)
                return true;

            foreach (var service in package.Services)
                if (scanForServices.Contains(service))
                    return true;

            return false;
        }

        /// <summary>
        /// Get-or-create: the first record from a device creates its package, and later records
        /// reuse it.
        /// </summary>
        private BLEAdvertisementPackage GetAdvertismentPackageForDevice(Guid deviceUUID)
        {
            BLEAdvertisementPackage pkg;

            if (!advertisementScanCache.TryGetValue(deviceUUID, out pkg))
            {
                pkg = new BLEAdvertisementPackage();

                advertisementScanCache.Add(deviceUUID, pkg);
            }

            return pkg;
        }

        /// <summary>
        /// Empty bodies satisfy the interface; this manager does nothing at system shutdown or
        /// ready.
        /// </summary>
        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }

        public bool IsScanning
        {
            get
            {
                return foundScanCallback != null;
            }
        }

        /// <summary>
        /// Only State.On maps to PoweredOn; Off, TurningOn, TurningOff and a missing adapter all
        /// report PoweredOff.
        /// </summary>
        public BLEState State
        {
            get
            {
                if (bluetoothAdapter != null && bluetoothAdapter.State == Android.Bluetooth.State.On)
                    return BLEState.PoweredOn;

                return BLEState.PoweredOff;
            }
        }

        /// <summary>
        /// Converts the Guid back to a hardware address, and goes through Wrap so an existing
        /// wrapper for that address is returned.
        /// </summary>
        public IBLEDevice CreateDevice(Guid uuid)
        {
            BluetoothDevice device = bluetoothAdapter.GetRemoteDevice(BLEDroidDevice.GuidToAddress(uuid));

            return Wrap(device);
        }

        BLEDroidDevice Wrap(BluetoothDevice device)
        {
            // Locked because Wrap runs from main-looper posts, the scan path and user calls alike.
            lock (deviceCache)
            {
                Guid guid = BLEDroidDevice.DeviceToUUID(device);

                if (!deviceCache.ContainsKey(guid))
                {
                    deviceCache.Add(guid, new BLEDroidDevice(this, device));
                }

                return deviceCache[guid];
            }
        }

        /// <summary>
        /// Fills host details from the Android Build properties and returns a task that is already
        /// complete.
        /// </summary>
        public Task<BLEHostInformation> GetHostInformation()
        {
            BLEHostInformation info = new BLEHostInformation();
            info.HostName = Build.Model;
            info.OSVersion = Build.VERSION.Release;
            info.OSSDKVersion = Build.VERSION.Sdk;
            info.OSBuild = Build.VERSION.Codename;
            info.Version = Build.RadioVersion;

            return Task.FromResult(info);
        }

        /// <summary>
        /// One queue per device, used to find and drop that device's actions when it disconnects.
        /// </summary>
        private Dictionary<BLEDroidDevice, ListQueue<BLEDroidAction>> queues = new Dictionary<BLEDroidDevice, ListQueue<BLEDroidAction>>();
        /// <summary>
        /// When true, every device's actions also go into singleQueue, so only the head of that one
        /// shared queue is started at a time.
        /// </summary>
        private bool useSingleQueue = true;
        private ListQueue<BLEDroidAction> singleQueue = new ListQueue<BLEDroidAction>();

        /// <summary>
        /// Every action goes into its device's queue and, in single-queue mode, into the shared
        /// queue too. The shared head is started if it is the only entry or has not started yet.
        /// For example: empty queue, add A, count is 1, A starts; add B while A runs, head A is
        /// already started, so B waits.
        /// </summary>
        internal void AddToQueue(BLEDroidDevice device, Action action)
        {
            lock (queues)
            {
                BLEDroidAction queueAction = new BLEDroidAction(device, action);

                ListQueue<BLEDroidAction> queue;

                if (!queues.TryGetValue(device, out queue))
                {
                    queue = new ListQueue<BLEDroidAction>();
                    queues.Add(device, queue);
                }

                queue.Enqueue(queueAction);

                if (useSingleQueue)
                {
                    singleQueue.Enqueue(queueAction);

                    if (singleQueue.Count == 1 || !singleQueue.Peek().start)
                        singleQueue.Peek().Start();
                }
                else
                    if (queue.Count == 1)
                    queue.Peek().Start();
            }
        }

        /// <summary>
        /// One counter for all devices and for reads, writes and discovery; every success resets it
        /// to 3.
        /// </summary>
        private int retryCount = 3;

        /// <summary>
        /// Called when an operation's callback finishes. It dequeues the device's head and marks it
        /// completed, then dequeues the shared head and starts the next one. This relies on the
        /// device's head and the shared head being the same action.
        /// </summary>
        internal void PopAction(BLEDroidDevice device)
        {
            lock (queues)
            {
                ListQueue<BLEDroidAction> queue;

                if (!queues.TryGetValue(device, out queue))
                {
                    queue = new ListQueue<BLEDroidAction>();
                    queues.Add(device, queue);
                }

                BLEDroidAction dequeuedAction = queue.Dequeue();
                if (dequeuedAction != null)
                    dequeuedAction.Completed();

                if (useSingleQueue)
                {
                    singleQueue.Dequeue();

                    if (singleQueue.Count > 0)
                        singleQueue.Peek().Start();
                }
                else
                {
                    if (queue.Count > 0)
                        queue.Peek().Start();
                }
            }
        }

        /// <summary>
        /// In single-queue mode, drops every pending action for the device from the shared queue
        /// and starts the new head if it has not started. The per-device queue is left as it is,
        /// and nothing happens in per-device mode.
        /// </summary>
        internal void EmptyQueue(BLEDroidDevice device)
        {
            lock (queues)
            {
                if (useSingleQueue)
                {
                    Tracer.Trace($"Will empty queue for {device.UUID}");

                    var xx = singleQueue.Where(e => e.device == device);

                    Tracer.Trace($"Got {xx} on from queue");

                    singleQueue.RemoveAll(e => e.device == device);

                    if (singleQueue.Count > 0)
                    {
                        BLEDroidAction a = singleQueue.Peek();
                        Tracer.Trace($"Top of queue is {a.start} == started");

                        if (!a.start)
                            a.Start();
                    }
                }

            }
        }

        /// <summary>
        /// Matches the service first, then the characteristic, by parsing the Java UUID strings
        /// into Guids. Returns null if either is missing, or if the match is not a
        /// BLEDroidCharacteristics.
        /// </summary>
        BLEDroidCharacteristics FindCharacteristics(BLEDroidDevice device, BluetoothGattCharacteristic characteristic)
        {
            Guid serviceUUID = Guid.Parse(characteristic.Service.Uuid.ToString());
            Guid chUUID = Guid.Parse(characteristic.Uuid.ToString());

            var service = device.Services.Find((e) => e.UUID.Equals(serviceUUID));

            if (service != null)
            {
                return service.Characteristics.Find((e) => e.UUID.Equals(chUUID)) as BLEDroidCharacteristics;
            }

            return null;
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            // Copies the bytes on the callback thread, so the posted code sees this notification's
            // value even if the characteristic gets a newer one before the main thread runs.
            byte[] data = (byte[])characteristic.GetValue().Clone();

            Tracer.Trace($"{gatt.Device.Address} OnCharacteristicChanged {characteristic.Uuid} {BitConverter.ToString(data)}");


            // Notifications are not queued operations, so no PopAction follows.
            using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                handler.Post(() =>
                {
                    var ch = FindCharacteristics(Wrap(gatt.Device), characteristic);

                    if (ch != null)
                        ch.Data = data;
                });
        }

        /// <summary>
        /// Routes a read result to the wrapper. A failure on a disconnected device only reports
        /// ReadFailed. Otherwise, on the main looper: status 130 fails at once; success resets the
        /// counter and delivers the data; any other status re-issues the read while retries remain.
        /// Retrying returns before PopAction, so the same action stays at the head. Starting from
        /// 3, three failures re-issue the read, and the fourth fails the read and reconnects the
        /// device.
        /// </summary>
        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnCharacteristicRead  {characteristic.Uuid} {status}");

            // A null value becomes an empty array, so ReadCompleted never receives null.
            byte[] data = characteristic.GetValue() != null ? (byte[])characteristic.GetValue().Clone() : new byte[0];

            BLEDroidDevice device = Wrap(gatt.Device);
            BLEDroidCharacteristics ch = FindCharacteristics(device, characteristic);

            if (device.State == BLEDeviceState.Disconnected && status != GattStatus.Success)
            {
                using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                    handler.Post(() =>
                    {
                        ch?.ReadFailed();
                    });

            }
            else
            {
                using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                    handler.Post(async () =>
                    {
                        if (ch != null)
                        {
                            if (status == (GattStatus)130)
                            {
                                ch.ReadFailed();
                            }
                            else if (status == GattStatus.Success)
                            {
                                retryCount = 3;
                                ch.ReadCompleted(data);
                            }
                            else
                            {
                                if (retryCount > 0)
                                {
                                    retryCount--;
                                    gatt.ReadCharacteristic(characteristic);
                                    return;
                                }
                                else
                                {
                                    ch.ReadFailed();
                                    // After retries run out, the device is disconnected and a
                                    // reconnect starts. The reconnect task is kept in t and not
                                    // awaited.
                                    await device.Disconnect();

                                    var t = device.Connect(-1, true);
                                }
                            }
                        }
                        // Runs for every result except a retry, including when no matching
                        // characteristic was found.
                        PopAction(Wrap(gatt.Device));
                    });
            }
        }

        /// <summary>
        /// Follows the same shape as the read callback, without the status-130 case. A retry
        /// re-sends the characteristic's current value.
        /// </summary>
        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnCharacteristicWrite  {characteristic.Uuid} {status}");

            BLEDroidDevice device = Wrap(gatt.Device);
            BLEDroidCharacteristics ch = FindCharacteristics(device, characteristic);

            if (device.State == BLEDeviceState.Disconnected && status != GattStatus.Success)
            {
                using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                    handler.Post(() =>
                    {
                        ch?.WriteFailed();
                    });

            }
            else
            {
                using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                    handler.Post(async () =>
                    {
                        if (ch != null)
                        {
                            if (status == GattStatus.Success)
                            {
                                retryCount = 3;
                                ch.WriteCompleted();
                            }
                            else
                            {
                                if (retryCount > 0)
                                {
                                    retryCount--;
                                    gatt.WriteCharacteristic(characteristic);
                                    return;
                                }
                                else
                                {
                                    ch.WriteFailed();
                                    await device.Disconnect();

                                    var t = device.Connect(-1, true);
                                }
                            }
                        }

                        PopAction(Wrap(gatt.Device));
                    });
            }
        }

        /// <summary>
        /// Calls the hidden refresh method on the GATT object by reflection. Any exception is
        /// swallowed, so a missing method does not stop the recovery sequence.
        /// </summary>
        private void RefreshDeviceCache(BluetoothGatt gatt)
        {
            try
            {
                BluetoothGatt localBluetoothGatt = gatt;
                Method localMethod = localBluetoothGatt.Class.GetMethod("refresh", new Java.Lang.Class[0]);

                if (localMethod != null)
                {
                    localMethod.Invoke(localBluetoothGatt, new Java.Lang.Object[0]);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the main looper and splits handling into the listed error statuses and all other
        /// transitions.
        /// </summary>
        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                handler.Post(() =>
                {
                    var device = Wrap(gatt.Device);
                    // The reconnect state is captured before StateChanged runs, because
                    // StateChanged may change it.
                    var old = device.WillReconnect;

                    if (status == (GattStatus)133 || status == (GattStatus)22 ||
                        status == (GattStatus)62
                        || status == GattStatus.RequestNotSupported)
                    {
                        device.StateChanged(false);
                        // Recovery is scheduled only if the device was Normal before, or became
                        // InError after, StateChanged. The WaitingForReconnect state set below
                        // stops repeated errors from starting a second recovery.
                        if (old == BLEDroidDevice.FailedReconnectState.Normal || device.WillReconnect == BLEDroidDevice.FailedReconnectState.InError)
                        {
                            Tracer.Trace($"Error {status} {old}");

                            device.WillReconnect = BLEDroidDevice.FailedReconnectState.WaitingForReconnect;
                            var h = new Android.OS.Handler(Android.OS.Looper.MainLooper);
                            h.Post(async () =>
                            {

                                // For 133 and 22 only, the cache is refreshed and the GATT object
                                // disconnected before the close-and-recreate steps.
                                if (status == (GattStatus)133 || status == (GattStatus)22)
                                {
                                    Tracer.Trace($"{gatt.Device.Address} Error {status} Refresh");

                                    RefreshDeviceCache(gatt);

                                    Tracer.Trace($"{gatt.Device.Address} Error {status} Disconnect");
                                    gatt.Disconnect();


                                }

                                // All statuses but 62, including RequestNotSupported, wait 500 ms,
                                // close the GATT object, wait another 1500 ms, go back to Normal
                                // and recreate the GATT. Status 62 instead disconnects and
                                // reconnects the same object.
                                if (status != (GattStatus)62)
                                {
                                    await Task.Delay(500);

                                    Tracer.Trace($"{gatt.Device.Address} Error {status} Close");
                                    gatt.Close();

                                    await Task.Delay(1500);

                                    Tracer.Trace($"{gatt.Device.Address} Error {status} Recreate");

                                    device.WillReconnect = BLEDroidDevice.FailedReconnectState.Normal;

                                    device.RecreateGatt();
                                }
                                else
                                {
                                    gatt.Disconnect();
                                    gatt.Connect();
                                }


                            });
                        }
                    }
                    else if (old == BLEDroidDevice.FailedReconnectState.Normal)
                    {
                        Tracer.Trace($"{gatt.Device.Address} Connection Changed {newState}");

                        // On any state other than Connected, the device's pending actions leave
                        // the shared queue and its own queue is dropped; removed actions are not
                        // marked completed. If its action was the running head, the next head is
                        // started. For example, with [A1 running, B1], A disconnecting removes A1,
                        // so B1 starts.
                        if (newState != ProfileState.Connected)
                        {
                            bool popQueue = false;

                            if (queues.ContainsKey(Wrap(gatt.Device)))
                            {
                                var ql = queues[Wrap(gatt.Device)];


                                if (useSingleQueue && ql.Count > 0 && singleQueue.Count > 0)
                                {
                                    popQueue = singleQueue.Peek() == ql.Peek();

                                    foreach (var a in ql)
                                    {
                                        singleQueue.Remove(a);
                                    }
                                }

                                queues.Remove(Wrap(gatt.Device));
                            }

                            if (popQueue && singleQueue.Count > 0)
                                singleQueue.Peek().Start();
                        }

                        // Reported for every ordinary transition, including when newState is
                        // Connected.
                        Wrap(gatt.Device).StateChanged(false);
                    }
                });
        }

        /// <summary>
        /// Descriptor reads and writes only move the queue forward; the status is traced but not
        /// checked.
        /// </summary>
        public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnDescriptorRead {status}");

            using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                handler.Post(() =>
                {
                    PopAction(Wrap(gatt.Device));
                });
        }

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnDescriptorWrite {status}");
            using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                handler.Post(() =>
                {
                    PopAction(Wrap(gatt.Device));
                });
        }

        /// <summary>
        /// The queue moves forward only when the wrapper accepts the MTU response.
        /// </summary>
        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnMtuChanged {mtu} {status}");

            using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                handler.Post(() =>
                {
                    if (Wrap(gatt.Device).OnMTUResponse(mtu))
                        PopAction(Wrap(gatt.Device));

                });
        }

        /// <summary>
        /// Delivers the RSSI before moving the queue forward, so the value arrives before the next
        /// operation starts.
        /// </summary>
        public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnReadRemoteRssi {rssi} {status}");

            using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                handler.Post(() =>
                {
                    Wrap(gatt.Device).OnRSSI(rssi);

                    PopAction(Wrap(gatt.Device));
                });
        }

        /// <summary>
        /// Only traced; no queue step follows.
        /// </summary>
        public override void OnReliableWriteCompleted(BluetoothGatt gatt, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnReliableWriteCompleted {status}");
        }

        /// <summary>
        /// Success resets the counter, finishes discovery and moves the queue forward. Failure
        /// decrements before the check, so from 3 the counter goes to 2 and retries, then to 1 and
        /// retries, then to 0 and fails. That is two retries, while reads and writes get three.
        /// This failure path does not call PopAction.
        /// </summary>
        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            Tracer.Trace($"{gatt.Device.Address} OnServicesDiscovered {status}");
            using (var handler = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                handler.Post(() =>
                {
                    if (status == GattStatus.Success)
                    {
                        retryCount = 3;
                        Wrap(gatt.Device).DiscoveryDone();
                        PopAction(Wrap(gatt.Device)); 
                    }
                    else
                    {
                        retryCount--;

                        if (retryCount > 0)
                        {
                            gatt.DiscoverServices();
                        }
                        else
                        {
                            Wrap(gatt.Device).DiscoveryFailed();
                        }

                    }
                });
        }
    }
}
