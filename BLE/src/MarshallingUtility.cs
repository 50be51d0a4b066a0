/*
 * Converts values to and from a flat byte layout. Fixed-size values go through BitConverter in the
 * machine's native byte order, GUIDs take 16 bytes, and strings are a 4-byte length followed by
 * UTF-8 bytes. Every reader takes a shared ref position cursor and moves it past what it read. A
 * message is therefore decoded by chaining readers in the same order its fields were written.
 * SplitBytes is the bounds-checked slicing step beneath the UUID, string and host-information
 * readers, and the device and host readers build whole objects from these pieces in a fixed field
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BLE
{
    internal static class MarshallingUtility
    {
        /// <summary>
        /// Guid.ToByteArray yields exactly 16 bytes, the width DeserializeUUID reads back.
        /// </summary>
        public static byte[] SerializeUUID(Guid uuid)
        {
            return uuid.ToByteArray();
        }

        public static Guid DeserializeUUID(byte[] d, ref int position)
        {
            // Reads exactly 16 bytes; if fewer remain, SplitBytes throws
            // ArgumentOutOfRangeException and the cursor is left where it was.
            return new Guid(SplitBytes(d, ref position, 16));
        }

        public static byte[] SerializeUUIDList(List<Guid> uuidList)
        {
            // Layout is an Int32 count followed by 16 bytes per GUID, for example two GUIDs give 4
            // + 32 = 36 bytes and an empty list gives only the 4-byte zero. This is the layout the
            // discovery handlers read as a count followed by UUIDs.
            byte[] r = BitConverter.GetBytes(uuidList.Count);
            foreach (Guid u in uuidList)
            {
                r = r.Concat(u.ToByteArray()).ToArray();
            }
            return r;
        }

        public static byte[] SerializeString(string value)
        {
            // The prefix is the UTF-8 byte count, not the character count, so "é" (one character)
            // gets the prefix 2.
            byte[] a = BitConverter.GetBytes(UTF8Encoding.UTF8.GetByteCount(value));
            byte[] b = UTF8Encoding.UTF8.GetBytes(value);

            return a.Concat(b).ToArray();
        }

        public static string DeserializeString(byte[] d, ref int position)
        {
            // BitConverter throws if fewer than 4 bytes remain; a negative or too-large length is
            // then rejected by SplitBytes.
            int l = BitConverter.ToInt32(d, position);
            position += 4;

            byte[] sd = SplitBytes(d, ref position, l);

            return UTF8Encoding.UTF8.GetString(sd, 0, sd.Length);


        }

        /// <summary>
        /// Copies length bytes starting at position and advances position by that many; -1 means
        /// "the rest of the array". Example: a 10-byte array with position 6 and length -1 copies 4
        /// bytes and leaves position at 10. Position may equal the array length, which only
        /// succeeds for length 0 or -1 and gives an empty array. Both checks run before anything
        /// moves, so a throw leaves the cursor unchanged.
        /// </summary>
        public static byte[] SplitBytes(byte[] byteArray, ref int position, int length)
        {
            if (position < 0 || position > byteArray.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            if (length == -1)
            {
                length = byteArray.Length - position;
            }
            if (length < 0 || length > byteArray.Length - position)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            byte[] a = new byte[length];
            Array.Copy(byteArray, position, a, 0, length);

            position += length;

            return a;
        }

        /// <summary>
        /// Each overload writes the type's native width: 4 bytes for uint and int, 8 for ulong, 2
        /// for ushort and 1 for bool.
        /// </summary>
        public static byte[] Serialize(uint R)
        {
            return BitConverter.GetBytes(R);
        }

        public static byte[] Serialize(ulong R)
        {
            return BitConverter.GetBytes(R);
        }

        public static byte[] Serialize(ushort R)
        {
            return BitConverter.GetBytes(R);
        }

       

        public static byte[] Serialize(int R)
        {
            return BitConverter.GetBytes(R);
        }

        public static byte[] Serialize(bool R)
        {
            return BitConverter.GetBytes(R);
        }

        public static int DeserializeInt(byte[] d, ref int position)
        {
            // The cursor moves only after BitConverter has read the 4 bytes successfully.
            int r = BitConverter.ToInt32(d, position);
            position += 4;
            return r;
        }

        public static bool DeserializeBool(byte[] d, ref int position)
        {
            // Any nonzero byte reads as true; the cursor moves by one byte, matching
            // Serialize(bool).
            bool r = BitConverter.ToBoolean(d, position);
            position += 1;
            return r;
        }

        public static long DeserializeLong(byte[] d, ref int position)
        {
            // Reads 8 bytes.
            long r = BitConverter.ToInt64(d, position);
            position += 8;
            return r;
        }

        /// <summary>
        /// When uuid is given as a string, no UUID is read from the buffer, so the data must start
        /// directly with the name. Either way the name is read before the state. new Guid(string)
        /// throws FormatException for a malformed string.
        /// </summary>
        public static DeviceInfo DeserializeDevice(byte[] data, ref int position, string uuid)
        {
            var retVal = new DeviceInfo();
            if (uuid == null)
            {
                retVal.UUID = MarshallingUtility.DeserializeUUID(data, ref position);
            }
            else
            {
                retVal.UUID = new Guid(uuid);
            }
            retVal.Name = MarshallingUtility.DeserializeString(data, ref position);
            retVal.State = MarshallingUtility.DeserializeString(data, ref position);
            return retVal;
        }

        /// <summary>
        /// Wire order is UUID, advertisement, RSSI as Int32, state, then name, which puts name
        /// after state, unlike DeserializeDevice.
        /// </summary>
        public static FoundDeviceInfo DeserializeFoundDevice(byte[] data, ref int position)
        {
            var retVal = new FoundDeviceInfo();
            retVal.UUID = MarshallingUtility.DeserializeUUID(data, ref position);
            retVal.Advertisement = MarshallingUtility.DeserializeString(data, ref position);
            retVal.RSSI = MarshallingUtility.DeserializeInt(data, ref position);
            retVal.State = MarshallingUtility.DeserializeString(data, ref position);
            retVal.Name = MarshallingUtility.DeserializeString(data, ref position);


            return retVal;
        }

        /// <summary>
        /// Layout is a length-prefixed UTF-8 SystemVersion followed by six bytes (1 or 0) in the
        /// order DeserializeHostInformation reads them. A version of "10" gives 4 + 2 + 6 = 12
        /// bytes.
        /// </summary>
        public static byte[] SerializeHostInformation(BLEHostInformation info)
        {
            byte[] r = UTF8Encoding.UTF8.GetBytes(info.SystemVersion);
            byte[] l = BitConverter.GetBytes(r.Length);
            r = l.Concat(r).ToArray();

            r = r.Concat(new byte[] { Convert.ToByte(info.IsBluetoothCapable) }).ToArray();
            r = r.Concat(new byte[] { Convert.ToByte(info.IsBluetoothEnabled) }).ToArray();
            r = r.Concat(new byte[] { Convert.ToByte(info.IsLEAdvertisingSupport) }).ToArray();
            r = r.Concat(new byte[] { Convert.ToByte(info.IsMutlipleAdvertisementSupport) }).ToArray();
            r = r.Concat(new byte[] { Convert.ToByte(info.IsOffloadedScanBatchingSupported) }).ToArray();
            r = r.Concat(new byte[] { Convert.ToByte(info.IsOffloadedFilteringSupported) }).ToArray();
            return r;
        }

        public static BLEHostInformation DeserializeHostInformation(byte[] d, ref int position)
        {
            int l = BitConverter.ToInt32(d, position);
            position += 4;

            byte[] n = SplitBytes(d, ref position, l);

            // Object-initializer assignments run in textual order, so each SplitBytes call
            // advances the cursor for the next flag in the same order they were written.
            return new BLEHostInformation()
            {
                SystemVersion = UTF8Encoding.UTF8.GetString(n, 0, n.Length),
                IsBluetoothCapable = SplitBytes(d, ref position, 1)[0] != 0,
                IsBluetoothEnabled = SplitBytes(d, ref position, 1)[0] != 0,
                IsLEAdvertisingSupport = SplitBytes(d, ref position, 1)[0] != 0,
                IsMutlipleAdvertisementSupport = SplitBytes(d, ref position, 1)[0] != 0,
                IsOffloadedScanBatchingSupported = SplitBytes(d, ref position, 1)[0] != 0,
                IsOffloadedFilteringSupported = SplitBytes(d, ref position, 1)[0] != 0
            };

        }
    }
}
