/*
 * Binds a platform object to one BLE device and its GATT server description, then follows the
 * link. A device state handler requests the MTU, has the subclass re-initialize, and moves State
 * between Connecting, the initial connected state and Disconnected. connectedEvent lets
 * WaitForConnect block until a connection or a drop. Properties are created on demand by the
 * subclass and cached by type name, and characteristic notifications go to listeners registered
 * per UUID. InitializePlatform must run once before any member that uses the device or server
 * description, and Disconnect tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLE.GATT;
using BLE.Content;

namespace BLE.HI
{
    abstract internal class BasePlatform : IHIPlatform
    {
        /// <summary>
        /// Once a successful InitializePlatform sets this, nothing clears it, not even Disconnect,
        /// so a second InitializePlatform on the same instance throws.
        /// </summary>
        internal IBLEDevice device;
        /// <summary>
        /// Property cache keyed by Type.FullName. Get and GetProperty find a property only after
        /// InitializeProperty has stored it here under that name, and Disconnect empties it.
        /// </summary>
        internal Dictionary<string, IHIProperty> properties;
        /// <summary>
        /// Notification listeners per characteristic UUID. An entry exists only while its list is
        /// non-empty, which ties AddDeviceListener to the first add and RemoveDeviceListener to the
        /// last removal.
        /// </summary>
        internal Dictionary<Guid, List<DataChanged>> listeners;
        internal GATTServerDescription serverDescription;
        
        abstract public Task<byte[]> GetData(Guid uuid);
        abstract public Task SetData(Guid uuid, byte[] data);
        abstract public Task Read(IHIProperty[] properties, HIProgressReading progress = null);
        abstract public Task AddChangeListeners(IHIProperty[] properties, PropertyChanged changeListeners);

        abstract internal void AddDeviceListener(Guid uuid);
        abstract internal void RemoveDeviceListener(Guid uuid);
        abstract internal Task InitializeProperty(String name,bool create=true,bool force=false);
        /// <summary>
        /// Runs on every connect, after the MTU request. If it leaves State at Connecting, the
        /// caller promotes it to InitialConnectedState; any other state it sets is kept.
        /// </summary>
        abstract internal Task ReInitializeAfterReconnect();

        /// <summary>
        /// Becomes true only through Disconnect, and InitializePlatform resets it. WaitForConnect
        /// checks it after waking to tell a teardown from an ordinary drop.
        /// </summary>
        internal bool disconnectedFromPlatform = false;
        /// <summary>
        /// Limits drop handling to once per connection loss, because the device may report several
        /// non-connected states in a row. It is cleared when the device reports Connected.
        /// </summary>
        internal bool disconnectedWasCalled = false;
        /// <summary>
        /// Backing field for State; assign through State so that OnConnectionStateChanged fires.
        /// </summary>
        internal HIPlatformConnectionState state = HIPlatformConnectionState.Connecting;
        /// <summary>
        /// Signalled while connected. Disconnected() also signals it so blocked waiters wake on a
        /// drop, and the drop handler then resets it so later waits block until the next connect.
        /// </summary>
        internal ManualResetEvent connectedEvent;
        internal IHIPlatformDebugHook debugHook;
        internal HIInterfaceType interfaceType = HIInterfaceType.None;

        private OperationQueue<Object> operations;
        public OperationQueue<Object> Operations
        {
            get
            {
                return operations;
            }
        }


        /// <summary>
        /// Starts false, and Disconnect forces it back to false.
        /// </summary>
        public bool UseQueue { get; set; } = false;

        public virtual IHIPlatformDebugHook DebugHook
        {
            get
            {
                return debugHook;
            }
            set
            {
                debugHook = value;
            }
        }

        public HIInterfaceType InterfaceType
        {
            get
            {
                return interfaceType;
            }
            set
            {
                interfaceType = value;
            }
        }

        /// <summary>
        /// Resets the state, bond method and bond start time, binds the device and server
        /// description, and subscribes to device state changes. For a device that is already
        /// connected it runs the connect sequence itself, because the subscription only delivers
        /// later changes.
        /// </summary>
        public virtual async Task InitializePlatform(IBLEDevice device, GATTServerDescription serverDescription)
        {
            State = HIPlatformConnectionState.Connecting;
            TrustedBondMethod = HIPlatformTrustedBondMethod.None;
            TrustedBondStarted = new DateTime();
            disconnectedFromPlatform = false;
            if (this.device != null)
                throw new PlatformAlreadyInitializedException();
            this.device = device;
            this.serverDescription = serverDescription;
            this.device.OnDeviceStateChanged += DeviceConnectionChanged;
            if (this.device.State == BLEDeviceState.Connected)
            {
                await this.device.RequestMTU(GNConstants.NormalMTU);
                // Unlike the state handler, this path signals connectedEvent before
                // re-initialization, so WaitForConnect callers can resume while
                // ReInitializeAfterReconnect is still running.
                connectedEvent.Set();
                try
                {
                    await ReInitializeAfterReconnect();
                    // Promotes only from Connecting, so a state set in the meantime, for example
                    // by a drop, is kept.
                    if (State == HIPlatformConnectionState.Connecting)
                    {
                        State = InitialConnectedState;
                    }

                }
                catch (BLEDeviceDisconnectedException e)
                {

                }
            }
        }


        protected BasePlatform()
        {
            properties = new Dictionary<string, IHIProperty>();
            listeners = new Dictionary<Guid, List<DataChanged>>();
            connectedEvent = new ManualResetEvent(false);
            operations = new OperationQueue<Object>();
            // Maps each direct-streaming service UUID to the OS it indicates;
            // GetSupportedDirectStreamingPlatformOS looks up exactly these keys.
            DirectStreamToPlatformMapper = new Dictionary<Guid, PlatformOS>()
            {
                {GNConstants.ASHAService, PlatformOS.Android },
                {GNConstants.LeaService,PlatformOS.iOS }
            };
        }


        public IBLEDevice Device
        {
            get
            {
                return device;
            }
        }

        public GATTServerDescription ServerDescription
        {
            get
            {
                return serverDescription;
            }
        }
        /// <summary>
        /// The base platform has no bond information and never reports a bond in progress;
        /// subclasses with trusted bonds override these.
        /// </summary>
        public virtual TrustedBondInformation? CurrentTrustedBondInformation
        {
            get => null;
        }

        public virtual bool InTrustedBondCreation
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// An async void event handler with three branches. Connected re-initializes the platform.
        /// Disconnected handles a drop. Any other device state also counts as a drop, but returns
        /// the platform to Connecting.
        /// </summary>
        async private void DeviceConnectionChanged(IBLEDevice device)
        {
            if (device.State == BLEDeviceState.Connected)
            {
                // A new connection re-arms the once-per-loss drop handling below.
                disconnectedWasCalled = false;
                try
                {
                    await this.device.RequestMTU(GNConstants.NormalMTU);
                    // While WaitingForBoot, the state and re-initialization are left alone; only
                    // the MTU request and the event signal happen.
                    if (State != HIPlatformConnectionState.WaitingForBoot)
                    {
                        State = HIPlatformConnectionState.Connecting;
                        await ReInitializeAfterReconnect();
                        if (State == HIPlatformConnectionState.Connecting)
                        {
                            // Promotion to TrustedConnected waits 2000 ms first; any other initial
                            // state is set at once.
                            if (InitialConnectedState == HIPlatformConnectionState.TrustedConnected)
                                await Task.Delay(2000);
                            State = InitialConnectedState;
                        }

                    }
                    
                    // Signalled only after re-initialization has finished, so waiters resume on a
                    // fully prepared platform.
                    connectedEvent.Set();
                }
                catch (BLEDeviceException e)
                {
                    // A reconnect that cannot be re-initialized counts as a drop, so waiters are
                    // released and the state leaves Connecting.
                    Disconnected();
                }
            }
            else if (device.State == BLEDeviceState.Disconnected)
            {
                // Only the first report of a loss is handled; repeated reports are ignored until
                // the next Connected.
                if (!disconnectedWasCalled)
                {
                    disconnectedWasCalled = true;
                    Disconnected();
                    // Disconnected() has just set the event, so threads already waiting are
                    // released, and this reset makes later waits block until the next connect.
                    connectedEvent.Reset();
                    if(State!=HIPlatformConnectionState.WaitingForBoot)
                        State = HIPlatformConnectionState.Disconnected;
                }
            }
            else
            {
                // Intermediate device states are handled like a drop, but the platform state
                // becomes Connecting instead of Disconnected.
                if (!disconnectedWasCalled)
                {
                    disconnectedWasCalled = true;
                    Disconnected();
                    connectedEvent.Reset();
                    if (State != HIPlatformConnectionState.WaitingForBoot)
                        State = HIPlatformConnectionState.Connecting;
                }
            }
        }

        /// <summary>
        /// Blocks a thread-pool thread until connectedEvent is signalled, and returns at once if it
        /// already is.
        /// </summary>
        internal async Task WaitForConnect()
        {
            await Task.Run(() =>
            {
                connectedEvent.WaitOne();
            });
            // Disconnected() signals the event too, so waking does not mean connected: after an
            // explicit Disconnect this throws, while an ordinary drop returns normally.
            if (disconnectedFromPlatform)
                throw new BLEDeviceDisconnectedException(device);
        }

        /// <summary>
        /// True when the server description lists a characteristic with this UUID. It needs
        /// InitializePlatform to have set the description.
        /// </summary>
        public bool HasSupport(Guid uuid)
        {
            return serverDescription.LookupCharacteristicsByUUID(uuid) != null;
        }

        /// <summary>
        /// Throws HIUnsupportedException for a UUID the server does not list. The same delegate may
        /// be added more than once, and it is then called once per registration.
        /// </summary>
        public void AddListener(Guid uuid, DataChanged listener)
        {
            if (HasSupport(uuid))
            {
                if (!listeners.ContainsKey(uuid))
                {
                    listeners.Add(uuid, new List<DataChanged>());
                    // The device-level subscription is made only for the first listener of a UUID.
                    AddDeviceListener(uuid);

                }
                listeners[uuid].Add(listener);
            }
            else
            {
                throw new HIUnsupportedException(device);
            }
        }

        /// <summary>
        /// Removes one registration of the delegate. Unsupported UUIDs, UUIDs without listeners and
        /// unregistered delegates are ignored without error.
        /// </summary>
        public void RemoveListener(Guid uuid, DataChanged listener)
        {
            if (HasSupport(uuid))
            {
                if (listeners.ContainsKey(uuid))
                {
                    List<DataChanged> list = listeners[uuid];
                    if (list.Contains(listener))
                    {
                        list.Remove(listener);
                        if (list.Count == 0)
                        {
                            listeners.Remove(uuid);
                            // Removing the last listener drops both the entry and the device-level
                            // subscription.
                            RemoveDeviceListener(uuid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A no-op in the base class that returns an already completed task.
        /// </summary>
        virtual public Task CreateTrustedBond()
        {
            return Task.FromResult<Object>(null);
        }

        /// <summary>
        /// The base class reports a trusted bond as present; InitialConnectedState likewise
        /// defaults to TrustedConnected.
        /// </summary>
        virtual public bool TrustedBond
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Passes the characteristic's UUID and data to each listener registered for it, in
        /// registration order.
        /// </summary>
        internal void CharacteristicChanged(IBLECharacteristics characteristics)
        {
            if (listeners.ContainsKey(characteristics.UUID))
            {
                // Iterates over a copy, so a listener may add or remove listeners during its
                // callback.
                foreach (DataChanged d in listeners[characteristics.UUID].ToArray())
                {
                    d(characteristics.UUID, characteristics.Data);
                }
            }
        }


        /// <summary>
        /// Returns the cached property if there is one. Otherwise it asks the subclass to
        /// initialize it with create=true and force=false, checks the cache again, and returns
        /// default(T) when nothing was stored.
        /// </summary>
        public async Task<T> Get<T>() where T : IHIProperty
        {
            String name = typeof(T).FullName;

            if (properties.ContainsKey(name))
                return (T)properties[name];
            await InitializeProperty(name);
            if (properties.ContainsKey(name))
                return (T)properties[name];
            return default(T);
        }

        /// <summary>
        /// Non-generic form of Get for a runtime Type; returns null when the subclass stores
        /// nothing under the type's FullName.
        /// </summary>
        public async Task<IHIProperty> GetProperty(Type property)
        {
            String name = property.FullName;

            if (properties.ContainsKey(name))
                return properties[name];
            await InitializeProperty(name);
            if (properties.ContainsKey(name))
                return properties[name];
            return null;
        }
        // Used to create HIProperties when needed... 

        internal virtual IHIProperty CreateProperty(GATTCharacteristic gc)
        {
            // Resolves AssemblyName with Type.GetType and calls the type's parameterless
            // constructor. An unresolvable name gives null; a type without that constructor, or
            // one that does not implement IHIProperty, throws.
            Type t = Type.GetType(gc.AssemblyName);
            if (t != null)
            {
                return (IHIProperty)Activator.CreateInstance(t);
            }
            else
                return null;
        }

        /// <summary>
        /// Raises OnConnectionStateChanged synchronously on the calling thread.
        /// </summary>
        internal void NotifyConnectionStateChanged()
        {
            OnConnectionStateChanged?.Invoke(this, State);
        }
        internal void NotifyLostTrustedConnection()
        {
            OnLostTrustedConnection?.Invoke(this);
        }

        public event ConnectionStateChanged OnConnectionStateChanged;
        public event TustedConnectionLost OnLostTrustedConnection;


        public HIPlatformConnectionState State
        {
            get
            {
                return state;
            }
            internal set
            {
                // Assigning the current value again raises no event.
                if (state != value)
                {
                    state = value;
                    NotifyConnectionStateChanged();
                }
            }
        }


        /// <summary>
        /// Tears the platform down on request. Properties are told while still cached, the flag
        /// makes WaitForConnect throw, and the handler is unsubscribed before device.Disconnect so
        /// the resulting state change skips the drop logic.
        /// </summary>
        internal virtual void Disconnect()
        {
            foreach (IHIProperty property in properties.Values)
            {
                PlatformProperty sp = property as PlatformProperty;
                if (sp != null)
                {
                    sp.Disconnected();
                }
            }
            disconnectedFromPlatform = true;
            device.OnDeviceStateChanged -= DeviceConnectionChanged;
            device.Disconnect();
            // With the caches cleared, the Disconnected() call below reaches no property; it only
            // signals connectedEvent so waiters wake and throw.
            properties.Clear();
            listeners.Clear();
            UseQueue = false;
            State = HIPlatformConnectionState.Disconnected;
            Disconnected();
        }



        public HIPlatformTrustedBondMethod TrustedBondMethod { get; internal set; } = HIPlatformTrustedBondMethod.None;

        /// <summary>
        /// Base defaults are zero passcode attempts left and a Normal battery level.
        /// </summary>
        public virtual Task<uint> GetPasscodeAttempsLeft()
        {
            return Task.FromResult<uint>(0);
        }


        public virtual Task<HIPlatformBatteryLevel> GetBatteryLevel()
        {
            return Task.FromResult<HIPlatformBatteryLevel>(HIPlatformBatteryLevel.Normal);
        }



        /// <summary>
        /// These methods are not async, so the exception is thrown at the call itself rather than
        /// through a faulted task; only overriding platforms can create or establish a bond.
        /// </summary>
        virtual public Task<TrustedBondInformation> CreateTrustedBondUsingBoot()
        {
            throw new CannotCreateTrustedBondException(device);
        }

        virtual public Task CreateTrustedBondForDFU()
        {
            throw new CannotCreateTrustedBondException(device);
        }

        virtual public Task<TrustedBondInformation> CreateTrustedBondUsingPasscode(string passcode)
        {
            throw new CannotCreateTrustedBondException(device);
        }

        /// <summary>
        /// Not virtual; it just returns a completed task.
        /// </summary>
        public Task CancelCreateTrustedBond()
        {
            return Task.FromResult<Object>(null);
        }

        virtual public Task EstablishTrustedBond(TrustedBondInformation information)
        {
            throw new CannotCreateTrustedBondException(device);
        }

        /// <summary>
        /// Starts at default(DateTime), and InitializePlatform resets it to that value.
        /// </summary>
        public DateTime TrustedBondStarted { get; internal set; } = new DateTime();

        /// <summary>
        /// Handles a loss of the device. It releases WaitForConnect callers, marks the state
        /// Disconnected, and calls DeviceDisconnected on each cached PlatformProperty, whereas
        /// Disconnect calls their Disconnected method.
        /// </summary>
        internal virtual void Disconnected()
        {
            connectedEvent.Set();
            State = HIPlatformConnectionState.Disconnected;
            foreach(IHIProperty property in properties.Values)
            {
                PlatformProperty sp = property as PlatformProperty;
                if (sp != null)
                {
                    sp.DeviceDisconnected();
                }
            }
        }


        /// <summary>
        /// The state a connect is promoted to after re-initialization. The base value,
        /// TrustedConnected, also triggers the 2000 ms delay in the state handler.
        /// </summary>
        internal virtual HIPlatformConnectionState InitialConnectedState
        {
            get
            {
                return HIPlatformConnectionState.TrustedConnected;
            }
        }

        /// <summary>
        /// Builds a snapshot of every service, listing each characteristic whose RefName resolves
        /// to a type with a property. Each entry holds the name, handle, UUID, raw data and
        /// ToString text. Other characteristics are left out, and an exception from any read aborts
        /// the whole readout.
        /// </summary>
        virtual public async Task<HIContent> ReadoutAllSettings()
        {
            GATTServerDescription sd = ServerDescription;
            HIContent hic = new HIContent();
            foreach (GATTServiceDescription s in sd.Services)
            {
                ServiceContent sic = new ServiceContent();
                sic.Name = s.Name;
                sic.UUID = s.UUID;
                hic.Services.Add(sic);
                foreach (GATTCharacteristic c in s.Characteristics)
                {
                    Type pt = Type.GetType(c.RefName);
                    IHIProperty p = pt != null ? await GetProperty(pt) : null;
                    if (p != null)
                    {
                        if (p.Readable)
                        {
                            // Properties are read one after another; non-readable ones contribute
                            // whatever Data they already hold.
                            await p.Read();
                        }
                        PropertyContent cic = new PropertyContent();
                        cic.Name = c.Name;
                        cic.Handle = c.Handle;
                        cic.UUID = c.UUID;
                        cic.Value = p.Data;
                        cic.Content = p.ToString();
                        sic.Properties.Add(cic);
                    }
                }
            }
            return hic;
        }

        internal readonly Dictionary<Guid, PlatformOS> DirectStreamToPlatformMapper;

        /// <summary>
        /// Asks the device to discover only the mapped services and maps each one found to its OS;
        /// a null discovery result gives an empty list.
        /// </summary>
        public async Task<IEnumerable<PlatformOS>> GetSupportedDirectStreamingPlatformOS()
        {
            var foundServices = await device.DiscoverServices(DirectStreamToPlatformMapper.Keys.ToList());
            if(foundServices is null)
                return new List<PlatformOS>();
            // Filters again, so an unmapped service cannot cause a KeyNotFoundException. The
            // result is lazy and is evaluated when enumerated.
            return foundServices.Where(x=>DirectStreamToPlatformMapper.ContainsKey(x.UUID)).Select(x => DirectStreamToPlatformMapper[x.UUID]);
        }
    }
}
