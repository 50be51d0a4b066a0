/*
 * Defines two exception types: one derived from BLEDeviceException that carries the device it
 * concerns, and a plain Exception whose default message reports that the platform is already
 * initialized.
 */
using System;
using BLE;

namespace BLE.HI
{
    /// <summary>
    /// Thrown when the platform cannot map a requested UUID to a characteristic on the connected
    /// device.
    /// </summary>
    public class HIUnsupportedException : BLEDeviceException
    {
        /// <summary>
        /// The default message depends on the device; for example, "&lt;UUID&gt; is Unsupported"
        /// when a device is given, or just "Unsupported" for null, which is still passed to the
        /// base.
        /// </summary>
        public HIUnsupportedException(IBLEDevice device) : base(device, (device != null ? device.UUID + " is " : "") + "Unsupported")
        {
            
        }

        public HIUnsupportedException(IBLEDevice device, string message) : base(device, message)
        {
        }

        public HIUnsupportedException(IBLEDevice device, string message, Exception innerException) : base(device, message, innerException)
        {
            
        }
    }

    /// <summary>
    /// Derives from Exception rather than BLEDeviceException, so it carries no device.
    /// </summary>
    public class PlatformAlreadyInitializedException : Exception
    {
        public PlatformAlreadyInitializedException() : base("Platform already initialized")
        {
        }

        public PlatformAlreadyInitializedException(string message) : base(message)
        {
        }

        public PlatformAlreadyInitializedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
