/*
 * Defines the exceptions raised for BLE device failures, each carrying the device it concerns.
 * BLEDeviceException is the base and stores the device. The disconnected, write and read
 * exceptions only forward their three constructor forms to it, so a handler can catch the base
 * type and still read Device. RemoteBLECharacteristics throws the base type when a read or write
 * does not succeed.
 */
using System;


namespace BLE
{
    public class BLEDeviceDisconnectedException : BLEDeviceException
    {
        public BLEDeviceDisconnectedException(IBLEDevice device) : base(device) { }

        public BLEDeviceDisconnectedException(IBLEDevice device, string message)
            : base(device, message) { }

        public BLEDeviceDisconnectedException(IBLEDevice device, string message, Exception innerException)
            : base(device, message, innerException) { }
    }

    /// <summary>
    /// The device is set in every constructor, including the one without a message, so Device is
    /// filled in whenever a caller passes one.
    /// </summary>
    public class BLEDeviceException : Exception
    {
        /// <summary>
        /// Its setter is internal, so code outside this assembly can only read it.
        /// </summary>
        public IBLEDevice Device { get; internal set; }

        public BLEDeviceException(IBLEDevice device) { this.Device = device; }

        public BLEDeviceException(IBLEDevice device, string message) : base(message) { this.Device = device; }

        public BLEDeviceException(IBLEDevice device, string message, Exception innerException)
            : base(message, innerException) { this.Device = device; }
    }

    public class BLEDeviceWriteException : BLEDeviceException
    {
        public BLEDeviceWriteException(IBLEDevice device) : base(device) { }
        public BLEDeviceWriteException(IBLEDevice device, string message) : base(device, message) { }
        public BLEDeviceWriteException(IBLEDevice device, string message, Exception innerException)
            : base(device, message, innerException) { }
    }

    public class BLEDeviceReadException : BLEDeviceException
    {
        public BLEDeviceReadException(IBLEDevice device) : base(device) { }
        public BLEDeviceReadException(IBLEDevice device, string message) : base(device, message) { }
        public BLEDeviceReadException(IBLEDevice device, string message, Exception innerException)
            : base(device, message, innerException) { }
    }
}
