using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BLE.GATT;
using BLE.HI;

namespace BLE.HI
{
	class CharacteristicsBasedPlatform : BasePlatform
	{
		Dictionary<Guid, IBLECharacteristics> characteristics = new Dictionary<Guid, IBLECharacteristics>();

		internal override void AddDeviceListener(Guid uuid)
		{
			IBLECharacteristics c;
			if (characteristics.TryGetValue(uuid, out c))
			{
				c.OnCharacteristicChanged += CharacteristicChanged;
			}
		}

		internal override void RemoveDeviceListener(Guid uuid)
		{
			IBLECharacteristics c;
			if (characteristics.TryGetValue(uuid, out c))
			{
				c.OnCharacteristicChanged -= CharacteristicChanged;
			}
		}

		public override async Task<Byte[]> GetData(Guid uuid)
		{
            var gattChar = serverDescription.LookupCharacteristicsByUUID(uuid);
            // Lazy initialization happens only when the UUID is known to the server description;
            // an unknown UUID then falls through to the throw.
            if (!characteristics.ContainsKey(uuid) && gattChar != null) await InitializePropertyFromCharacteristics(gattChar.RefName, create: true, force: false);
			if (characteristics.ContainsKey(uuid))
			{

				IBLECharacteristics c = characteristics[uuid];
				// A non-success read status gives null rather than an exception.
				if (await c.Read() == BLEStatusCode.SUCCESS)
				{
					return c.Data;
				}
				return null;
			}
			else
			{
				throw new HIUnsupportedException(device);
			}
		}

		public override async Task SetData(Guid uuid, byte[] data)
		{
            var gattChar = serverDescription.LookupCharacteristicsByUUID(uuid);
            if (!characteristics.ContainsKey(uuid) && gattChar != null) await InitializePropertyFromCharacteristics(gattChar.RefName, create: true, force: false);
			if (characteristics.ContainsKey(uuid))
			{
				// A safe write is used only when the description marks the characteristic
				// SafeWrite.
				await characteristics[uuid].Write(data, gattChar != null && gattChar.SafeWrite);
			}
			else
			{
				throw new HIUnsupportedException(device);
			}
		}

		internal override Task InitializeProperty(string name, bool create = true, bool force = false)
		{
			return InitializePropertyFromCharacteristics(name, create, force);
		}

		internal async Task InitializePropertyFromCharacteristics(string name, bool create = true, bool force = false)
		{
			// These 2 method calls actually occur in a separate step from finding all the properties
			// defined for this device. At that time, create is false, because we need to see if
			// the implementation specified by the server supports the characteristic in order to 
			// retrieve the characteristic belonging to that service. Some devices can change their behaviour
			// based on firmware, customisation etc...

			BLE.GATT.GATTCharacteristic gc = serverDescription.LookupCharacteristicsByRefName(name);
			// A non-short-circuit | is used, so with force set the lookup result is still
			// dereferenced through gc.
			if (gc != null | force)
			{
				// Only the first discovered service and the first matching characteristic are
				// used.
				List<IBLEService> service = await device.DiscoverServices(new List<Guid> {
					new Guid(gc.Service.UUID)});
				if (service != null && service.Count > 0)
				{
					List<IBLECharacteristics> characteristics = await service[0].DiscoverCharacteristics(
						   new List<Guid> { new Guid(gc.UUID) });
					if (characteristics != null && characteristics.Count > 0)
					{
						// create an instance of the IHIProperty Object and Initialize it.
						IBLECharacteristics characteristic = characteristics[0];
						// The property type must resolve from gc.AssemblyName; if it does not, the
						// characteristic is not recorded and the property stays absent.
						Type propertyType = Type.GetType(gc.AssemblyName);
						if (propertyType != null)
						{
							// First replace the existing characteristic which may have changed.
							if (this.characteristics.ContainsKey(characteristic.UUID))
								this.characteristics.Remove(characteristic.UUID);
							this.characteristics.Add(characteristic.UUID, characteristic);

							// now the property
							IHIProperty property;
							// The non-short-circuit & means TryGetValue always runs, so property
							// is set even when create is false; the else branch covers both an
							// existing property and create being false.
							if (!properties.TryGetValue(name, out property) & create)
							{
								// first time through the loop.

								property = CreateProperty(gc);
								if (property != null)
								{
									await property.Initialize(this, gc.Name, characteristic.UUID);
									properties.Add(name, property);

									if (gc.AutoUpdated) property.OnPropertyChanged += AutoListener;
								}

							}
							else
							{
								// the property already existed. These are used only in the 
								// registration of listeners.
								if (listeners.ContainsKey(characteristic.UUID))
									characteristic.OnCharacteristicChanged += CharacteristicChanged;
							}
						}
						else
						{
							// just pretend it doesn't exist.
						}
					}
				}
			}
			else
			{
				// mark it as Null.
				properties.Add(name, null);
			}
		}


		public override async Task Read(IHIProperty[] properties, HIProgressReading progress = null)
		{
			if (properties != null && properties.Length > 0)
			{
				int total = properties.Length;
				int completed = 0;

				foreach (IHIProperty p in properties)
				{
					if (p != null)
					{
						await p.Read();
					}
					completed++;
					if (progress != null)
						progress(this, completed, total);
				}
			}
			else
			{

				// An empty or null list still reports a single completed step, so progress callers
				// always see completion.
				progress?.Invoke(this, 1, 1);
			}
		}


		public override Task AddChangeListeners(IHIProperty[] properties, PropertyChanged changeListeners)
		{
			// A null array or a null element throws here, unlike Read, which skips null entries.
			foreach (IHIProperty o in properties)
			{
				o.OnPropertyChanged += changeListeners;
			}

			return Task.FromResult<object>(null);
		}

		private void AutoListener(IHIProperty e)
		{

		}

		internal override void Disconnect()
		{
			// Here we need to make sure all the listeners are removed temporarily.
			foreach (IBLECharacteristics c in characteristics.Values)
			{
				// Only Notify characteristics are unsubscribed, since only those are expected to
				// have been given the listener.
				if (c.Properties.HasFlag(BLEProperty.Notify))
				{
					c.OnCharacteristicChanged -= CharacteristicChanged;
				}
			}
			characteristics.Clear(); // they're no longer valid. Have to rediscover them.
			base.Disconnect();
		}

		internal override async Task ReInitializeAfterReconnect()
		{
			foreach (string name in properties.Keys)
			{
				BLE.GATT.GATTCharacteristic gc = serverDescription.LookupCharacteristicsByRefName(name);
				if (gc != null)
				{
					// create false and force true re-fetch the characteristic after a reconnect
					// and rebind listeners without creating new properties.
					await InitializeProperty(name, false, true);
				}
			}
		}

		internal override IHIProperty CreateProperty(GATTCharacteristic gc)
		{
            // A type named by P5Impl takes precedence; it must have a public parameterless
            // constructor and implement IHIProperty, or the cast throws.
            if (gc.P5Impl != null)
            {
                Type implType = Type.GetType(gc.P5Impl);
                if (implType != null)
                {
                    return (IHIProperty)Activator.CreateInstance(implType);
                }
            }
			return base.CreateProperty(gc);
		}

		internal override void Disconnected()
		{
			this.characteristics.Clear();

			base.Disconnected();
		}


	}
}
