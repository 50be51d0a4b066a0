using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System;
using System.Collections.Generic;

namespace BLE
{
    /// <summary>
    /// BLE device advertisement data, detailed protocol can be referenced in following link <br/>
    /// https://developer.bluetooth.org/TechnologyOverview/Pages/A-M.aspx#AdvertisingData
    /// </summary>
    public class BLEAdvertisementPackage
    {
        /// <summary>
        /// Bluetooth vender specified data in albuquerque is have a fixed start tag
        /// <br/>
        /// hard code to indicate the data for this project <br/>
        /// Data format e.g. 2 bytes fixed | 2bytes hardware platform... <br/>
        /// SLD and GRC firmware are still sending the old format with length less than 30,  we don't need to parse that data
        /// </summary>
        const int BT_VENDER_GN = 0x89;
       
        /// <summary>
        /// Bluetooth advertismeent raw bytes from platform
        /// </summary>
        public byte[] RawBytes { get; set; }

        /// <summary>
        /// Hardware platform in string, e.g. "C1.0"
        /// </summary>
        public string HardwarePlatform { get; set; }

        /// <summary>
        /// Brand and Receiver Config in numeric
        /// </summary>
        public byte BranRecConfig { get; set; }

        /// <summary>
        /// Was left side Receiver
        /// </summary>
        public bool IsLeftSide { get; set; }

        /// <summary>
        /// Brand 
        /// </summary>
        public byte Brand { get; set; }

        /// <summary>
        /// Reciver configuration
        /// </summary>
        public byte DeviceReceiverConfig { get; set; }

        /// <summary>
        /// The device serial number
        /// </summary>
        public byte[] Serialnumber { get; set; }


        public ulong SerialnumberAsLong {
            get {
                if (Serialnumber != null) {
                    byte[] fill = new byte[8];
                    Buffer.BlockCopy(Serialnumber, 0, fill, 0, Serialnumber.Length);
                    return BitConverter.ToUInt64(fill, 0);
                }
                return 0;
            }
        }

        /// <summary>
        /// ConfigVersion
        /// </summary> 
        public UInt16 ConfigVersion { get; set; }

        /// <summary>
        /// DeviceOptions
        /// </summary> 
        public UInt16 DeviceOptions { get; set; }

        /// <summary>
        /// DeviceLabel
        /// </summary> 
        public UInt16 DeviceLabel { get; set; }

        /// <summary>
        /// ProductID
        /// </summary> 
        public UInt32 ProductID { get; set; }

        /// <summary>
        /// OwnNetworkId
        /// </summary> 
        public UInt64 OwnNetworkId { get; set; }

        /// <summary>
        /// OtherNetworkId
        /// </summary> 
        public UInt64 OtherNetworkId { get; set; }

        /// <summary>
        /// LastFittedId
        /// </summary> 
        public UInt32 LastFittedId { get; set; }

        /// <summary>
        /// Short name from device
        /// </summary>
        public string ShortenedLocalName { get; set; }

        /// <summary>
        /// Complete local name from device
        /// </summary>
        public string CompleteLocalName { get; set; }

        /// <summary>
        /// List of services contained in the advertisement package
        /// </summary>
        public List<Guid> Services { get; set; } = new List<Guid>();

        public BLEAdvertisementPackage()
        {
            this.ShortenedLocalName = "";
            this.CompleteLocalName = "";
            this.RawBytes = new byte[0];
        }

        /// <summary>
        /// Initialize a BLE Advertisement package from raw package received from BLE driver/platform, 
        /// recored bytes are used to pass through in a Xml format
        /// </summary>
        /// <param name="data"></param>
        public BLEAdvertisementPackage(byte[] data)
        {
            this.RawBytes = data;
            ParseCompleteAdvertismentPackage(data);
        }

        /// <summary>
        /// Indentify the data into its categories and call methods to format the info into the 
        /// properties of this class instance
        /// </summary>
        /// <param name="advertismentData"></param>
        internal void ParseCompleteAdvertismentPackage(byte[] advertismentData)
        {
            // Go through every element in the package, the format is LENGTH|INDEX|DATA and the length value TOTAL including INDEX,
            // First byte indicates actual length of the following effective data, not including length byte itself
            try
            {
                int i = 0;
                Dictionary<int, byte[]> bTVenderData = new Dictionary<int, byte[]>();
                while (i < advertismentData.Length - 1)
                {

                    int len = advertismentData[i++];
                    int attribute = advertismentData[i++];

                    // This is a valid data e.g. 0x02|0xFF
                    if (len > 1)
                    {
                        byte[] buf = new byte[len - 1];
                        Array.Copy(advertismentData, i, buf, 0, buf.Length);
                        // Identify the attribute and parse accordingly and call adequate method
                        if (attribute == 0xFF)
                        {
                            // first data 2 byte as index
                            int company = buf[0] | (buf[1] << 8);
                            if (!bTVenderData.ContainsKey(company))
                            {
                                bTVenderData.Add(company, buf);
                            }
                            else
                            {
                                byte[] previousData = bTVenderData[company];
                                byte[] currentData = new byte[previousData.Length + buf.Length - 2];
                                Array.Copy(previousData, 0, currentData, 0, previousData.Length);
                                Array.Copy(buf, 2, currentData, previousData.Length, buf.Length - 2);
                                bTVenderData.Remove(company);
                                bTVenderData.Add(company, currentData);
                            }
                        }
                        else if (attribute == 0x02 || attribute == 0x03)
                        {
                            Parse16BitServiceUUID(buf);
                        }
                        else if (attribute == 0x04 || attribute == 0x05)
                        {
                            Parse32BitServiceUUID(buf);
                        }
                        else if (attribute == 0x06 || attribute == 0x07)
                        {
                            Parse128BitServiceUUID(buf);
                        }
                        else if (attribute == 8)
                        {
                            // Shortened local name
                            ShortenedLocalName = Encoding.UTF8.GetString(buf, 0, buf.Length).Replace('\0', ' ').Trim();
                        }
                        else if (attribute == 9)
                        {
                            // Complete local name
                            CompleteLocalName = Encoding.UTF8.GetString(buf, 0, buf.Length).Replace('\0', ' ').Trim();
                        }
                        else if (attribute == 0x16)
                        {
                            int uid = ((buf[1] & 0xFF) << 8) | (buf[0] & 0xFF);
                            if (uid == 0xFDF0 && len >= 9)
                            {
                                if (buf[2] == 0x01)
                                {
                                    int flags = buf[3] & 0xFF;
                                    IsLeftSide = (flags & 0x01) == 0;
                                    OwnNetworkId = BitConverter.ToUInt32(buf, 4);

                                    if ((flags & 0x02) == 0)
                                    {
                                        OtherNetworkId = 0;
                                    }
                                    else
                                    {
                                        OtherNetworkId = OwnNetworkId;
                                    }
                                }
                            }
                        }
                    }
                    i += len - 1;
                }
                if (bTVenderData.ContainsKey(BT_VENDER_GN))
                    ParseManufactoryData(bTVenderData[BT_VENDER_GN]);
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Parse advertisement 16 bits service uuids
        /// </summary>
        /// <param name="uuids"></param>
        private void Parse16BitServiceUUID(byte[] uuids)
        {
            byte[] buffer = new byte[2];
            int length = 0;
            while (length < uuids.Length)
            {
                Array.Copy(uuids, length, buffer, 0, buffer.Length);
                length += buffer.Length;
                Guid serviceUuid = Guid.Parse(String.Format("0000{0:x2}{1:x2}-0000-1000-8000-00805F9B34FB", buffer[1], buffer[0]));
                if (!Services.Contains(serviceUuid))
                    Services.Add(serviceUuid);
            }
        }

        /// <summary>
        /// Parse advertisement 32 bits service uuids
        /// </summary>
        /// <param name="uuids"></param>
        private void Parse32BitServiceUUID(byte[] uuids)
        {
            byte[] buffer = new byte[4];
            int length = 0;
            while (length < uuids.Length)
            {
                Array.Copy(uuids, length, buffer, 0, buffer.Length);
                length += buffer.Length;
                Guid serviceUuid = Guid.Parse(String.Format("{0:x2}{1:x2}{2:x2}{3:x2}-0000-1000-8000-00805F9B34FB", buffer[3], buffer[2], buffer[1], buffer[0]));
                if (!Services.Contains(serviceUuid))
                    Services.Add(serviceUuid);
            }
        }

        /// <summary>
        /// Parse advertisement 128 bits service uuids and add them into service list
        /// </summary>
        /// <param name="uuids"></param>
        private void Parse128BitServiceUUID(byte[] uuids)
        {
            byte[] buffer = new byte[16];
            int length = 0;
            while (length < uuids.Length)
            {
                Array.Copy(uuids, length, buffer, 0, buffer.Length);
                length += buffer.Length;
                Array.Reverse(buffer);
                Guid serviceUuid = new Guid(String.Format("{0:x2}{1:x2}{2:x2}{3:x2}-{4:x2}{5:x2}-{6:x2}{7:x2}-{8:x2}{9:x2}-{10:x2}{11:x2}{12:x2}{13:x2}{14:x2}{15:x2}", buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7], buffer[8], buffer[9], buffer[10], buffer[11], buffer[12], buffer[13], buffer[14], buffer[15]));
                if (!Services.Contains(serviceUuid))
                    Services.Add(serviceUuid);
            }
        }

        /// <summary>
        /// Parse advertisement manufactory data, format data into HardwarePlatform and Serialnumber
        /// </summary>
        /// <param name="data"></param>
        public void ParseManufactoryData(byte[] data)
        {
            if (data.Length >= 8  && data[2] != 0x00)
            {
                string platform = String.Format("{0:X2}", data[2]);
                HardwarePlatform = "C" + platform[0] + "." + platform[1];
                Serialnumber = new byte[] { data[3], data[4], data[5], data[6], data[7] };
            }
            if (data.Length >= 31 && data[2] != 0x00)
            {
                BranRecConfig = data[8];
                IsLeftSide = (BranRecConfig & 1) != 0;
                Brand = (byte)((BranRecConfig >> 1) & 7);
                DeviceReceiverConfig = (byte)(BranRecConfig >> 4);


                ConfigVersion = BitConverter.ToUInt16(data, 9);
                DeviceOptions = BitConverter.ToUInt16(data, 11);
                DeviceLabel = BitConverter.ToUInt16(data, 13);
                ProductID = BitConverter.ToUInt32(data, 15);
                OwnNetworkId = ToNetworkAddress( BitConverter.ToUInt32(data, 19) );
                OtherNetworkId =  ToNetworkAddress(BitConverter.ToUInt32(data, 23));
                LastFittedId = BitConverter.ToUInt32(data, 27);
            }
        }

        /// <summary>
        /// Internal utility function, serialize BLE advertisement information into bytes,
        /// uses xml stream to utilize the existing properties in this class. 
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            XmlSerializer ser = new XmlSerializer(typeof(BLEAdvertisementPackage));
            MemoryStream stream = new MemoryStream();
            ser.Serialize(stream, this);
            return stream.ToArray();
        }

        /// <summary>
        /// Internal utility function, deserialize byte array into BLE advertisement information,  
        /// uses xml stream to format back a structual data.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static BLEAdvertisementPackage FromBytes(byte[] bytes)
        {
            XmlSerializer ser = new XmlSerializer(typeof(BLEAdvertisementPackage));
            MemoryStream stream = new MemoryStream(bytes);
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
                return (BLEAdvertisementPackage)ser.Deserialize(reader);
        }

        // Convert a 32-bit network id into a network address of seven characters,
        // each character built from 5 bits of the scrambled id, starting at '0'.
        private ulong ToNetworkAddress(UInt32 networkId)
        {
            if (networkId == 0)
                return 0;
            UInt64 result = networkId ^ (0x474E5253u);
            UInt64 networkAddress = 0;
            for (int i = 0; i < 7; ++i)
            {
                networkAddress = networkAddress |
                    (((UInt64)('0' + (result & 0x1F))) << ((7 - i - 1) * 8));
                result = result >> 5;
            }
            return networkAddress;
        }
    }
}
