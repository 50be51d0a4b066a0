/*
 * Caller-side methods serialize a 16-byte device UUID, plus any service and characteristic UUIDs
 * or values, into a payload and send it under a command name through the proxy connection. Replies
 * come back through OnData, which passes the name and payload to one handler. Each handler reads
 * the payload with a running position, finds the device (and its service or characteristic) in
 * deviceCache, and calls into that object, which sets the wait handle its own pending call is
 * blocked on. The device cache, the retrieved-device list, the cached host information, the host
 * state and the scan callback are all shared between the request methods and the reply handlers.
 */
using BLE.HI;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common;

namespace BLE.Remote
{
    /// <summary>
    /// Turns API calls into named commands sent over the proxy and routes replies by command name
    /// to the handlers registered in SetupHandlers. Devices are cached per UUID, so each device has
    /// one object.
    /// </summary>
    internal class RemoteBLEManager : IBLEManager, Common.IManager
    {
        /// <summary>
        /// The proxy connection, not a BLE manager. Every command leaves through it, and its link
        /// state decides what State reports.
        /// </summary>
        private IBLEProxyConnection manager;
        /// <summary>
        /// Besides holding the scan callback, this field is the scanning flag: IsScanning is just a
        /// non-null check on it.
        /// </summary>
        FoundScannedDevice foundScannedDeviceDelegate;
        /// <summary>
        /// Null until the first OnHostInfo reply. GetHostInformation sends a request only while
        /// this is null.
        /// </summary>
        BLEHostInformation information;
        /// <summary>
        /// Starts as PoweredOn and is overwritten by each OnHostStateChanged. It is only reported
        /// while the proxy link is CONNECTED.
        /// </summary>
        BLEState hostState = BLEState.PoweredOn;

        public event BLEStateChanged OnStateChanged;
        public PlatformOS Platform => PlatformOS.Remote;

        private delegate void CommandHandle(string command, byte[] payload);
        /// <summary>
        /// Lookups use the default string comparer, so a reply's command name must match a key
        /// exactly, including case.
        /// </summary>
        private Dictionary<string, CommandHandle> handles = new Dictionary<string, CommandHandle>();
        /// <summary>
        /// Manual reset: once a reply sets it, it stays set until RetrieveDevices resets it before
        /// the next request.
        /// </summary>
        private EventWaitHandle retrieveDevices = new EventWaitHandle(false, EventResetMode.ManualReset);
        private EventWaitHandle hostInformationEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private List<IBLEDevice> retrievedDevices = new List<IBLEDevice>();
        /// <summary>
        /// Some handlers look devices up here and drop replies for unknown UUIDs. Others go through
        /// Wrap and create the device instead.
        /// </summary>
        private Dictionary<Guid, RemoteBLEDevice> deviceCache = new Dictionary<Guid, RemoteBLEDevice>();

        public RemoteBLEManager(IBLEProxyConnection manager)
        {
            // The handlers must be in place before subscribing to OnData, so no reply arrives to
            // an empty table.
            SetupHandlers();

            this.manager = manager;
            this.manager.OnData += OnData;
            this.manager.OnManagerStateChanged += OnManagerStateChanged;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each command name can be registered only
        /// once.
        /// </summary>
        private void SetupHandlers()
        {
            handles.Add("OnDeviceFound", OnDeviceFound);
            handles.Add("OnRSSI", OnRSSI);
            handles.Add("OnStateChanged", OnStateUpdate);
            handles.Add("OnRetrieveDevices", OnRetriveDevicesCompleted);
            handles.Add("OnServiceDiscoveryCompleted", OnDiscoverServices);

            handles.Add("OnCharacteristicsDiscoveryCompleted", OnDiscoverCharacteristics);
            handles.Add("OnDescriptorDiscoveryCompleted", OnDiscoverDescriptors);
            handles.Add("OnRead", OnReadCompleted);
            handles.Add("OnReadFailed", OnReadFailed);

            handles.Add("OnWrite", OnWriteCompleted);
            handles.Add("OnWriteFailed", OnWriteFailed);

            handles.Add("OnNotify", OnNotify);

            handles.Add("OnMTU", OnMTU);
            handles.Add("OnHostInfo", OnHostInformation);
            handles.Add("OnName", OnNameUpdated);
            handles.Add("OnHostStateChanged", OnHostStateChanged);
            handles.Add("OnBondStateChanged", OnBondStateChanged);

        }

        /// <summary>
        /// The incoming link state is not used directly. State maps every link state other than
        /// CONNECTED to PoweredOff, and subscribers get that value.
        /// </summary>
        private void OnManagerStateChanged(ManagerState state)
        {
            if (OnStateChanged != null)
                OnStateChanged(State);
        }

        /// <summary>
        /// Payload: a 4-byte count, then that many device records. Known UUIDs reuse the cached
        /// object, so its name and state are overwritten in place, and events fire only for values
        /// that changed.
        /// </summary>
        private void OnRetriveDevicesCompleted(string command, byte[] data)
        {

            var devices = new List<IBLEDevice>();
            int position = 0;
            // With a count of 0 the loop is skipped, and an empty list still sets the handle and
            // wakes the waiting caller.
            int count = BitConverter.ToInt32(data, position);
            position += 4;
            for (int i = 0; i < count; i++)
            {
                var deviceInfo = MarshallingUtility.DeserializeDevice(data, ref position, null);
                var rDevice = Wrap(deviceInfo.UUID);
                rDevice.Name = deviceInfo.Name;
                (rDevice as RemoteBLEDevice).UpdateState(((BLEDeviceState)Enum.Parse(typeof(BLEDeviceState), deviceInfo.State)));
                devices.Add(rDevice);
            }
            // Only one RetrieveDevices reply is expected at a time; every reply fills a new list
            // and hands it on whole.
            retrievedDevices = devices;
            retrieveDevices.Set();

        }

        /// <summary>
        /// Layout: a 16-byte device UUID, then the count and service UUIDs that the device reads
        /// from the same position. For an unknown UUID the reply is dropped and no handle is set.
        /// </summary>
        private void OnDiscoverServices(string command, byte[] data)
        {
            int position = 0;
            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            RemoteBLEDevice device;
            if (deviceCache.TryGetValue(deviceUUID, out device))
            {
                device.OnServiceDiscoveryCompleted(data, ref position);
            }
        }

        /// <summary>
        /// Layout: device UUID, service UUID, then the characteristic list read by the service. If
        /// the service is no longer in the device's list, for example after a disconnect cleared
        /// it, the reply is dropped and the service's wait runs to its timeout.
        /// </summary>
        private void OnDiscoverCharacteristics(string command, byte[] data)
        {
            int position = 0;
            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            RemoteBLEDevice device;
            if (deviceCache.TryGetValue(deviceUUID, out device))
            {
                var serviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
                var service = device.Services.Find(e => e.UUID.Equals(serviceUUID)) as RemoteBLEService;
                if (service != null)
                {
                    service.OnCharacteristicsDiscoveryCompleted(data, ref position);
                }
            }
        }

        private void OnDiscoverDescriptors(string command, byte[] data)
        {

        }

        /// <summary>
        /// Reads device, service and characteristic UUIDs in that order. The result is null if any
        /// of them is unknown, and position then stops partway, so callers must not read past it.
        /// </summary>
        private RemoteBLECharacteristics FindCharacteristicsFromBytes(byte[] data, ref int position)
        {
            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            RemoteBLEDevice device;
            if (deviceCache.TryGetValue(deviceUUID, out device))
            {
                var serviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
                var service = device.Services.Find(e => e.UUID.Equals(serviceUUID)) as RemoteBLEService;
                if (service != null)
                {
                    var characteristicsUUID = MarshallingUtility.DeserializeUUID(data, ref position);
                    // The result is null both when the UUID is unknown and when the entry is not a
                    // RemoteBLECharacteristics.
                    return service.Characteristics.Find(e => e.UUID.Equals(characteristicsUUID)) as RemoteBLECharacteristics;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: a 53-byte reply is 48 bytes of UUIDs, which leaves position at 48, plus a
        /// 5-byte value copied into svData.
        /// </summary>
        private void OnReadCompleted(string command, byte[] data)
        {
            int position = 0;
            var characteristics = FindCharacteristicsFromBytes(data, ref position);

            if (characteristics != null)
            {
                // Everything after the three UUIDs is the value; an empty remainder gives an empty
                // array, not null.
                var svData = new byte[data.Length - position];
                Array.Copy(data, position, svData, 0, svData.Length);
                characteristics.OnReadCompleted(true, svData);
            }
        }

        /// <summary>
        /// A failed read still carries the three UUIDs so the right characteristic is woken. It
        /// gets a null value, and any bytes after the UUIDs are ignored.
        /// </summary>
        private void OnReadFailed(string command, byte[] data)
        {
            int position = 0;
            var characteristics = FindCharacteristicsFromBytes(data, ref position);

            if (characteristics != null)
            {
                characteristics.OnReadCompleted(false, null);
            }
        }

        /// <summary>
        /// Write replies carry only the three UUIDs. Success or failure is told by the command
        /// name, not by the payload.
        /// </summary>
        private void OnWriteCompleted(string command, byte[] data)
        {
            int position = 0;
            var characteristics = FindCharacteristicsFromBytes(data, ref position);

            if (characteristics != null)
            {
                characteristics.OnWriteCompleted(true);
            }
        }

        private void OnWriteFailed(string command, byte[] data)
        {
            int position = 0;
            var characteristics = FindCharacteristicsFromBytes(data, ref position);

            if (characteristics != null)
            {
                characteristics.OnWriteCompleted(false);
            }
        }

        /// <summary>
        /// Same layout as a read reply: whatever follows the 48 UUID bytes is the notified value,
        /// possibly empty.
        /// </summary>
        private void OnNotify(string command, byte[] data)
        {
            int position = 0;
            var characteristics = FindCharacteristicsFromBytes(data, ref position);

            if (characteristics != null)
            {
                var svData = new byte[data.Length - position];
                Array.Copy(data, position, svData, 0, svData.Length);
                characteristics.OnNotify(svData);
            }
        }

        /// <summary>
        /// For an unknown device the size is dropped, so the device's RequestMTU times out and
        /// returns the size it asked for.
        /// </summary>
        private void OnMTU(string command, byte[] data)
        {
            int position = 0;
            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            RemoteBLEDevice device;
            if (deviceCache.TryGetValue(deviceUUID, out device))
            {
                // The 4-byte size follows right after the 16-byte device UUID.
                device.OntMtu(BitConverter.ToInt32(data, position));
            }
        }

        /// <summary>
        /// Payload is 20 bytes: the 16-byte device UUID, then the size as 4 bytes in BitConverter
        /// (machine) byte order, which is the same order OnMTU reads back.
        /// </summary>
        internal void RequestMTU(IBLEDevice device, int mtu)
        {
            MemoryStream ms = new MemoryStream();

            byte[] temp = MarshallingUtility.SerializeUUID(device.UUID);
            ms.Write(temp, 0, temp.Length);
            temp = BitConverter.GetBytes(mtu);
            ms.Write(temp, 0, temp.Length);

            manager.SendCommand("MTU", ms.ToArray());
        }

        /// <summary>
        /// No command is sent. Asking twice for the same UUID returns the same cached object.
        /// </summary>
        public IBLEDevice CreateDevice(Guid uuid)
        {
            return Wrap(uuid);
        }

        private void OnDeviceFound(string command, byte[] data)
        {



            int position = 0;
            // Enum.Parse below throws if the state string is not a BLEDeviceState name. The same
            // holds for the other handlers that parse state strings.
            var info = MarshallingUtility.DeserializeFoundDevice(data, ref position);
            var device = Wrap(info.UUID);
            device.Name = info.Name;
            // This reaches only the device's RSSI listeners, if any. The scan callback gets the
            // RSSI separately below.
            device.UpdateRSSI(info.RSSI);
            device.UpdateState((BLEDeviceState)Enum.Parse(typeof(BLEDeviceState), info.State));

            // Wrap runs first, so a scanned device is cached even if no scan callback is set.
            foundScannedDeviceDelegate?.Invoke(device, info.Advertisement, info.RSSI);
        }

        /// <summary>
        /// The event is manual reset, so once set it stays set until GetHostInformation resets it
        /// for a new request.
        /// </summary>
        private void OnHostInformation(string command, byte[] date)
        {
            int position = 0;
            information = MarshallingUtility.DeserializeHostInformation(date, ref position);
            hostInformationEvent.Set();
        }

        public async Task<BLEHostInformation> GetHostInformation()
        {
            if (information == null)
            {
                // The reset comes before the send so a reply that arrives early still releases the
                // wait.
                hostInformationEvent.Reset();
                // The host info is fetched once and then cached; the wait has no timeout.
                manager.SendCommand("Host", null);

                await Task.Run(() => { hostInformationEvent.WaitOne(); });
            }
            return information;
        }

        /// <summary>
        /// The host's adapter state, which the proxy sends when the link comes up and on each change.
        /// </summary>
        private void OnHostStateChanged(string command, byte[] data)
        {
            int position = 0;
            // The name must match a BLEState member. The raised value still reads PoweredOff if
            // the proxy link is not CONNECTED at that moment.
            hostState = (BLEState)Enum.Parse(typeof(BLEState), MarshallingUtility.DeserializeString(data, ref position));
            if (OnStateChanged != null)
                OnStateChanged(State);
        }

        /// <summary>
        /// Layout: a 16-byte device UUID, then a 4-byte RSSI. If the device has no RSSI listeners
        /// the value is dropped.
        /// </summary>
        private void OnRSSI(string command, byte[] data)
        {
            int position = 0;
            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            int rssi = BitConverter.ToInt32(data, position);
            // Wrap creates a cached device for an unknown UUID instead of ignoring the message.
            var d = Wrap(deviceUUID) as RemoteBLEDevice;
            d.UpdateRSSI(rssi);
        }

        /// <summary>
        /// Layout: device UUID, then the state name. UpdateState acts only on a change, and a
        /// change to Disconnected also drops the device's services.
        /// </summary>
        private void OnStateUpdate(string command, byte[] data)
        {
            int position = 0;

            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            string state = MarshallingUtility.DeserializeString(data, ref position);
            var d = Wrap(deviceUUID) as RemoteBLEDevice;
            d.UpdateState((BLEDeviceState)Enum.Parse(typeof(BLEDeviceState), state));
        }

        /// <summary>
        /// BondStateChanged sets the bond handle only when the state differs, and that is what
        /// wakes the polling loop in CreateBond early.
        /// </summary>
        private void OnBondStateChanged(string command, byte[] data)
        {
            int position = 0;

            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            string state = MarshallingUtility.DeserializeString(data, ref position);
            var d = Wrap(deviceUUID) as RemoteBLEDevice;
            d.BondStateChanged((BLEBondState)Enum.Parse(typeof(BLEBondState), state));
        }

        /// <summary>
        /// Goes through the Name setter, so OnDeviceNameChanged fires only when the name actually
        /// differs.
        /// </summary>
        private void OnNameUpdated(string command, byte[] data)
        {
            int position = 0;

            var deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
            string name = MarshallingUtility.DeserializeString(data, ref position);
            var d = Wrap(deviceUUID);
            d.Name = name;
        }

        private void OnData(string command, byte[] data)
        {
            CommandHandle handle;
            // Commands with no registered handler are dropped without notice.
            if (handles.TryGetValue(command, out handle))
            {
                // The handler runs synchronously inside the proxy's OnData call, with the name
                // passed through unchanged.
                handle.Invoke(command, data);
            }
            else
            {
            }
        }

        public async Task<List<IBLEDevice>> RetrieveDevices(List<Guid> serviceUUIDs)
        {
            // With no service UUIDs no command is sent, and an empty list is returned.
            if (serviceUUIDs != null && serviceUUIDs.Count > 0)
            {
                // Reset before sending so an early reply is not missed. The wait below has no
                // timeout, so the task completes only when an OnRetrieveDevices reply arrives.
                retrieveDevices.Reset();
                var ms = new MemoryStream();
                var temp = MarshallingUtility.SerializeUUIDList(serviceUUIDs);
                ms.Write(temp, 0, temp.Length);
                manager.SendCommand("RetrieveDevices", ms.ToArray());

                return await Task.Run<List<IBLEDevice>>(() =>
                {
                    retrieveDevices.WaitOne();
                    // Each reply builds its own list, so a later reply leaves the list the
                    // caller holds untouched.
                    return retrievedDevices;
                });
            }
            return new List<IBLEDevice>();
        }

        /// <summary>
        /// The bond request is just the 16-byte device UUID. The outcome comes back through
        /// OnBondStateChanged.
        /// </summary>
        internal void CreateBond(RemoteBLEDevice device)
        {
            var ms = new MemoryStream();
            byte[] temp = MarshallingUtility.SerializeUUID(device.UUID);
            ms.Write(temp, 0, temp.Length);

            manager.SendCommand("Bond", ms.ToArray());
        }

        /// <summary>
        /// When the device asks for all services, servicesUUID is empty and that empty list is
        /// still serialized after the device UUID.
        /// </summary>
        internal void DiscoverServices(RemoteBLEDevice device, List<Guid> servicesUUID)
        {
            var ms = new MemoryStream();
            byte[] temp = MarshallingUtility.SerializeUUID(device.UUID);
            ms.Write(temp, 0, temp.Length);
            temp = MarshallingUtility.SerializeUUIDList(servicesUUID);
            ms.Write(temp, 0, temp.Length);

            manager.SendCommand("DiscoverServices", ms.ToArray());
        }

        /// <summary>
        /// Device UUID first, then service UUID, in the same order OnDiscoverCharacteristics reads
        /// them from the reply.
        /// </summary>
        internal void DiscoverCharacteristics(RemoteBLEService service, List<Guid> characteristicsUUID)
        {
            var ms = new MemoryStream();
            byte[] temp = MarshallingUtility.SerializeUUID(service.Device.UUID);
            ms.Write(temp, 0, temp.Length);

            temp = MarshallingUtility.SerializeUUID(service.UUID);
            ms.Write(temp, 0, temp.Length);

            temp = MarshallingUtility.SerializeUUIDList(characteristicsUUID);
            ms.Write(temp, 0, temp.Length);

            manager.SendCommand("DiscoverCharacteristics", ms.ToArray());
        }


        /// <summary>
        /// Every characteristic command starts with the device, service and characteristic UUIDs,
        /// 48 bytes, matching FindCharacteristicsFromBytes.
        /// </summary>
        internal void CharacteristicsToUUID(RemoteBLECharacteristics characteristics, MemoryStream ms)
        {

            byte[] temp = MarshallingUtility.SerializeUUID(characteristics.Service.Device.UUID);
            ms.Write(temp, 0, temp.Length);

            temp = MarshallingUtility.SerializeUUID(characteristics.Service.UUID);
            ms.Write(temp, 0, temp.Length);

            temp = MarshallingUtility.SerializeUUID(characteristics.UUID);
            ms.Write(temp, 0, temp.Length);
        }

        /// <summary>
        /// Only the 48-byte UUID prefix is sent. Notified values return as OnNotify replies with
        /// the same prefix.
        /// </summary>
        internal void AddNotify(RemoteBLECharacteristics characteristics)
        {
            var ms = new MemoryStream();
            CharacteristicsToUUID(characteristics, ms);
            manager.SendCommand("AddNotify", ms.ToArray());
        }

        /// <summary>
        /// The same 48-byte payload as AddNotify, under a different command name.
        /// </summary>
        internal void RemoveNotify(RemoteBLECharacteristics characteristics)
        {
            var ms = new MemoryStream();
            CharacteristicsToUUID(characteristics, ms);
            manager.SendCommand("RemoveNotify", ms.ToArray());
        }

        /// <summary>
        /// The reply comes as OnRead or OnReadFailed, both starting with the same 48-byte prefix.
        /// </summary>
        internal void Read(RemoteBLECharacteristics characteristics)
        {
            var ms = new MemoryStream();
            CharacteristicsToUUID(characteristics, ms);
            manager.SendCommand("Read", ms.ToArray());
        }

        /// <summary>
        /// Example: a 3-byte value gives a 51-byte payload, and the receiver reads the value as
        /// bytes 48 to 50.
        /// </summary>
        internal void Write(RemoteBLECharacteristics characteristics, byte[] value)
        {
            var ms = new MemoryStream();
            CharacteristicsToUUID(characteristics, ms);
            // The value has no length prefix; the receiver takes everything after the 48 UUID
            // bytes.
            ms.Write(value, 0, value.Length);
            manager.SendCommand("Write", ms.ToArray());
        }

        /// <summary>
        /// Replaces any earlier callback without stopping a scan first. A null filter is sent as an
        /// empty list, and a null callback sends the command but leaves IsScanning false.
        /// </summary>
        public void StartScanning(FoundScannedDevice callback, List<Guid> serviceUUIDs)
        {
            foundScannedDeviceDelegate = callback;

            manager.SendCommand("StartScanning",
                MarshallingUtility.SerializeUUIDList(serviceUUIDs ?? new List<Guid>()));
        }

        public void StopScanning()
        {
            // The callback is cleared only after the stop command, so IsScanning reports false
            // only once the stop has been sent.
            manager.SendCommand("StopScanning", null);
            foundScannedDeviceDelegate = null;
        }

        public void OnManagerSystemShutdown()
        {

        }

        public void OnManagerSystemReady()
        {

        }

        /// <summary>
        /// True from a StartScanning call with a non-null callback until StopScanning.
        /// </summary>
        public bool IsScanning
        {
            get
            {
                return foundScannedDeviceDelegate != null;
            }
        }

        /// <summary>
        /// Only a CONNECTED link passes the host's adapter state through. Every other link state
        /// reads as PoweredOff.
        /// </summary>
        public BLEState State
        {
            get
            {

                if (manager.State == ManagerState.CONNECTED)
                    return hostState;

                return BLEState.PoweredOff;
            }
        }

        /// <summary>
        /// Connect, Disconnect and the RSSI registrations each send only the 16-byte device UUID.
        /// Their results come back as state or RSSI replies.
        /// </summary>
        internal void ConnectDevice(RemoteBLEDevice device)
        {
            manager.SendCommand("Connect", MarshallingUtility.SerializeUUID(device.UUID));
        }

        internal void DisconnectDevice(RemoteBLEDevice device)
        {
            manager.SendCommand("Disconnect", MarshallingUtility.SerializeUUID(device.UUID));
        }

        internal void RegisterRSSI(RemoteBLEDevice device)
        {
            manager.SendCommand("RegisterRSSI", MarshallingUtility.SerializeUUID(device.UUID));
        }

        internal void UnregisterRSSI(RemoteBLEDevice device)
        {
            manager.SendCommand("UnregisterRSSI", MarshallingUtility.SerializeUUID(device.UUID));
        }

        /// <summary>
        /// Returns the single cached device for a UUID, creating a disconnected one with an empty
        /// name the first time.
        /// </summary>
        private RemoteBLEDevice Wrap(Guid uuid)
        {
            RemoteBLEDevice retVal;
            // Every handler and CreateDevice goes through this lookup, which keeps one object per
            // UUID so replies always reach the object callers hold.
            if (!deviceCache.TryGetValue(uuid, out retVal))
            {

                retVal = new RemoteBLEDevice(this, "", uuid, BLEDeviceState.Disconnected);
                deviceCache.Add(uuid, retVal);
            }
            return retVal;
        }
    }
}
