/*
 * Turns UUIDs, UUID lists, strings, device records and host information into byte arrays, and
 * reads them back. Counts and lengths are 4-byte Int32 values in BitConverter's platform byte
 * order. Each deserializer takes a ref position cursor and moves it past the bytes it consumes, so
 * calls chain in the same order the matching serializer wrote. Lengths taken from the data are
 * checked against the remaining bytes before copying, and ArgumentOutOfRangeException is thrown
 * when they don't fit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BLE.Remote
{
    class MarshallingUtility
    {
        /// <summary>
        /// Produces 16 bytes in Guid's own byte layout, which new Guid(byte[]) in DeserializeUUID
        /// reads back unchanged.
        /// </summary>
        internal static byte[] SerializeUUID(Guid uuid)
        {
            return uuid.ToByteArray();
        }

        internal static byte[] SerializeUUIDList(List<Guid> uuids)
        {
            // Null and empty lists both encode as a 4-byte zero count, so the reader gets back an
            // empty list, never null.
            if (uuids == null || uuids.Count == 0)
            {
                return BitConverter.GetBytes(0);
            }

            // Layout is the count followed by 16 bytes per UUID; two UUIDs give 4 + 32 = 36 bytes.
            byte[] data = BitConverter.GetBytes(uuids.Count);
            var stream = new MemoryStream();
            stream.Write(data, 0, data.Length);

            foreach (Guid uuid in uuids)
            {
                data = SerializeUUID(uuid);
                stream.Write(data, 0, data.Length);
            }
            return stream.ToArray();
        }

        internal static Guid DeserializeUUID(byte[] data, ref int position)
        {
            byte[] uuidData = new byte[16];
            Array.Copy(data, position, uuidData, 0, uuidData.Length);
            position += uuidData.Length;

            return new Guid(uuidData);
        }

        internal static List<Guid> DeserializeUUIDList(byte[] data, ref int position)
        {
            int length = BitConverter.ToInt32(data, position);
            position += 4;
            // Rejects a count that cannot fit before reading any UUIDs: with 40 bytes and position
            // 4 after the count, 36 / 16 = 2, so a count of 3 throws. A negative count skips the
            // loop and returns an empty list.
            if (length > 0 && length > (data.Length - position) / 16)
                throw new ArgumentOutOfRangeException("data");

            List<Guid> results = new List<Guid>();
            for (int i = 0; i < length; i++)
                results.Add(DeserializeUUID(data, ref position));

            return results;
        }

        /// <summary>
        /// Null becomes empty and the text is trimmed, so leading and trailing whitespace does not
        /// survive a round trip. The prefix counts UTF-8 bytes, not characters: "héllo" is 6 bytes,
        /// giving 10 in total.
        /// </summary>
        internal static byte[] SerializeString(string text)
        {
            if (text == null) text = "";
            text = text.Trim();

            byte[] strLen = BitConverter.GetBytes(Encoding.UTF8.GetByteCount(text));
            byte[] strData = Encoding.UTF8.GetBytes(text);

            byte[] data = new byte[strLen.Length + strData.Length];
            strLen.CopyTo(data, 0);
            strData.CopyTo(data, 4);
            return data;
        }

        internal static string DeserializeString(byte[] data, ref int position)
        {
            int len = BitConverter.ToInt32(data, position);
            position += 4;
            // A zero or negative length yields "" and consumes only the 4-byte prefix.
            if (len > 0)
            {
                CheckLength(data, position, len);
                byte[] strData = new byte[len];
                Array.Copy(data, position, strData, 0, len);
                position += len;
                return Encoding.UTF8.GetString(strData, 0, len);
            }
            return "";
        }

        /// <summary>
        /// Writes the name, the 16-byte UUID, then the state text; DeserializeDevice must read in
        /// this same order.
        /// </summary>
        internal static byte[] SerializeDevice(IBLEDevice device)
        {
            var stream = new MemoryStream();
            byte[] data = SerializeString(device.Name);
            stream.Write(data, 0, data.Length);
            data = SerializeUUID(device.UUID);
            stream.Write(data, 0, data.Length);
            data = SerializeString(device.State.ToString());
            stream.Write(data, 0, data.Length);
            return stream.ToArray();
        }

        /// <summary>
        /// The optional di lets a caller supply a subclass instance; the same object is returned
        /// after its three fields are filled.
        /// </summary>
        internal static DeviceInfo DeserializeDevice(byte[] data, ref int position, DeviceInfo di = null)
        {
            di = di ?? new DeviceInfo();
            di.Name = DeserializeString(data, ref position);
            di.UUID = DeserializeUUID(data, ref position);
            di.State = DeserializeString(data, ref position);
            return di;
        }

        /// <summary>
        /// After the device fields come a 4-byte advertisement length, the advertisement as XML
        /// from ToBytes, and a 4-byte RSSI. The advertisement is rebuilt with FromBytes, not by
        /// parsing raw BLE bytes.
        /// </summary>
        internal static FoundDeviceInfo DeserializeFoundDevice(byte[] data, ref int position)
        {
            FoundDeviceInfo fdi = new FoundDeviceInfo();
            DeserializeDevice(data, ref position, fdi);
            int advertismentLength = BitConverter.ToInt32(data, position);
            position += 4;
            CheckLength(data, position, advertismentLength);
            byte[] advertismentData = new byte[advertismentLength];
            Array.Copy(data, position, advertismentData, 0, advertismentData.Length);
            position += advertismentData.Length;

            fdi.Advertisement = BLEAdvertisementPackage.FromBytes(advertismentData);
            fdi.RSSI = BitConverter.ToInt32(data, position);
            position += 4;

            return fdi;
        }

        /// <summary>
        /// Mirrors DeserializeFoundDevice; the advertisement is serialized first so its length is
        /// known before it is written.
        /// </summary>
        internal static byte[] SerializeFoundDevice(IBLEDevice device, BLEAdvertisementPackage advertisementInfo, int rssi)
        {
            byte[] avertiseData = advertisementInfo.ToBytes();
            var stream = new MemoryStream();

            byte[] data = SerializeDevice(device);
            stream.Write(data, 0, data.Length);

            data = BitConverter.GetBytes(avertiseData.Length);
            stream.Write(data, 0, data.Length);
            stream.Write(avertiseData, 0, avertiseData.Length);

            data = BitConverter.GetBytes(rssi);
            stream.Write(data, 0, data.Length);

            return stream.ToArray();
        }

        private static void CheckLength(byte[] data, int position, int length)
        {
            // Written as length > data.Length - position rather than position + length >
            // data.Length, so a very large length cannot overflow the int sum.
            if (length < 0 || position < 0 || position > data.Length || length > data.Length - position)
                throw new ArgumentOutOfRangeException("data");
        }

        /// <summary>
        /// Field order here must match SerializeHostInformation exactly, since each string is read
        /// where the previous one ended.
        /// </summary>
        internal static BLEHostInformation DeserializeHostInformation(byte[] data, ref int position)
        {
            BLEHostInformation info = new BLEHostInformation();
            info.HostName = DeserializeString(data, ref position);
            info.OSBuild = DeserializeString(data, ref position);
            info.OSSDKVersion = DeserializeString(data, ref position);
            info.OSVersion = DeserializeString(data, ref position);
            info.Version = DeserializeString(data, ref position);
            return info;
        }

        internal static byte[] SerializeHostInformation(BLEHostInformation info)
        {
            var stream = new MemoryStream();

            byte[] data = SerializeString(info.HostName);
            stream.Write(data, 0, data.Length);

            data = SerializeString(info.OSBuild);
            stream.Write(data, 0, data.Length);

            data = SerializeString(info.OSSDKVersion);
            stream.Write(data, 0, data.Length);

            data = SerializeString(info.OSVersion);
            stream.Write(data, 0, data.Length);

            data = SerializeString(info.Version);
            stream.Write(data, 0, data.Length);
            return stream.ToArray();

        }
    }
}
