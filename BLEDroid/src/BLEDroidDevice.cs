/*
 * Represents one remote Bluetooth LE device on Android, wrapping its BluetoothDevice and
 * BluetoothGatt connection. GATT work goes to the manager through AddToQueue. The async methods
 * reset an auto-reset wait handle, start the request, then block a thread-pool task until a
 * callback such as OnMTUResponse, DiscoveryDone, BondedStateUpdated or StateChanged sets it. On a
 * drop, StateChanged empties the queue, marks every service and characteristic disconnected,
 * clears the service cache and wakes all waiters. The device identity is a Guid built from its
 * hardware address.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Common;
using System.Linq;
using Android.OS;
using System.Text;
using Nito.AsyncEx;

namespace BLE.Droid
{
    class BLEDroidDevice : IBLEDevice
    {
        /// <summary>
        /// Static, so bonding in CreateBond runs for one device at a time across all instances.
        /// </summary>
        private static AsyncLock al = new AsyncLock();
        /// <summary>
        /// Each handle is auto-reset: one Set releases a single waiter and clears itself.
        /// </summary>
        EventWaitHandle connectionStateHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        EventWaitHandle bondStateHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        EventWaitHandle discoverServicesHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        EventWaitHandle mtuSizeHandler = new EventWaitHandle(false, EventResetMode.AutoReset);
        Dictionary<Guid, IBLEService> services = new Dictionary<Guid, IBLEService>();
        public event DeviceNameChanged OnDeviceNameChanged;
        public event DeviceStateChanged OnDeviceStateChanged;

        private bool requestedMtu = false;
        /// <summary>
        /// 23 bytes is the default ATT MTU before any exchange; StateChanged restores it whenever
        /// the link drops.
        /// </summary>
        private uint mtuSize = 23;
        BLEDroidManager owner;
        internal BluetoothDevice device;
        internal BluetoothGatt gattDevice;
        /// <summary>
        /// True after a caller-requested Disconnect; it stops RecreateGatt and makes StateChanged
        /// close the connection. Connect clears it.
        /// </summary>
        internal bool disconnected = false;
        private BLEBondState bondedState = BLEBondState.Unavailable;
        public enum FailedReconnectState
        {
            Normal,
            WaitingForReconnect,
            InError
        };
        /// <summary>
        /// Any value but Normal makes StateChanged ignore connection changes apart from the MTU
        /// reset.
        /// </summary>
        private FailedReconnectState iWillReconnect = FailedReconnectState.Normal;

        internal FailedReconnectState WillReconnect { get { return iWillReconnect; } set { iWillReconnect = value; } }


        internal BLEDroidDevice(BLEDroidManager owner, BluetoothDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        internal void RequestRead(BLEDroidCharacteristics c)
        {
            // The state is checked now and again when the queued action runs, because the link can
            // drop while the action waits; either way a dropped link calls ReadFailed so the
            // waiting Read wakes.
            if (State == BLEDeviceState.Connected)
                owner.AddToQueue(this, () =>
                {
                    if (State == BLEDeviceState.Connected)
                    {
                        Tracer.Trace($"{UUID} RequestRead {c.UUID}");
                        gattDevice.ReadCharacteristic(c.characteristics);
                    }
                    else
                        c.ReadFailed();
                });
            else
            {
                Tracer.Trace($"{UUID} ReadFailed {c.UUID}");
                c.ReadFailed();
            }
        }

        /// <summary>
        /// Set by the discovery callbacks and read by DiscoverServices once its wait ends.
        /// </summary>
        private bool discoverSuccess = true;
        private AsyncLock discoverLock = new AsyncLock();

        internal void RequestWrite(BLEDroidCharacteristics c, DataToWrite dataSource, bool reliable)
        {
            if (State == BLEDeviceState.Connected)
            {
                owner.AddToQueue(this, () =>
                {
                    if (State == BLEDeviceState.Connected)
                    {
                        // The data source runs only when the write actually executes, so it
                        // supplies the bytes current at that moment, which are then stored as the
                        // characteristic's value.
                        var tmp = dataSource();
                        c.characteristics.SetValue(tmp);
                        // Reliable writes force the acknowledged Default write type; otherwise the
                        // characteristic's existing write type is kept.
                        if (reliable)
                        {
                            c.characteristics.WriteType = GattWriteType.Default; // reliable
                        }
                        Tracer.Trace($"{UUID} RequestWrite {c.UUID}");
                        gattDevice.WriteCharacteristic(c.characteristics);
                        c.value = tmp;
                    }
                    else c.WriteFailed();
                });
            }
            else
            {
                Tracer.Trace($"{UUID} WriteFailed {c.UUID}");
                c.WriteFailed();
            }
        }

        internal void RequestWrite(BLEDroidCharacteristics c, byte [] data, bool reliable)
        {
            if (State == BLEDeviceState.Connected)
            {
                // In this overload the bytes are set on the Android characteristic before queuing,
                // not when the write runs.
                c.characteristics.SetValue(data);
                owner.AddToQueue(this, () =>
                {
                    if (State == BLEDeviceState.Connected)
                    {
                        if (reliable)
                        {
                            c.characteristics.WriteType = GattWriteType.Default; // reliable
                        }
                        gattDevice.WriteCharacteristic(c.characteristics);
                    }
                    else c.WriteFailed();
                });
            }
            else
            {
                c.WriteFailed();
            }
        }

        internal byte [] IListToBytes(IList<byte> bts)
        {
            // Copies in enumeration order; e.g. a list {0x01, 0x00} becomes a two-byte array
            // holding the same bytes.
            byte[] tmp = new byte[bts.Count];
            int offset = 0;
            foreach (var b in bts)
                tmp[offset++] = b;

            return tmp;
        }

        internal void SetNotificationValue(BLEDroidCharacteristics c, IList<byte> value, bool on)
        {
            if(State == BLEDeviceState.Connected)
            { 
                // Notifications are switched through the descriptor whose UUID matches
                // GNConstants.CCDescriptor; without it, or without a GATT connection, nothing is
                // queued.
                var dc = c.Descriptors.Find(e => e.UUID.Equals(GNConstants.CCDescriptor)) as BLEDroidDescriptor;
                if (dc != null && gattDevice != null)
                {
                    owner.AddToQueue(this, () =>
                    {
                        if (State == BLEDeviceState.Connected)
                        {
                            // Both the local notification switch and the descriptor write must
                            // succeed; when either returns false no GATT callback follows, so
                            // PopAction is called here.
                            if (gattDevice.SetCharacteristicNotification(c.characteristics, on))
                            {
                                dc.descriptor.SetValue(IListToBytes(value));
                                if (!gattDevice.WriteDescriptor(dc.descriptor))
                                    owner.PopAction(this);
                            }
                            else
                            {
                                owner.PopAction(this);
                            }
                        }
                    });
                }
            }
        }

        internal void RegisterForUpdates(BLEDroidCharacteristics c)
        {
            SetNotificationValue
            (
                c,
                BluetoothGattDescriptor.EnableNotificationValue,
                true
            );
        }

        internal void UnregisterForUpdates(BLEDroidCharacteristics c)
        {
            SetNotificationValue
            (
                c,
                BluetoothGattDescriptor.DisableNotificationValue,
                false
            );
        }

        internal BLEDeviceState LastState = BLEDeviceState.Disconnected;

        internal void RecreateGatt()
        {
            // A caller-requested Disconnect blocks recreating the connection.
            if (!disconnected)
                gattDevice = owner.Connect(this);
        }

        public async System.Threading.Tasks.Task<BLEDeviceState> Connect(int timeout = -1, bool autoConnect = true)
        {
            // Cleared first so StateChanged treats later drops as unexpected rather than
            // caller-requested.
            disconnected = false;
            if (State == BLEDeviceState.Connected)
                return State;

            connectionStateHandle.Reset();
            // A missing connection is created by the manager; an existing one is reused and
            // reconnected.
            if (gattDevice == null)
                gattDevice = owner.Connect(this);
            else
                gattDevice.Connect();

            // -1 waits without limit; any other value is a millisecond timeout, after which the
            // current State is returned even if it is not Connected.
            if (timeout == -1)
            {
                await System.Threading.Tasks.Task.Run(() => connectionStateHandle.WaitOne());
            }
            else
            {
                await System.Threading.Tasks.Task.Run(() => connectionStateHandle.WaitOne(timeout));
            }
            return State;
        }

        public async System.Threading.Tasks.Task<uint> RequestMTU(uint size)
        {
            // A request equal to the current MTU returns at once. Inside the queue the size is
            // compared again; if it already matches, the action pops itself and wakes the waiter.
            if (size != MTU)
            {
                requestedMtu = true;
                mtuSizeHandler.Reset();
                owner.AddToQueue(this, () =>
                {
                    if (State == BLEDeviceState.Connected)
                    {
                        if(size != mtuSize)
                        { 
                            gattDevice.RequestMtu((int)size);
                        }
                        else
                        {
                            owner.PopAction(this);
                            mtuSizeHandler.Set();
                        }
                    }
                    else
                    {
                        mtuSizeHandler.Set();
                    }
                });
                // Waits at most five seconds; on timeout or a dropped link the current MTU is
                // returned, e.g. still 23 if no exchange happened.
                await System.Threading.Tasks.Task.Run(() => mtuSizeHandler.WaitOne(5000));
            }
            return mtuSize;
        }

        internal bool OnMTUResponse(int size)
        {
            Tracer.Trace($"{UUID} OnMTUResponse {size} -> {requestedMtu}");
            // Reports whether this response answers a RequestMTU call, then clears the flag, so a
            // second response for the same request returns false.
            var retv = requestedMtu;
            requestedMtu = false;
            mtuSize = (uint)size;
            mtuSizeHandler.Set();
            return retv;
        }

        public uint MTU { get { return mtuSize; } }

        public System.Threading.Tasks.Task<int> GetMTU()
        {
            return System.Threading.Tasks.Task.FromResult((int)mtuSize);
        }

        public async System.Threading.Tasks.Task<BLEDeviceState> Disconnect()
        {
            if (!disconnected)
            {
                // Set first so StateChanged handles the resulting callback as a caller-requested
                // disconnect.
                disconnected = true;
                if (gattDevice != null)
                {
                    var cacheGatt = gattDevice;
                    // Clearing the field makes State report Disconnected at once, since State
                    // requires a GATT object.
                    gattDevice = null;
                    // The wait runs only while the manager still reports a link; it has no timeout
                    // and ends when StateChanged sets the handle.
                    if (owner.bluetoothManager.GetConnectionState(device, ProfileType.Gatt) != ProfileState.Disconnected)
                    {
                        connectionStateHandle.Reset();
                        cacheGatt.Disconnect();
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            connectionStateHandle.WaitOne();
                        });
                    }
                    // Forced so the change is announced even when LastState already reads
                    // Disconnected.
                    StateChanged(true);
                    cacheGatt?.Close();
                    cacheGatt = null;
                }
            }
            return State;
        }

        Dictionary<Guid, BLEDroidService> droidServices = new Dictionary<Guid, BLEDroidService>();

        internal void DiscoveryDone()
        {
            // Services whose UUID is already present are skipped, so the first entry per UUID is
            // kept.
            foreach (BluetoothGattService srv in gattDevice.Services)
            {
                Tracer.Trace($"{UUID} Adding service {srv.Uuid}");
                var bs = new BLEDroidService(this, srv);
                if (!services.ContainsKey(bs.UUID))
                    services.Add(bs.UUID, bs);
            }
            discoverSuccess = true;
            discoverServicesHandle.Set();
        }

        internal void DiscoveryFailed()
        {
            discoverSuccess = false;
            discoverServicesHandle.Set();
        }

        public Task<BLEBondState> CreateBond()
        {
            // The returned task completes from inside the queued action once bonding ends, not
            // when CreateBond returns.
            TaskCompletionSource<BLEBondState> bondState = new TaskCompletionSource<BLEBondState>();

            owner.AddToQueue(this, async () =>
            {
                using (await al.LockAsync())
                {
                    Tracer.Trace("Starting bonding " + UUID);
                    bondStateHandle.Reset();
                    bool con = true;
                    // If the platform refuses to start bonding, the polling loop below is skipped
                    // and the current bond state is reported straight away.
                    if (!device.CreateBond())
                    {
                        con = false;
                        bondStateHandle.Set();
                        BondedStateUpdated();
                        Tracer.Trace($"Bonding failed State {State} - {BondedState} - {con}");
                    }
                    else
                    {
                        Tracer.Trace($"Bonding started State {State} - {BondedState} - {con}");
                    }
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Polls every 2.5 seconds; a fall back to Unbounded retries CreateBond,
                        // and the loop ends on bond, on disconnect or on failure.
                        while (con && State == BLEDeviceState.Connected && BondedState != BLEBondState.Bonded)
                        {
                            bondStateHandle.WaitOne(2500);

                            Tracer.Trace($"Current State {State} - {BondedState} - {con}");

                            if (BondedState == BLEBondState.Unbounded)
                                device.CreateBond();

                            bondStateHandle.Reset();
                        }
                    });
                    Tracer.Trace($"End bonding {UUID} {BondedState}");
                    bondState.SetResult(BondedState);
                    // The queue entry is popped only after bonding has finished.
                    owner.PopAction(this);
                }
            });

            return bondState.Task;
        }

        public BLEBondState BondedState
        {
            get
            {
                // Any Android bond value other than None, Bonding or Bonded reads as Unavailable.
                var tmp = device.BondState;
                Tracer.Trace($"{UUID} BondedState {tmp}");
                switch (tmp)
                {
                    case Bond.None: return BLEBondState.Unbounded;
                    case Bond.Bonding: return BLEBondState.Bonding;
                    case Bond.Bonded: return BLEBondState.Bonded;
                    default: return BLEBondState.Unavailable;
                }
            }
        }

        internal void BondedStateUpdated()
        {
            // Only a real change raises OnDeviceBondStateChanged and wakes the bonding loop in
            // CreateBond.
            if (bondedState != BondedState)
            {
                bondedState = BondedState;
                OnDeviceBondStateChanged?.Invoke(this);
                bondStateHandle.Set();
            }
        }

        public event DeviceBondStateChanged OnDeviceBondStateChanged;

        void RefreshDeviceCache(BluetoothGatt gatt)
        {
            try
            {
                var localGatt = gatt;
                // Looks up a Java method named refresh on the GATT object's class by reflection
                // and invokes it if found; any exception is swallowed.
                Java.Lang.Reflect.Method localMethod = localGatt.Class.GetMethod("refresh");
                if (localMethod != null)
                {
                    localMethod.Invoke(localGatt);
                }
            }
            catch (Exception)
            {
                
            }
        }

        public async Task<List<IBLEService>> DiscoverServices(List<Guid> serviceUUIDs)
        {
            // Checked before and again inside the lock: callers queued behind a running discovery
            // find the services filled in and skip a second discovery.
            if (services.Count == 0)
            {
                Tracer.Trace($"{UUID} Will do service discovery");
                using (await discoverLock.LockAsync())
                {
                    if (services.Count == 0)
                    {
                        Tracer.Trace($"{UUID} Does service discovery");
                        // Starts true, so only DiscoveryFailed marks the run as failed.
                        discoverSuccess = true;
                        discoverServicesHandle.Reset();
                        owner.DiscoverServices(this);
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            // Waits at most ten seconds for DiscoveryDone or DiscoveryFailed, or
                            // for StateChanged to wake it on a drop.
                            discoverServicesHandle.WaitOne(10000);
                        });
                        // An empty result, whether from timeout, failure or a drop, makes the
                        // device disconnect, start a new connection and report a disconnect to the
                        // caller.
                        if(Services.Count == 0)
                        {
                            Tracer.Trace($"{UUID} Reconnecting because service discovery failed");
                            await Disconnect();
                            Connect(); // actually reconnect
                            throw new BLEDeviceDisconnectedException(this);
                        }
                        Tracer.Trace($"{UUID} Done service discovery {disconnected} {discoverSuccess}");
                        if (disconnected)
                            throw new BLEDeviceDisconnectedException(this);

                        if (!discoverSuccess)
                            throw new BLEDeviceException(this);
                    }
                }
            }

            // A null or empty filter returns every cached service; otherwise unknown UUIDs are
            // skipped and the order follows the filter.
            if (serviceUUIDs == null || serviceUUIDs.Count == 0)
                return new List<IBLEService>(services.Values);

            List<IBLEService> retv = new List<IBLEService>();
            foreach(var g in serviceUUIDs)
            {
                IBLEService tmp;
                if (services.TryGetValue(g, out tmp))
                    retv.Add(tmp);
            }
            return retv;
        }

        public string Name { get { return device.Name; } }
        public Guid UUID
        {
            get
            {
                return DeviceToUUID(device);
            }
        }

        public BLEDeviceState State
        {
            get
            {
                // Disconnected is the fallback: no GATT object, adapter not powered on, or any
                // profile state other than Connected or Connecting, such as Disconnecting.
                if(gattDevice != null)
                { 
                    if(owner.State == BLEState.PoweredOn)
                    {
                        var state = owner.bluetoothManager.GetConnectionState(device, ProfileType.Gatt);
                        switch (state)
                        {
                            case ProfileState.Connected: return BLEDeviceState.Connected;
                            case ProfileState.Connecting: return BLEDeviceState.Connecting;
                        }
                    }
                }
                return BLEDeviceState.Disconnected;
            }
        }

        public List<IBLEService> Services
        {
            get { return new List<IBLEService>(services.Values); }
        }

        internal async void StateChanged(bool force = false)
        {
            // The MTU is reset on every drop, even when the change is otherwise ignored because of
            // WillReconnect.
            if (State == BLEDeviceState.Disconnected)
            { 
                // since servie discovery needs a servie connection the mtu 
                // will be reset for instance specification 9.3.6.2.4.c if
                // discovery is done on a different gatt connection
                mtuSize = 23;
                requestedMtu = false;
            }
            if (iWillReconnect == FailedReconnectState.Normal)
            {
                // LastState suppresses repeated reports of the same state unless force is set.
                if (LastState != State || force)
                {
                    LastState = State;
                    if (State == BLEDeviceState.Disconnected)
                    {
                        mtuSize = 23;
                        // Pending queued GATT actions for this device are discarded before the
                        // services are torn down.
                        owner.EmptyQueue(this);
                        WillReconnect = FailedReconnectState.Normal;
                        // Each service passes the drop to its characteristics, waking their
                        // pending reads and writes.
                        foreach (var srv in services.Values)
                        {
                            ((BLEDroidService)srv).Disconnected();
                        }
                        services.Clear();
                        // Only after a caller-requested disconnect is the connection closed;
                        // otherwise the GATT object is kept for Connect to reuse.
                        if (disconnected)
                        {
                            discoverServicesHandle.Set();
                            bondStateHandle.Set();
                            mtuSizeHandler.Set();

                            if (gattDevice != null)
                            {
                                var cacheGatt = gattDevice;
                                gattDevice = null;

                                // Yielding lets the caller continue before the GATT object is
                                // closed.
                                await Task.Yield();
                                cacheGatt.Close();
                            }
                        }
                        else
                        {
                            discoverServicesHandle.Set();
                            bondStateHandle.Set();
                            mtuSizeHandler.Set();

                            if (owner.State == BLEState.PoweredOn)
                            {
                                // wait for central manager...
                                using (Android.OS.Handler h = new Android.OS.Handler(Android.OS.Looper.MainLooper))
                                {
                                    // The posted action clears the connection signal on the main
                                    // looper while the device is neither caller-disconnected nor
                                    // connected.
                                    h.Post(async () =>
                                    {
                                        if(!disconnected && State != BLEDeviceState.Connected)
                                        { 
                                            connectionStateHandle.Reset();
                                        }
                                    });
                                }
                            }
                            else
                            {
                                // With the adapter off, the signal is set so a waiting Connect
                                // returns.
                                connectionStateHandle.Set();
                            }
                        }
                    }
                    else if (State == BLEDeviceState.Connected)
                    {
                        // On connect, RSSI polling restarts if anyone is still listening.
                        if (onRSSIReceived != null)
                        {
                            if (onRSSIReceived.GetInvocationList().Length != 0)
                            {
                                owner.AddToQueue(this, () =>
                                {
                                    gattDevice?.ReadRemoteRssi();
                                });
                            }
                        }
                    }
                    else
                    {
                        // Any other state, such as Connecting, also drops the cached services and
                        // wakes discovery and bonding waiters.
                        foreach (var srv in services.Values)
                        {
                            ((BLEDroidService)srv).Disconnected();
                        }
                        discoverServicesHandle.Set();
                        bondStateHandle.Set();
                        services.Clear();
                    }
                    // Wakes a pending Connect or Disconnect, which then reads the new State.
                    connectionStateHandle.Set();

                    if (OnDeviceStateChanged != null)
                        OnDeviceStateChanged(this);
                }
            }
            else
            {
                Tracer.Trace($"{device.Address} ignoring state change {State}");
            }
        }

        RSSINotify onRSSIReceived;
        public event RSSINotify OnRSSIReceived
        {
            add { AddRSSINotificationListener(value); }
            remove { RemoveRSSINotificationListener(value); }
        }

        private void AddRSSINotificationListener(RSSINotify notify)
        {
            onRSSIReceived += notify;
            // Only the first listener starts polling; the OnRSSI callback keeps it going.
            if (onRSSIReceived.GetInvocationList().Length == 1)
            {
                if (State == BLEDeviceState.Connected)
                    owner.AddToQueue(this, () => gattDevice.ReadRemoteRssi()); ;
            }
        }

        /// <summary>
        /// Removal only unsubscribes; polling stops because OnRSSI checks for listeners before
        /// reading again.
        /// </summary>
        private void RemoveRSSINotificationListener(RSSINotify notify)
        {
            onRSSIReceived -= notify;
        }

        internal async void OnRSSI(int rssi)
        {
            if (onRSSIReceived != null)
            {
                onRSSIReceived(this, rssi);
            }
            // read it again
            if (State == BLEDeviceState.Connected &&
                onRSSIReceived != null)
            {
                if (onRSSIReceived.GetInvocationList().Length!=0)
                {
                    // A one-second gap between reads; state and listeners are checked again
                    // afterwards because either may have changed during the delay.
                    await System.Threading.Tasks.Task.Delay(1000);
                    if (State == BLEDeviceState.Connected &&
                        onRSSIReceived != null)
                    {
                        if (onRSSIReceived.GetInvocationList().Length != 0)
                            owner.AddToQueue(this, () => gattDevice.ReadRemoteRssi()); ;
                    }
                }
            }
        }

        static readonly byte[] BASE_UUID =
        {
         0x0E,
         0x02,
         0xD9,
         0xE6,
         0x37,
         0x1A,
         0x4E,
         0x25,
         0x8B,
         0x93,
         0x6A,
         0x9D,
         0xA9,
         0x77,
         0x3E,
         0xF9
        };

        /// <summary>
        /// Puts the six address bytes in order at the start of a 16-byte array and fills the rest
        /// from BASE_UUID at the same positions; e.g. 01:23:45:67:89:AB gives bytes 0x01 to 0xAB at
        /// indexes 0 to 5 and BASE_UUID bytes at indexes 6 to 15.
        /// </summary>
        internal static Guid DeviceToUUID(BluetoothDevice device)
        {
            var address = device.Address;

            var tmp = new byte[16];

            int offset = 0;
            var parts = address.Split(':');
            foreach (string s in parts)
            {
                tmp[offset++] = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
            }
            Array.Copy(BASE_UUID, offset, tmp, offset, tmp.Length - offset);

            return new Guid(tmp);
        }

        /// <summary>
        /// Inverse of DeviceToUUID: ToByteArray returns the bytes in the order the Guid was built
        /// from, so the first six give back the address, e.g. 01:23:45:67:89:AB, as upper-case hex
        /// joined by colons.
        /// </summary>
        internal static String GuidToAddress(Guid identifier)
        {
            var address = identifier.ToByteArray();
            var addrsb = new StringBuilder();
            for (int i = 0; i < 6; i++)
            {
                if (addrsb.Length > 0)
                    addrsb.Append(":");
                addrsb.Append(address[i].ToString("X2"));
            }
            return addrsb.ToString();
        }
    }
}
