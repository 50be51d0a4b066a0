using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BLE.HI
{
    /// <summary>
    /// Write-only property: each write is one encrypted frame on the platform's command
    /// characteristic; the answer arrives through PlatformNotify.
    /// </summary>
    public class PlatformCommand : PlatformProperty
    {
        public override Task Write(byte[] data)
        {
            return ((HandleBasedPlatform)platform).WriteDataToCommandInterface(data);
        }
    }

    /// <summary>
    /// Collects the handles the instrument reports while it is asked to discover its
    /// characteristics; listeners are told when the last batch has arrived.
    /// </summary>
    public class DiscoverProperties : PlatformProperty
    {
        public List<PlatformHandle> Handles { get; } = new List<PlatformHandle>();

        internal void DiscoveredService(int handle, Guid uuid, byte service, PlatformHandleOperation operation)
        {
            var characteristic = platform.ServerDescription.LookupCharacteristicsByUUID(uuid);
            Handles.Add(new PlatformHandle(handle, uuid, characteristic != null ? characteristic.Size : 0, operation));
        }

        internal void DiscoveryEnded()
        {
            NotifyListeners(this);
        }
    }
}
