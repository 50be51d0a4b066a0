/*
 * Cloud exception for the case where no registered devices are connected; the parameterless
 * constructor supplies a fixed default message.
 */
using System;

namespace Cloud
{
    public class NoDevicesConnectedException : CloudException
    {
        private const string DefaultMessage = "No registred devices connected";

        public NoDevicesConnectedException() : this(DefaultMessage) {}

        public NoDevicesConnectedException(string message) : base(message) {}

        public NoDevicesConnectedException(string message, Exception inner) : base(message, inner) {}
    }
}
