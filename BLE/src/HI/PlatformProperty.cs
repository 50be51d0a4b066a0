/*
 * Base for device properties bound to one characteristic UUID. Reads and writes go through the
 * platform's OperationQueue when it is a BasePlatform with UseQueue set; otherwise they go
 * straight to InternalRead and InternalWrite, which call the platform's GetData and SetData. Data
 * keeps a private copy of the last value read, written or notified. Subscribing to
 * OnPropertyChanged registers one platform listener for the UUID, whose DataChanged updates Data
 * and forwards it unless the queue suppresses it. Initialize must run first, since every member
 * uses the platform it stores.
 */
using BLE.GATT;
using System;
using System.Threading.Tasks;

namespace BLE.HI
{
	public class PlatformProperty : IHIProperty
    {
		Guid uuid;

		public event PropertyChanged OnPropertyWritten;

        public Guid UUID { get; private set; }

        protected byte[] internalData;

        protected IHIPlatform platform;
        protected event PropertyChanged onPropertyChanged;

		public virtual Task Initialize (IHIPlatform platform, string name, Guid uuid = default(Guid))
		{
			this.platform = platform;
			this.uuid = uuid;
			this.Name = name;
			this.UUID = uuid;
			return Task.FromResult (true);
		}

        public IHIPlatform Platform
        {
			get
			{
				return platform;
			}
		}

		public event PropertyChanged OnPropertyChanged
		{
			add
			{
				AddListener (value);
			}

			remove
			{
				RemoveListener (value);
			}
		}
			
		public string Name { get; internal set; }

		/// <summary>
		/// Both accessors clone, so neither callers nor the source array can change the stored
		/// bytes afterwards.
		/// </summary>
		public virtual byte[] Data
		{
            get
            {
				return internalData != null ? (byte[])internalData.Clone() : null;
            }
            internal set
            {
                internalData = value != null ? (byte[])value.Clone() : null;
            }
        }

        public bool Readable 
        { 
            get 
            {
                // Capabilities come from the platform's server description; a UUID missing there
                // reports false, as in Notifying and Writable.
                GATTCharacteristic characteristic = this.platform.ServerDescription.LookupCharacteristicsByUUID(uuid);
                if (characteristic != null)
                    return characteristic.Readable;

                return false;
            } 
        }
        public bool Notifying 
        { 
            get 
            {
                GATTCharacteristic characteristic = this.platform.ServerDescription.LookupCharacteristicsByUUID(uuid);
                if (characteristic != null)
                    return characteristic.Notifying;

                return false;
            } 
        }


		public virtual async Task<byte[]> Read()
		{
			BasePlatform p = this.platform as BasePlatform;
			byte[] value;
			if (p != null && p.UseQueue)
			{
				value = (byte[])await p.Operations.InvokeRead (
					platform.Device,
					uuid,
					GetType().Name,
					async () => await InternalRead ());
			} else {
				value = await InternalRead ();
			}

			// A null result, as from a property without a UUID, leaves the previous Data in place.
			if (value != null)
				Data = value;

			return value;
		}

		public virtual async Task<byte[]> InternalRead ()
		{
			// default(Guid) is the Initialize default and marks a property with no characteristic,
			// which reads nothing.
			if (uuid == default(Guid))
				return null;
			var value = DecodeData (await platform.GetData (uuid));
			return value;
		}

		/// <summary>
		/// Hook for subclasses to transform raw device bytes; the base returns them unchanged.
		/// </summary>
		internal virtual byte[] DecodeData (byte[] bytes)
		{
			return bytes;
		}

		public bool Writable 
        { 
            get 
            {
                GATTCharacteristic characteristic = this.platform.ServerDescription.LookupCharacteristicsByUUID(uuid);
                if (characteristic != null)
                    return characteristic.Writable;

                return false;
            } 
        }

        /// <summary>
        /// True makes the queue hold back notifications for this UUID while an operation on it is
        /// listed.
        /// </summary>
        public virtual bool PreventNotification { get { return true; } }

		public virtual async Task Write(byte[] data) 
		{
			BasePlatform p = this.platform as BasePlatform;
			if (p != null)
			{
				// Once a GNCurrentActiveProgram writes, queueing stays on for that platform for
				// all later operations.
				p.UseQueue = p.UseQueue || this is GNCurrentActiveProgram;
			}

			if (p != null && p.UseQueue)
            {
				await p.Operations.InvokeWrite (
					platform.Device,
					uuid,
					GetType().Name,
					async () => 
                {
                        await InternalWrite(data);
                        return null;
                    });
            }
            else
                await InternalWrite(data);

			// Raised after the write completes; listener exceptions are swallowed so they cannot
			// fail the write.
			if (OnPropertyWritten != null)
			{
				try
				{
					OnPropertyWritten (this);
				} catch (Exception)
				{
				}
			}
		}

		public virtual async Task InternalWrite (byte[] data)
		{
			if (uuid != default(Guid))
			{
				var old = Data;
				// Data is updated before sending, so it shows the new value even if SetData then
				// throws.
				Data = data;

				await platform.SetData (uuid, data);
			}
		}

		protected void NotifyListeners(IHIProperty property)
		{
			try
			{
				if (onPropertyChanged != null)
					onPropertyChanged(property);
			}
			catch(Exception)
			{
			}
		}

		void AddListener(PropertyChanged changed)
		{
			onPropertyChanged += changed;

			if (uuid != default(Guid))
			{
				// Registers with the platform only for the first subscriber; a second subscriber
				// shares that registration.
				if (onPropertyChanged.GetInvocationList ().Length == 1)
				{
					platform.AddListener (uuid, DataChanged);
				}
			}
		}

		void RemoveListener(PropertyChanged changed)
		{
			onPropertyChanged -= changed;
			if (uuid != default(Guid))
			{
				// Removing the last delegate leaves the event null, which triggers the platform
				// unregistration.
				if (onPropertyChanged == null || onPropertyChanged.GetInvocationList ().Length == 0)
				{
					platform.RemoveListener (uuid, DataChanged);
				}
			}
		}

		protected virtual void DataChanged(Guid uuid, byte[] newValue)
		{
			this.Data = newValue;
			if (onPropertyChanged != null)
			{
				BasePlatform p = platform as BasePlatform;
				if (p != null)
				{
					if (p.Operations.ShouldNotify (this))
						onPropertyChanged (this);
					
				} else
					onPropertyChanged (this);

			}
		}

		internal virtual void DeviceDisconnected ()
		{
		}

        internal virtual void Disconnected()
        {
			if (onPropertyChanged != null && onPropertyChanged.GetInvocationList ().Length != 0)
			{
				platform.RemoveListener (uuid, DataChanged);
			}
			// Clears all subscribers, so the next subscription counts as the first and registers
			// again.
			onPropertyChanged = null;
        }
    }
}
