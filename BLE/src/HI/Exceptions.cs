/*
 * Two exceptions that keep the device they concern and pass an optional inner exception to
 * Exception. HIUnsupportedException puts the device UUID before its message, giving "<uuid> is
 * Unsupported", or just "Unsupported" when no device is given.
 */
using BLE.GATT;
using BLE.HI;
using System;

namespace BLE.HI
{
    public class HIUnsupportedException : Exception
    {
        IBLEDevice device;
        public HIUnsupportedException(IBLEDevice device = null,Exception e = null):base((device!=null?device.UUID.ToString()+" is ": "")+"Unsupported",e)
        {
            this.device = device;
        }
    }

    public class PlatformAlreadyInitializedException : Exception {
        IBLEDevice device;
        public PlatformAlreadyInitializedException(IBLEDevice device = null, Exception e = null) : base("Platform already initialized", e)
        {
            this.device = device;
        }

    }
}
