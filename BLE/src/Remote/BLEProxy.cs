/*
 * Relays BLE requests from a remote process to the local manager and devices, and sends results
 * and device events back. Each command arrives through the remote's OnData as a name plus a byte
 * payload; OnData finds the handler in the handles table. The handler reads UUIDs from the payload
 * with a shared position cursor and acts on a device held in the devices dictionary. It replies
 * with an "On..." command whose payload is built in a MemoryStream. Scanning, retrieval and
 * GetDevice fill the devices dictionary and attach event handlers; CloseAllDevices detaches them
 * and empties it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace BLE.Remote
{
	/// <summary>
	/// This class is used on the host side to provide an implementation
	/// for the Remote UI to communicate with a remote device using BLE over a request/response
	/// protocol. 
	/// 
	/// Specifically, this class receives the commands sent by the remote and turns around to proxy
	/// those method calls from the remote to the local BLE implementation.
	/// </summary>
	public class BLEProxy
	{
		/// <summary>
		/// Channel to the remote process: the source of commands and the sink for every reply and
		/// forwarded event.
		/// </summary>
		IBLEProxyConnection remote;
		IBLEManager manager;

		/// <summary>
		/// Command name to handler table, filled once by SetupHandlers; Dictionary.Add throws on a
		/// duplicate key, so each name may appear only once.
		/// </summary>
		Dictionary<String, CommandHandle > handles = new Dictionary<string, CommandHandle>();
		/// <summary>
		/// Known devices keyed by device UUID; each device added here gets the state, bond and name
		/// handlers, which CloseAllDevices later removes.
		/// </summary>
		Dictionary<Guid, IBLEDevice> devices = new Dictionary<Guid, IBLEDevice>();

        /// <summary>
        /// Create a new instance of the object.
        /// </summary>
        /// <param name="remote">The interface used to communicate with the remote process.</param>
        /// <param name="manager">The Manager implementation used to communicate with the local BLE hardware</param>
		public BLEProxy(IBLEProxyConnection remote, IBLEManager manager)
		{
			// The table is built before OnData is subscribed below, so no command can arrive
			// before its handler is registered.
			SetupHandlers();

			this.remote = remote;
			this.manager = manager;

			this.manager.OnStateChanged += new BLEStateChanged(OnStateChange);
			this.remote.OnData += new BLEManagerData(OnData);
            this.remote.OnManagerStateChanged += new ManagerStateChanged(OnManagerStateChanged);

		}

		void SetupHandlers()
		{
			// Keys must match the command names the remote sends exactly; OnData does a plain
			// dictionary lookup.
			handles.Add("StartScanning", CommandStartScanning);
			handles.Add("StopScanning", CommandStopScanning);
			handles.Add("RetrieveDevices", CommandRetrieveDevices);
			handles.Add("Connect", CommandConnect);
			handles.Add("Disconnect", CommandDisconnect);
			handles.Add("RegisterRSSI", CommandRegisterForRSSI);
			handles.Add("UnregisterRSSI", CommandUnregisterForRSSI);
			handles.Add("DiscoverServices", CommandDiscoverServices);
			handles.Add("DiscoverCharacteristics", CommandDiscoverCharacteristics);
			handles.Add("DiscoverDescriptors", CommandDiscoverDescriptors);
			handles.Add("AddNotify", CommandAddNotify);
			handles.Add("RemoveNotify", CommandRemoveNotify);
			handles.Add("Write", CommandWrite);
			handles.Add("Read", CommandRead);
			handles.Add("Bond", CommandBond);
			handles.Add("MTU", CommandMTU);
			handles.Add("Host", CommandHost);
		}

		/// <summary>
		/// This detaches the proxy from the manager and the remote and disconnects
		/// all the devices known to this BLEProxy.
		/// 
		/// It is correct to call this in the case no remote is connected.
		/// 
		/// </summary>
		public void CloseAllDevices()
		{
			// Unsubscribing with a new delegate instance works because delegates for the same
			// method and target compare equal.
			this.manager.OnStateChanged -= new BLEStateChanged(OnStateChange);
			manager.StopScanning();
			this.remote.OnData -= new BLEManagerData(OnData);
			this.remote.OnManagerStateChanged -= new ManagerStateChanged(OnManagerStateChanged);

			// Any exception while detaching or disconnecting a device is discarded, so the loop
			// still reaches the remaining devices.
			foreach (IBLEDevice d in devices.Values)
			{
				try
				{
					d.OnDeviceStateChanged -= new DeviceStateChanged(Device_OnDeviceStateChanged);
					d.OnDeviceBondStateChanged -= new DeviceBondStateChanged(FoundDevice_OnDeviceBondStateChanged);
					d.OnDeviceNameChanged -= new DeviceNameChanged(Device_OnDeviceNameChanged);
					d.Disconnect();
				}
				catch (Exception)
				{

				}
			}
			devices.Clear();
		}

		/// <summary>
		/// Reads three UUIDs in the order device, service, characteristic, leaving position just
		/// past them so callers can read what follows. It searches only services and
		/// characteristics already discovered on a known device and returns null if any of the
		/// three is missing.
		/// </summary>
		IBLECharacteristics FindCharacteristics(byte[] data, ref int position)
		{
			Guid deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
			Guid serviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
			Guid characteristicsUUID = MarshallingUtility.DeserializeUUID(data, ref position);

			IBLEDevice d;
			if (devices.TryGetValue(deviceUUID, out d))
			{
				IBLEService s = d.Services.Find(e => e.UUID.Equals(serviceUUID));
				if (s != null)
					return s.Characteristics.Find(e => e.UUID.Equals(characteristicsUUID));
			}
			return null;
		}

		/// <summary>
		/// Payload is one device UUID. Each call adds another subscription, so registering twice
		/// sends each RSSI reading twice; an unknown device is ignored.
		/// </summary>
		void CommandRegisterForRSSI(String command, byte[] data)
		{
			int position = 0;
			Guid deviceOne = MarshallingUtility.DeserializeUUID(data, ref position);

			IBLEDevice device;
			if (devices.TryGetValue(deviceOne, out device))
			{
				device.OnRSSIReceived += Device_OnRSSIReceived;
			}
		}

		/// <summary>
		/// Reply is the device UUID followed by the RSSI cast to int; the cast truncates toward
		/// zero, so -67.8 is sent as -67.
		/// </summary>
		void Device_OnRSSIReceived(IBLEDevice device, float rssi)
		{
			MemoryStream ms = new MemoryStream();
			byte[] temp;

			temp = MarshallingUtility.SerializeUUID(device.UUID);
			ms.Write(temp, 0, temp.Length);

			temp = BitConverter.GetBytes((int)rssi);
			ms.Write(temp, 0, temp.Length);

			remote.SendCommand("OnRSSI", ms.ToArray());
		}

		/// <summary>
		/// Removes one subscription added by RegisterRSSI; an unknown device is ignored.
		/// </summary>
		void CommandUnregisterForRSSI(String command, byte[] data)
		{
			int position = 0;
			Guid deviceOne = MarshallingUtility.DeserializeUUID(data, ref position);
			IBLEDevice device;
			if (devices.TryGetValue(deviceOne, out device))
			{
				device.OnRSSIReceived -= Device_OnRSSIReceived;
			}
		}

		/// <summary>
		/// Payload is a device UUID then a UUID list used as the discovery filter. Reply: device
		/// UUID, int count, then each service UUID. A disconnect during discovery is swallowed and
		/// no reply is sent; neither is one for an unknown device.
		/// </summary>
		async void CommandDiscoverServices(String command, byte[] data)
		{
			int position = 0;

			Guid deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
			List<Guid> serviceUUIDS = MarshallingUtility.DeserializeUUIDList(data, ref position);

			IBLEDevice device;
			if (devices.TryGetValue(deviceUUID, out device))
			{
				try 
				{
					List<IBLEService> services = await device.DiscoverServices(serviceUUIDS);
					MemoryStream ms = new MemoryStream();
					byte[] temp = MarshallingUtility.SerializeUUID(deviceUUID);
					ms.Write(temp, 0, temp.Length);

					temp = BitConverter.GetBytes(services.Count);
					ms.Write(temp, 0, temp.Length);

					foreach (IBLEService s in services)
					{
						temp = MarshallingUtility.SerializeUUID(s.UUID);
						ms.Write(temp, 0, temp.Length);
					}
					remote.SendCommand("OnServiceDiscoveryCompleted", ms.ToArray());
				}
				catch (BLEDeviceDisconnectedException)
				{
				}

			}

		}

		/// <summary>
		/// Payload is device UUID, service UUID, then a characteristic filter list. The service
		/// must already be in the device's Services from an earlier discovery. Reply: device UUID,
		/// service UUID, int count, then each characteristic UUID followed by its properties flags
		/// as an int.
		/// </summary>
		async void CommandDiscoverCharacteristics(String command, byte[] data)
		{
			int position = 0;

			Guid deviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
			Guid serviceUUID = MarshallingUtility.DeserializeUUID(data, ref position);
			List<Guid> characteristicsUUIDS = MarshallingUtility.DeserializeUUIDList(data, ref position);

			IBLEDevice device;
			if (devices.TryGetValue(deviceUUID, out device))
			{
				IBLEService service = device.Services.Find(e => e.UUID.Equals(serviceUUID));
				if (service != null)
				{
					try
					{
						List<IBLECharacteristics> characteristics = await service.DiscoverCharacteristics(characteristicsUUIDS);

						MemoryStream ms = new MemoryStream();
						byte[] temp = MarshallingUtility.SerializeUUID(deviceUUID);
						ms.Write(temp, 0, temp.Length);
						temp = MarshallingUtility.SerializeUUID(serviceUUID);
						ms.Write(temp, 0, temp.Length);
						temp = BitConverter.GetBytes(characteristics.Count);
						ms.Write(temp, 0, temp.Length);

						foreach (IBLECharacteristics c in characteristics)
						{
							temp = MarshallingUtility.SerializeUUID(c.UUID);
							ms.Write(temp, 0, temp.Length);

							temp = BitConverter.GetBytes(Convert.ToInt32(c.Properties));
							ms.Write(temp, 0, temp.Length);
						}

						remote.SendCommand("OnCharacteristicsDiscoveryCompleted", ms.ToArray());
					}
					catch (BLEDeviceDisconnectedException)
					{
					}
				}
			}
		}

		void CommandDiscoverDescriptors(String command, byte[] data)
		{
		}

		/// <summary>
		/// Subscribes OnNotify, so every change of the characteristic is forwarded; adding twice
		/// forwards each change twice.
		/// </summary>
		void CommandAddNotify(String command, byte[] data)
		{
			int position = 0;
			IBLECharacteristics c = FindCharacteristics(data, ref position);
			if (c != null)
			{
				c.OnCharacteristicChanged += new CharacteristicChanged(OnNotify);
			}
		}

		/// <summary>
		/// Payload is the three UUIDs followed by the raw value with no length prefix, so the value
		/// is everything after the UUIDs.
		/// </summary>
		void OnNotify(IBLECharacteristics c)
		{

			MemoryStream ms = new MemoryStream();

			CharacteristicsToUUID(c, ms);

			ms.Write(c.Data, 0, c.Data.Length);

			remote.SendCommand("OnNotify", ms.ToArray());
		}

		void CommandRemoveNotify(String command, byte[] data)
		{
			int position = 0;
			IBLECharacteristics c = FindCharacteristics(data, ref position);
			if (c != null)
			{
				c.OnCharacteristicChanged -= new CharacteristicChanged(OnNotify);
			}
		}

		/// <summary>
		/// The value is every byte after the three UUIDs: with an N-byte payload and UUIDs ending
		/// at position p, N minus p bytes are written. Success replies OnWrite with the UUIDs only;
		/// a BLEDeviceException replies OnWriteFailed. An unknown characteristic gets no reply.
		/// </summary>
		async void CommandWrite(String command, byte[] data)
		{
			int position = 0;
			IBLECharacteristics c = FindCharacteristics(data, ref position);
			try
			{
				if (c != null)
				{
					byte[] temp = new byte[data.Length - position];
					Array.Copy(data, position, temp, 0, temp.Length);

					await c.Write(temp, false);

					MemoryStream ms = new MemoryStream();
					CharacteristicsToUUID(c, ms);

					remote.SendCommand("OnWrite", ms.ToArray());
				}
			}
			catch (BLEDeviceException)
			{
				MemoryStream ms = new MemoryStream();
				CharacteristicsToUUID(c, ms);

				remote.SendCommand("OnWriteFailed", ms.ToArray());
			}
		}

		/// <summary>
		/// Reads the characteristic, then replies OnRead with the three UUIDs and the raw value, or
		/// OnReadFailed on a BLEDeviceException; an unknown characteristic gets no reply.
		/// </summary>
		async void CommandRead(String command, byte[] data)
		{
			int position = 0;
			IBLECharacteristics c = FindCharacteristics(data, ref position);
			try
			{
				if (c != null)
				{
					await c.Read();

					MemoryStream ms = new MemoryStream();
					CharacteristicsToUUID(c, ms);

					ms.Write(c.Data, 0, c.Data.Length);

					remote.SendCommand("OnRead", ms.ToArray());
				}
			}
			catch (BLEDeviceException)
			{
				MemoryStream ms = new MemoryStream();
				CharacteristicsToUUID(c, ms);

				remote.SendCommand("OnReadFailed", ms.ToArray());
			}
		}

		/// <summary>
		/// Payload is a UUID list passed to the manager as the scan filter; results come back
		/// through FoundScannedDevice.
		/// </summary>
		void CommandStartScanning(String command, byte[] data)
		{
			int position = 0;
            List<Guid> uuids = MarshallingUtility.DeserializeUUIDList(data, ref position);
			manager.StartScanning(FoundScannedDevice, uuids);
		}

		void CommandStopScanning(String command, byte[] data)
		{
			manager.StopScanning();
		}

		/// <summary>
		/// Reply is an int count followed by each serialized device. The local list named devices
		/// shadows the field, which is why the field is reached through this.devices.
		/// </summary>
		async void CommandRetrieveDevices(String command, byte[] data)
		{
			// this has an easy conversion. We return a list of Guid's that match
			// the RetrieveDevices call.
			MemoryStream ms = new MemoryStream();

			int position = 0;
			List<Guid> services = MarshallingUtility.DeserializeUUIDList(data, ref position);

			List<IBLEDevice> devices = await manager.RetrieveDevices(services);

			byte[] temp = BitConverter.GetBytes(devices.Count);
			ms.Write(temp, 0, temp.Length);

			foreach (IBLEDevice d in devices)
			{
				// Devices already known keep their single set of subscriptions, but are still
				// included in the reply.
				if (!this.devices.ContainsKey(d.UUID))
				{
					this.devices.Add(d.UUID, d);
					d.OnDeviceStateChanged += new DeviceStateChanged(Device_OnDeviceStateChanged);
					d.OnDeviceBondStateChanged += new DeviceBondStateChanged(FoundDevice_OnDeviceBondStateChanged);
					d.OnDeviceNameChanged += new DeviceNameChanged(Device_OnDeviceNameChanged);
				}

				temp = MarshallingUtility.SerializeDevice(d);
				ms.Write(temp, 0, temp.Length);
			}

			remote.SendCommand("OnRetrieveDevices", ms.ToArray());
		}

		/// <summary>
		/// Ignores the payload and replies with the serialized host information.
		/// </summary>
		async void CommandHost(String command, byte[] data)
		{
			remote.SendCommand("OnHostInfo", MarshallingUtility.SerializeHostInformation(await manager.GetHostInformation()));
		}

		/// <summary>
		/// GetDevice creates the device if it is unknown, so the remote can connect to a UUID it
		/// never scanned or retrieved. No reply is sent here; progress reaches the remote through
		/// OnStateChanged.
		/// </summary>
		async void CommandConnect(String command, byte[] data)
		{
			int position = 0;
			Guid uuid = MarshallingUtility.DeserializeUUID(data, ref position);
			IBLEDevice d = GetDevice(uuid);

			await d.Connect(-1, true);
		}

		/// <summary>
		/// Creates, subscribes and stores the device on first use, so later commands and
		/// CloseAllDevices see it.
		/// </summary>
		IBLEDevice GetDevice(Guid uuid)
		{
			IBLEDevice d;
			if (!this.devices.TryGetValue(uuid, out d))
			{
				d = manager.CreateDevice(uuid);
				d.OnDeviceStateChanged += new DeviceStateChanged(Device_OnDeviceStateChanged);
				d.OnDeviceBondStateChanged += new DeviceBondStateChanged(FoundDevice_OnDeviceBondStateChanged);
				d.OnDeviceNameChanged += new DeviceNameChanged(Device_OnDeviceNameChanged);
				devices.Add(uuid, d);
			}
			return d;
		}

		/// <summary>
		/// Also goes through GetDevice, so disconnecting an unknown UUID first creates and
		/// registers a device for it.
		/// </summary>
		async void CommandDisconnect(String command, byte[] data)
		{
			int position = 0;
			Guid uuid = MarshallingUtility.DeserializeUUID(data, ref position);
			IBLEDevice d = GetDevice(uuid);
			await d.Disconnect();
		}

		async void CommandBond(String command, byte[] data)
		{
			int position = 0;
			Guid uuid = MarshallingUtility.DeserializeUUID(data, ref position);
			IBLEDevice d = GetDevice(uuid);
			await d.CreateBond();
		}

		/// <summary>
		/// Payload is a device UUID then a 4-byte int. A request is made only when that value
		/// differs from the current MTU. For example, asking for 247 while MTU is 23 replies with
		/// whatever RequestMTU grants; asking for 23 replies 23 at once. The reply is the device
		/// UUID and the resulting MTU.
		/// </summary>
		async void CommandMTU(String command, byte[] data)
		{
			int position = 0;
			Guid uuid = MarshallingUtility.DeserializeUUID(data, ref position);
			IBLEDevice d = GetDevice(uuid);

			int mtu = BitConverter.ToInt32(data, position);
			if (mtu != d.MTU)
			{
				mtu = (int)await d.RequestMTU((UInt32)mtu);
			}

			MemoryStream ms = new MemoryStream();
			byte[] temp = MarshallingUtility.SerializeUUID(uuid);
			ms.Write(temp, 0, temp.Length);
			temp = BitConverter.GetBytes(mtu);
			ms.Write(temp, 0, temp.Length);
			remote.SendCommand("OnMTU", ms.ToArray());
		}

        void OnManagerStateChanged(ManagerState state)
        {
            // A remote that connects learns the adapter's state at once; changes follow.
            if (state == ManagerState.CONNECTED)
            {
                OnStateChange(manager.State);
            }
        }

		/// <summary>
		/// Writes the device, service and characteristic UUIDs in the same order
		/// FindCharacteristics reads them, so the remote can locate the characteristic from a
		/// reply.
		/// </summary>
		internal void CharacteristicsToUUID(IBLECharacteristics characteristics, MemoryStream ms)
		{
			byte[] temp = MarshallingUtility.SerializeUUID(characteristics.Service.Device.UUID);
			ms.Write(temp, 0, temp.Length);

			temp = MarshallingUtility.SerializeUUID(characteristics.Service.UUID);
			ms.Write(temp, 0, temp.Length);

			temp = MarshallingUtility.SerializeUUID(characteristics.UUID);
			ms.Write(temp, 0, temp.Length);
		}

		/// <summary>
		/// Command names not in the table are dropped without any reply.
		/// </summary>
		void OnData(String command, byte[] data)
		{
			CommandHandle t;
			if (handles.TryGetValue(command, out t))
			{
				t(command, data);
			}
			else
			{
				// the remote has likely sent a bogus command or there is a mismatch in the interface.
			}
		}

		/// <summary>
		/// Every advertisement is forwarded, including repeats from known devices; event handlers
		/// are attached only the first time a device is seen.
		/// </summary>
		private void FoundScannedDevice(IBLEDevice foundDevice, BLEAdvertisementPackage advertisementData, int rssi)
		{
			if (!this.devices.ContainsKey(foundDevice.UUID))
			{
				this.devices.Add(foundDevice.UUID, foundDevice);
				foundDevice.OnDeviceStateChanged += new DeviceStateChanged(Device_OnDeviceStateChanged);
				foundDevice.OnDeviceBondStateChanged += new DeviceBondStateChanged(FoundDevice_OnDeviceBondStateChanged);
				foundDevice.OnDeviceNameChanged += new DeviceNameChanged(Device_OnDeviceNameChanged);
			}
			remote.SendCommand("OnDeviceFound", MarshallingUtility.SerializeFoundDevice(foundDevice, advertisementData, rssi));
		}

		private void FoundDevice_OnDeviceNameChanged(IBLEDevice device)
		{

		}

		/// <summary>
		/// Bond state is sent as the enum's name string after the device UUID.
		/// </summary>
		private void FoundDevice_OnDeviceBondStateChanged(IBLEDevice device)
		{
			MemoryStream ms = new MemoryStream();
			byte[] temp = MarshallingUtility.SerializeUUID(device.UUID);
			ms.Write(temp, 0, temp.Length);

			temp = MarshallingUtility.SerializeString(device.BondedState.ToString());
			ms.Write(temp, 0, temp.Length);

			remote.SendCommand("OnBondStateChanged", ms.ToArray());
		}

		/// <summary>
		/// Connection state is sent as the enum's name string after the device UUID.
		/// </summary>
		private void Device_OnDeviceStateChanged(IBLEDevice device)
		{
			MemoryStream ms = new MemoryStream();
			byte[] temp = MarshallingUtility.SerializeUUID(device.UUID);
			ms.Write(temp, 0, temp.Length);

			temp = MarshallingUtility.SerializeString(device.State.ToString());
			ms.Write(temp, 0, temp.Length);

			remote.SendCommand("OnStateChanged", ms.ToArray());
		}

		private void Device_OnDeviceNameChanged(IBLEDevice device)
		{
			MemoryStream ms = new MemoryStream();
			byte[] temp = MarshallingUtility.SerializeUUID(device.UUID);
			ms.Write(temp, 0, temp.Length);

			temp = MarshallingUtility.SerializeString(device.Name);
			ms.Write(temp, 0, temp.Length);

			remote.SendCommand("OnName", ms.ToArray());
		}

		private delegate void CommandHandle(String command, byte[] payload);

		/// <summary>
		/// The adapter's state is sent as its enum name string with no device UUID.
		/// </summary>
		private void OnStateChange(BLEState state)
		{
			remote.SendCommand("OnHostStateChanged", MarshallingUtility.SerializeString(state.ToString()));
		}

	}
}
