/*
 * Notify-only property: Read and Write throw, and values arrive only when the internal Data setter
 * stores them, raises OnPropertyChanged and signals the wait handle. A caller calls Reset,
 * triggers the device, then awaits WaitForResponse. That call blocks a pool thread for up to 5
 * seconds and returns Data whether or not a new value arrived.
 */
using BLE.GATT;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BLE.HI
{
    public class PlatformNotify : IHIProperty
    {
        byte[] data;

		/// <summary>
		/// Manual reset: once set it stays signalled, so without Reset a stale signal ends the next
		/// wait at once.
		/// </summary>
		ManualResetEvent resetEvent = new ManualResetEvent(false);

        HandleBasedPlatform platform;
        public event PropertyChanged OnPropertyChanged;
        public event PropertyChanged OnPropertyWritten;

		public Guid UUID { get; private set; }

        public Task Initialize(IHIPlatform platform, string name, Guid uuid)
        {
            this.Name = name;
            this.platform = platform as HandleBasedPlatform;
            this.UUID = uuid;

            return Task.FromResult((object)null);
        }
        public string Name { get; private set; }
        public bool Readable { get { return false; } }
        public bool Notifying { get { return false; } }
        public bool Writable { get { return false; } }

		public IHIPlatform Platform { get { return platform; } }

        public Task<byte[]> Read()
        {
            throw new BLEDeviceException(platform.Device, "Cannot read on notify only interface");
        }
        public Task Write(byte[] data)
        {
            throw new BLEDeviceException(platform.Device, "Cannot write on notify only interface");
        }

        public void Reset()
        {
            resetEvent.Reset();
        }

        /// <summary>
        /// False, so the operation queue never suppresses this property's notifications.
        /// </summary>
        public bool PreventNotification { get { return false; } }

		public async Task<byte[]> WaitForResponse()
        {
            await Task.Run(() => WaitForData());

            return this.Data;
        }

        bool WaitForData()
        {
            // The WaitOne result is dropped, so after a timeout the caller gets the previous Data,
            // possibly null.
            return resetEvent.WaitOne(5000);
        }

        public byte[] Data {
            get { return this.data; }
            internal set
            {
                this.data = value;

                if(OnPropertyChanged != null)
                    OnPropertyChanged(this);

                resetEvent.Set();
            }
        }
	}
}
