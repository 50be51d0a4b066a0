/*
 * Stands in for a BLE device whose operations go through a RemoteBLEManager. Each public async
 * method resets a manual-reset handle, sends the request through the manager, then blocks on a
 * worker thread until the manager calls an internal callback (UpdateState, BondStateChanged,
 * OntMtu or OnServiceDiscoveryCompleted) that stores the result and sets the handle, or until a
 * timeout. The handle is reset before sending so that a stale signal can't release the wait, while
 * a reply arriving right after the send is still seen. Discovered services are cached and reused.
 * On disconnection the cache is cleared, and each service is told to release its own waits. RSSI
 * updates are registered with the manager only while listeners are attached.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BLE.Remote
{
    internal class RemoteBLEDevice : IBLEDevice
    {
        /// <summary>
        /// Returns the live list, which OnServiceDiscoveryCompleted fills and Disconnected clears.
        /// </summary>
        public List<IBLEService> Services {
            get {
                return services;
            }
        }
        public string Name
        {
            get
            {
                return name ?? UUID.ToString();
            }
            set
            {

                // Only a real change raises the event. The constructor's assignment runs before
                // any handler can be attached.
                if (name != value)
                {
                    name = value;
                    OnDeviceNameChanged?.Invoke(this);
                }
            }
        }

        public BLEDeviceState State { get; private set; }
        public Guid UUID { get; private set; }

        public event DeviceBondStateChanged OnDeviceBondStateChanged;
        public event DeviceStateChanged OnDeviceStateChanged;
        public event DeviceNameChanged OnDeviceNameChanged;
        private event RSSINotify rssiListerners;
        public event RSSINotify OnRSSIReceived
        {
            add
            {
                // The manager is told to send RSSI only when the first handler arrives. Adding a
                // second handler, even the same delegate again, gives a count of 2 and no second
                // registration.
                rssiListerners += value;
                if (rssiListerners.GetInvocationList().Length == 1)
                {
                    manager.RegisterRSSI(this);
                }
            }
            remove
            {
                rssiListerners -= value;
                // Once the last handler is removed the delegate becomes null, which is why null is
                // checked before GetInvocationList.
                if (rssiListerners == null || rssiListerners.GetInvocationList().Length == 0)
                {
                    manager.UnregisterRSSI(this);
                }
            }
        }

        RemoteBLEManager manager;
        /// <summary>
        /// Manual-reset handles stay signalled after Set until the next Reset, so a reply that
        /// lands before the wait begins is still seen.
        /// </summary>
        EventWaitHandle connectionStateHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        EventWaitHandle bondStateHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        EventWaitHandle serviceDiscoveryStateHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        EventWaitHandle mtuHandler = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Stays Unavailable until the manager reports a state through BondStateChanged.
        /// </summary>
        BLEBondState bondState = BLEBondState.Unavailable;

        private List<IBLEService> services = new List<IBLEService>();
        private string name;


        internal RemoteBLEDevice(RemoteBLEManager manager, string name, Guid uuid, BLEDeviceState state)
        {
            this.manager = manager;
            this.Name = name;
            this.UUID = uuid;
            this.State = state;
        }
        /// <summary>
        /// The timeout is in milliseconds as given to WaitOne, and -1 means no limit. A device that
        /// is already Connected returns at once without contacting the manager.
        /// </summary>
        public async Task<BLEDeviceState> Connect(int timeout = -1, bool autoConnect = true)
        {
            if (State == BLEDeviceState.Connected)
                return State;
            connectionStateHandle.Reset();
            manager.ConnectDevice(this);

            return await Task.Run(() =>
            {
                if (timeout == -1)
                {
                    // Without a timeout, a report of Connecting also sets the handle, so the loop
                    // keeps waiting until State leaves Connecting. The recheck after Reset catches
                    // an update that landed between the wake and the reset. Example: Connecting,
                    // then Connected, gives two signals and returns Connected.
                    connectionStateHandle.WaitOne();
                    while (State == BLEDeviceState.Connecting)
                    {
                        connectionStateHandle.Reset();
                        if (State != BLEDeviceState.Connecting)
                            break;
                        connectionStateHandle.WaitOne(timeout);
                    };
                }
                else
                {
                    // With a timeout, one signal or the expiry ends the wait, so the returned
                    // State may still be Connecting or the previous state.
                    connectionStateHandle.WaitOne(timeout);
                }

                return State;
            });
        }

        /// <summary>
        /// The wait polls every 500 ms and stops as soon as the device leaves Connected or the
        /// bond timeout passes, so either ends the bond attempt with whatever bond state it had.
        /// </summary>
        public async Task<BLEBondState> CreateBond()
        {
            if (bondState != BLEBondState.Bonded)
            {
                bondStateHandle.Reset();
                manager.CreateBond(this);

                return await Task.Run(() =>
                {
                    using (var expiry = new CancellationTokenSource(RemoteSettings.CREATE_BOND_TIMEOUT))
                    {
                        while (State == BLEDeviceState.Connected && bondState != BLEBondState.Bonded && !expiry.IsCancellationRequested)
                        {
                            bondStateHandle.Reset();
                            // Disconnected also sets this handle, so a disconnection wakes the
                            // poll at once instead of after up to 500 ms.
                            bondStateHandle.WaitOne(500);
                        }
                    }
                    return BondedState;
                });
            }

            return BLEBondState.Bonded;
        }

        /// <summary>
        /// The size the host reports is returned; the requested value only when no reply comes
        /// within the timeout.
        /// </summary>
        public async Task<uint> RequestMTU(uint mtu)
        {
            mtuHandler.Reset();
            manager.RequestMTU(this, (int)mtu);

            bool replied = false;
            await Task.Run(() =>
            {
                // The bond timeout setting bounds this wait; the flag is true only if OntMtu set
                // the handle in time.
                replied = mtuHandler.WaitOne(RemoteSettings.CREATE_BOND_TIMEOUT);
            });

            return replied ? MTU : mtu;
        }

        /// <summary>
        /// Holds 23 until the host reports a size through OntMtu.
        /// </summary>
        private int mtu = 23;
        public uint MTU
        {
            get
            {
                return (uint)mtu;
            }

        }



        internal void OntMtu(int size)
        {
            // Stores the size before setting the handle, so RequestMTU reads the new value once it
            // wakes.
            mtu = size;
            mtuHandler.Set();
        }

        public BLEBondState BondedState
        {
            get
            {

                return bondState;
            }
            internal set
            {
                bondState = value;
            }
        }

        internal void BondStateChanged(BLEBondState state)
        {
            // A repeated report of the same state neither sets the handle nor raises the event, so
            // CreateBond's poll keeps running.
            if (bondState != state)
            {
                this.BondedState = state;
                bondStateHandle.Set();

                if (OnDeviceBondStateChanged != null)
                    OnDeviceBondStateChanged(this);
            }
        }

        public async Task<BLEDeviceState> Disconnect()
        {
            // Waits up to DISCONNECT_TIMEOUT for UpdateState, so the returned State may still be
            // the old one if no update arrived. An already disconnected device still forwards the
            // request but does not wait.
            if (State != BLEDeviceState.Disconnected)
            {
                connectionStateHandle.Reset();

                manager.DisconnectDevice(this);
                await Task.Run(() =>
                {
                    connectionStateHandle.WaitOne(RemoteSettings.DISCONNECT_TIMEOUT);
                });
            }
            else
            {
                manager.DisconnectDevice(this);
            }
            return State;
        }

        private IBLEService GetService(Guid serviceUUID)
        {

            foreach (var e in services)
                if (e.UUID.Equals(serviceUUID))
                    return e;

            return null;
        }

        public async Task<List<IBLEService>> DiscoverServices(List<Guid> serviceUUIDs = null)
        {
            // Only uncached services are requested. If every requested one is cached, the host
            // isn't contacted. A null or empty list sends an empty request and returns every
            // cached service after the wait.
            serviceUUIDs = serviceUUIDs ?? new List<Guid>();
            List<Guid> servicesToDiscover = new List<Guid>();
            if (services != null)
            {
                foreach (Guid serviceUUID in serviceUUIDs)
                {
                    if (GetService(serviceUUID) == null)
                        servicesToDiscover.Add(serviceUUID);
                }
            }


            // Example: request [A, B] with A cached asks only for B; if B never arrives before the
            // timeout, the result holds just A.
            if (serviceUUIDs != null && serviceUUIDs.Count > 0 && servicesToDiscover.Count == 0)
            {
                return MapRequestedToFoundServices(serviceUUIDs);
            }

            serviceDiscoveryStateHandle.Reset();
            manager.DiscoverServices(this, servicesToDiscover);

            await Task.Run(() =>
            {
                serviceDiscoveryStateHandle.WaitOne(RemoteSettings.DISCOVER_TIMEOUT);
            });
            return MapRequestedToFoundServices(serviceUUIDs);
        }

        /// <summary>
        /// The result keeps the requested order and leaves out any service not found.
        /// </summary>
        private List<IBLEService> MapRequestedToFoundServices(List<Guid> characteristicsUUID)
        {
            var retVal = new List<IBLEService>();
            if (characteristicsUUID == null || characteristicsUUID.Count == 0)
                retVal.AddRange(services);
            else
            {
                foreach (var c in characteristicsUUID)
                {
                    var d = GetService(c);
                    if (d != null)
                        retVal.Add(d);
                }
            }
            return retVal;
        }

        internal void OnServiceDiscoveryCompleted(byte[] bytes, ref int position)
        {
            // Reads an Int32 count and then that many 16-byte UUIDs. Known UUIDs are skipped, so
            // repeated discovery adds no duplicates. The handle is set only after parsing, so the
            // waiter sees the full list.
            int n = BitConverter.ToInt32(bytes, position);
            position += 4;
            for (int i = 0; i < n; i++)
            {
                Guid serviceUUID = MarshallingUtility.DeserializeUUID(bytes, ref position);
                if (GetService(serviceUUID) == null)
                {
                    services.Add(new RemoteBLEService(manager, this, serviceUUID));
                }
            }
            serviceDiscoveryStateHandle.Set();
        }

        internal void UpdateRSSI(int rssi)
        {
            if (rssiListerners != null)
                rssiListerners(this, rssi);
        }

        internal void UpdateState(BLEDeviceState state)
        {
            // Same-state reports are ignored and wake nothing. State is updated and the cache
            // cleared before the event runs and before the handle is set, so Connect and
            // Disconnect read the new state when they wake.
            if (this.State != state)
            {              
                this.State = state;
                if(state == BLEDeviceState.Disconnected)
                {
                    Disconnected();
                }
                if (OnDeviceStateChanged != null)
                    OnDeviceStateChanged(this);
                connectionStateHandle.Set();
            }

        }

        /// <summary>
        /// Releases pending CreateBond, Connect and Disconnect waits, cascades to every service,
        /// then empties the cache so the next DiscoverServices asks the host again.
        /// </summary>
        internal void Disconnected()
        {
            bondStateHandle.Set();
            connectionStateHandle.Set();
            foreach (IBLEService service in services)
            {
                (service as RemoteBLEService).Disconnected();
            }
            services.Clear();
        }
    }
}
