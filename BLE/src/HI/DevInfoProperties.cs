using System;

namespace BLE.HI
{
    /// <summary>
    /// The instrument's Bluetooth address, six bytes taken from the trust challenge.
    /// </summary>
    public class DeviceBTAddress : NetworkIDProperty
    {
        public ulong GetBTAddress()
        {
            return ToLong();
        }
    }

    /// <summary>
    /// The instrument's 20-byte identity, taken from the trust challenge.
    /// </summary>
    public class DeviceHIID : ByteArrayProperty
    {
    }

    public class DevInfoFWRevision : StringProperty
    {
        public string GetFirmwareRevision()
        {
            return GetString();
        }
    }

    public class DevInfoModelNumber : StringProperty
    {
        public string GetModelNumber()
        {
            return GetString();
        }
    }

    public class DevInfoSerialNumber : StringProperty
    {
        public string GetSerialNumber()
        {
            return GetString();
        }
    }

    public class DevInfoHWRevision : StringProperty
    {
    }

    public class DevInfoManufacturerName : StringProperty
    {
    }

    /// <summary>
    /// The standard PnP ID: vendor id source (1 byte), then vendor id, product id and product
    /// version, each 2 bytes little-endian. Shorter data names no vendor.
    /// </summary>
    public class DevInfoPnPID : PlatformProperty
    {
        // Vendor ids under vendor id source 1. The first is the company id the advertisements
        // carry (BLEAdvertisementPackage); the two partner values are unverified.
        private const ushort GNVendorID = 0x0089;
        private const ushort CochlearVendorID = 0x0193;
        private const ushort CBASVendorID = 0x0194;

        public ushort GetVendorID()
        {
            return Data != null && Data.Length >= 3 && Data[0] == 1 ? BitConverter.ToUInt16(Data, 1) : (ushort)0;
        }

        public bool IsGN { get { return GetVendorID() == GNVendorID; } }
        public bool IsCochlear { get { return GetVendorID() == CochlearVendorID; } }
        public bool IsCBAS { get { return GetVendorID() == CBASVendorID; } }
    }

    /// <summary>
    /// The word recognition scores measured at fitting, as stored in the instrument.
    /// </summary>
    public class GNWordRecognition : ByteArrayProperty
    {
    }
}
