/*
 * Wraps one Android GATT characteristic and turns its callback-based reads, writes and
 * notifications into awaitable calls. Read and Write reset a per-operation wait handle and ask the
 * owning device to queue the GATT request. They then block a thread-pool task until the device
 * reports back through ReadCompleted/ReadFailed or WriteCompleted/WriteFailed, which record
 * Success and set the handle. Disconnected sets both handles and clears ready, so any pending wait
 * ends in a disconnect exception. The first change handler enables notifications on the device and
 * removing the last one disables them.
 */
using Android.Bluetooth;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BLE.Droid
{
    /// <summary>
    /// Pairs an auto-reset wait handle with the outcome of one pending operation; the completion
    /// path stores Success before calling Set, so the waiter reads the outcome only after waking.
    /// </summary>
    class OutstandingWait
    {
        internal EventWaitHandle Handle { get; } = new EventWaitHandle(false, EventResetMode.AutoReset);
        internal byte [] Result { get; set; } = new byte[0];
        internal bool Success { get; set; }
    }

    class BLEDroidCharacteristics : IBLECharacteristics
    {
        BLEDroidDevice owner;
        BLEDroidService service;
        internal BluetoothGattCharacteristic characteristics;
        List<BLEDroidDescriptor> descriptors = new List<BLEDroidDescriptor>();
        /// <summary>
        /// Cleared by Disconnected, or by a failure seen after the device is no longer connected;
        /// once false, Read and Write throw at once.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Last known bytes; the device's queued DataToWrite write stores what it sent here
        /// directly.
        /// </summary>
        internal byte[] value;
        OutstandingWait writeHandle = new OutstandingWait();
        OutstandingWait readHandle = new OutstandingWait();

        public BLEDroidCharacteristics(BLEDroidDevice owner, BLEDroidService service, BluetoothGattCharacteristic characteristics)
        {
            this.owner = owner;
            this.service = service;
            this.characteristics = characteristics;
            ready = true;
            // A null or an empty initial value both become a zero-length array.
            if (characteristics.GetValue() != null &&
                characteristics.GetValue().Length!=0)
            {
                value = characteristics.GetValue();
            }
            else
            {
                value = new byte[0];
            }
            foreach (var d in characteristics.Descriptors)
            {
                descriptors.Add(new BLEDroidDescriptor(this, d));
            }
        }

        private event CharacteristicChanged onCharacteristicChanged;
        public event CharacteristicChanged OnCharacteristicChanged
        {
            add
            {
                onCharacteristicChanged += value;
                // Only the step from zero to one handler enables notifications; later subscribers
                // share the same device subscription.
                if (onCharacteristicChanged.GetInvocationList().Length==1)
                {
                    // have to actually turn on notifications for this characteristic
                    owner.RegisterForUpdates(this);
                }
            }
            remove
            {
                onCharacteristicChanged -= value;
                // Removing the last handler leaves the delegate null, which is the case that
                // disables notifications.
                if (onCharacteristicChanged == null || onCharacteristicChanged.GetInvocationList().Length == 0)
                {
                    // have to actually turn off notifications for this characteristic
                    owner.UnregisterForUpdates(this);
                }
            }
        }

        public async Task<BLEStatusCode> Write(DataToWrite dataSource, bool reliable = false)
        {
            if (ready)
            {
                // Reset clears any leftover signal so the wait below cannot return for an earlier
                // operation.
                writeHandle.Handle.Reset();

                owner.RequestWrite(this, dataSource, reliable);
                // Blocks a pool thread, not the caller, until WriteCompleted, WriteFailed or
                // Disconnected sets the handle; there is no timeout.
                await System.Threading.Tasks.Task.Run(() => writeHandle.Handle.WaitOne());
                // ready is checked before Success so a dropped link surfaces as
                // BLEDeviceDisconnectedException rather than a generic failure.
                if (!ready)
                    throw new BLEDeviceDisconnectedException(owner);
                if (!writeHandle.Success)
                    throw new BLEDeviceException(owner);
                return BLEStatusCode.SUCCESS;
            }
            else
                throw new BLEDeviceDisconnectedException(owner);
        }


        public async Task<BLEStatusCode> Write(byte[] data, bool reliable = false)
        {
            if (ready)
            {
                writeHandle.Handle.Reset();

                owner.RequestWrite(this, data, reliable);
                await System.Threading.Tasks.Task.Run(() => writeHandle.Handle.WaitOne());
                if (!ready)
                    throw new BLEDeviceDisconnectedException(owner);
                if (!writeHandle.Success)
                    throw new BLEDeviceException(owner);

                // The DataToWrite overload has its value set by the device when the queued write
                // runs; here it is stored only after a confirmed write.
                value = data;
                return BLEStatusCode.SUCCESS;
            }
            else
                throw new BLEDeviceDisconnectedException(owner);
        }

        public async Task<BLEStatusCode> Read()
        {
            if (ready)
            {
                readHandle.Handle.Reset();
                owner.RequestRead(this);
                // When this wait ends, ReadCompleted has already updated Data, so callers take the
                // result from Data.
                await System.Threading.Tasks.Task.Run(() => readHandle.Handle.WaitOne());
                if (!ready)
                    throw new BLEDeviceDisconnectedException(owner);
                if (!readHandle.Success)
                    throw new BLEDeviceException(owner);
                return BLEStatusCode.SUCCESS;
            }
            else
                throw new BLEDeviceDisconnectedException(owner);
        }

        internal void ReadFailed()
        {
            // ready survives a failure only while the device is still connected; e.g. a failed
            // read on a live link throws BLEDeviceException, but one after the link dropped throws
            // the disconnect exception.
            ready = ready && owner.State == BLEDeviceState.Connected;
            readHandle.Success = false;
            readHandle.Handle.Set();
        }

        internal void ReadCompleted(byte[] data)
        {
            // Null or empty results become a zero-length array; assigning Data also raises the
            // change event.
            if (data != null && data.Length > 0)
                Data = data;
            else
                Data = new byte[0];
            readHandle.Success = true;
            readHandle.Handle.Set();
        }

        internal void WriteFailed()
        {
            ready = ready && owner.State == BLEDeviceState.Connected;
            writeHandle.Success = false;
            writeHandle.Handle.Set();
        }

        internal void WriteCompleted()
        {
            writeHandle.Success = true;
            writeHandle.Handle.Set();
        }

        internal void Disconnected()
        {
            // Handlers are dropped directly, bypassing the remove accessor, so
            // UnregisterForUpdates is not called.
            onCharacteristicChanged = null;
            ready = false;
            writeHandle.Success = false;
            readHandle.Success = false;
            // Both handles are set so any Read or Write still waiting wakes and, seeing ready
            // false, throws the disconnect exception.
            readHandle.Handle.Set();
            writeHandle.Handle.Set();
        }

        public Task<List<IBLEDescriptor>> DiscoverDescriptors()
        {
            return Task.FromResult(Descriptors);
        }

        public IBLEService Service { get { return service; } }
        public Guid UUID
        {
            get
            {
                return Guid.Parse(characteristics.Uuid.ToString());
            }
        }
        public string Name { get { return UUID.ToString(); } }

        public byte[] Data
        {
            get { return value != null? value : new byte[0]; }
            internal set
            {
                this.value = value;
                // Every assignment raises the event, read results included, even when the bytes
                // are unchanged.
                if (onCharacteristicChanged != null)
                    onCharacteristicChanged(this);
            }
        }

        public BLEProperty Properties
        {
            get
            {
                // Each Android flag tested below is copied to its counterpart; e.g. Read | Notify
                // yields BLEProperty.Read | BLEProperty.Notify, and flags not tested are dropped.
                BLEProperty retv = 0;
                // see android.bluetooth.BluetoothGattCharacteristic
                if ((characteristics.Properties & (GattProperty.Read)) != 0)
                    retv |= BLEProperty.Read;
                if ((characteristics.Properties & (GattProperty.Write)) != 0)
                    retv |= BLEProperty.Write;
                if ((characteristics.Properties & (GattProperty.WriteNoResponse)) != 0)
                    retv |= BLEProperty.WriteWithoutResponse;
                if ((characteristics.Properties & (GattProperty.Broadcast)) != 0)
                    retv |= BLEProperty.Broadcast;
                if ((characteristics.Properties & (GattProperty.Notify)) != 0)
                    retv |= BLEProperty.Notify;
                if ((characteristics.Properties & (GattProperty.Indicate)) != 0)
                    retv |= BLEProperty.Indicate;

                return retv;
            }
        }

        /// <summary>
        /// A fresh copy on each call, so callers cannot change the internal list.
        /// </summary>
        public List<IBLEDescriptor> Descriptors { get { return new List<IBLEDescriptor>(descriptors); } }

    }
}
