using System;
using Newtonsoft.Json;

namespace Model
{
    public struct HearingInstrumentInfo
    {
        /// <summary>
        /// Gets or sets the bluetooth address of the connected hearing instrument. 
        /// </summary>
        /// <value>The Bluetooth address of the connected hearing instrument.</value>
        [JsonProperty("BTAddr")]
        public ulong BluetoothAddress { get; set; }

        /// <summary>
        /// Gets or sets the hearing instrument identifier (HIID).
        /// </summary>
        /// <value>The hearing instrument identifier (HIID) of the connected hearing instrument.</value>
        [JsonProperty]
        public byte[] HIID { get; set; }

        /// <summary>
        /// Gets or sets the hw/fw revision of the connected hearing instrument. 
        /// </summary>
        /// <value>The hw/fw revision of the connected hearing instrument.</value>
        [JsonProperty("Firmware")]
        public string FirmwareRevision { get; set; }

        /// <summary>
        /// Gets or sets the model number of the connected hearing instrument.
        /// </summary>
        /// <value>The model number of the connected hearing instrument.</value>
        [JsonProperty("ModelNb")]
        public string ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the connected hearing instrument. 
        /// </summary>
        /// <value>The serial number of the connected hearing instrument.</value>
        [JsonProperty("SerialNb")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets the serial number of the connected hearing instrument as a 64-bit number. 
        /// </summary>
        /// <value>The serial number of the connected hearing instrument as a 64-bit number.</value>
        [JsonIgnore]
        public ulong SerialNumberAsLong
        {
            get
            {
                // Each character becomes one 4-bit digit. The loop starts from the last character
                // and shifts left each time, so the first character ends up in the lowest nibble.
                // For "123" it goes 0x3, then 0x32, then 0x321.
                var serial = 0UL;

                // A null or empty serial number yields 0.
                if (!string.IsNullOrEmpty(SerialNumber))
                {
                    // A 64-bit value holds 16 nibbles, so characters beyond the sixteenth push the
                    // earliest-read ones, the trailing characters, out of the top.
                    for (var i = 0; i < SerialNumber.Length; i++)
                    {
                        serial <<= 4;
                        // Only '0' to '9' give a value of 15 or less. Any other character is still
                        // ORed in at full width, so its bits overlap the next nibble up.
                        var digit = (ulong) (SerialNumber[SerialNumber.Length - i - 1] - '0');
                        serial |= digit;
                    }
                }

                return serial;
            }
        }

        /// <summary>
        /// Gets or sets the 'own id' of the connected hearing instrument. 
        /// </summary>
        /// <value>The 'own id' of the connected hearing instrument.</value>
        [JsonProperty]
        public string OwnId { get; set; }

        /// <summary>
        /// Gets or sets the 'other id' of the connected hearing instrument. 
        /// </summary>
        /// <value>The 'other id' of the connected hearing instrument.</value>
        [JsonProperty]
        public string OtherId { get; set; }

        /// <summary>
        /// Gets or sets the device id of the connected hearing instrument.
        /// </summary>
        /// <value>The device id of the connected hearing instrument.</value>
        [JsonProperty("DeviceId")]
        public uint DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the device name of the connected hearing instrument. 
        /// </summary>
        /// <value>The device name of the connected hearing instrument.</value>
        [JsonProperty("DeviceName")]
        public string DeviceName { get; set; }

        /// <summary>
        /// Gets product information for the connected hearing instrument. 
        /// </summary>
        /// <value>The product information for the connected hearing instrument.</value>
        [JsonIgnore]
        public ProductInformation ProductInfo
        {
            // A new ProductInformation is parsed from DeviceName on every access, so the IsP*
            // properties and IsPrivateLabel re-parse the name each time.
            get { return new ProductInformation(DeviceName); }
        }

        /// <summary>
        /// Gets whether the hearing instrument uses P4 platform. 
        /// </summary>
        /// <value>Whether the hearing instrument uses P4 platform.</value>
        [JsonIgnore]
        public bool IsP4
        {
            get { return (ProductInfo.Platform == ProductInformationPlatform.Palpatine4); }
        }

        /// <summary>
        /// Gets whether the hearing instrument uses P5 platform. 
        /// </summary>
        /// <value>Whether the hearing instrument uses P5 platform.</value>
        [JsonIgnore]
        public bool IsP5
        {
            get { return (ProductInfo.Platform == ProductInformationPlatform.Palpatine5); }
        }

        /// <summary>
        /// Gets whether the hearing instrument uses P6 platform. 
        /// </summary>
        /// <value>Whether the hearing instrument uses P6 platform.</value>
        [JsonIgnore]
        public bool IsP6
        {
            get { return (ProductInfo.Platform == ProductInformationPlatform.Palpatine6); }
        }

        /// <summary>
        /// Gets whether the hearing instrument uses D1 platform. 
        /// </summary>
        /// <value>Whether the hearing instrument uses D1 platform.</value>
        [JsonIgnore]
        public bool IsD1
        {
            get { return (ProductInfo.Platform == ProductInformationPlatform.Dooku1); }
        }

        /// <summary>
        /// Gets or sets the ordersystem private label id
        /// </summary>
        [JsonProperty("PrivateLabelId")]
        public ushort PrivateLabelId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Model.HearingInstrumentInfo"/> struct. 
        /// </summary>
        /// <param name="bluetoothAddress">Bluetooth hardware address as unsigned 64-bit integer, where most significant 2 bytes are zeros, and least significant 6 bytes are real BT HW address.</param>
        /// <param name="hiid">HIID as byte array. Value that can be used with Phy library, as is. Note that there is no information in structure about the byte order the fields could need. The byte array must be of length 20.</param>
        /// <param name="firmwareRevision">Hw/fw revision. Usually in format 'x.x.x.x'. Can contain suffix values (e.g. '1.0Beta').</param>
        /// <param name="modelNumber">Model number. Example: '2394'.</param>
        /// <param name="serialNumber">Serial number. Example: '91ZS002'.</param>
        /// <param name="ownId">'Own ID'. Example: 'NL000062174'.</param>
        /// <param name="otherId">'Other ID'. Example: '0EB6D6A0D0'.</param>
        /// <param name="deviceId">Device ID. Example: '23'.</param>
        /// <param name="deviceName">Device name. Example: 'RS.P6.T2.18.F42.ZXXX.Y1.0.T.T.037'.</param>
        /// <param name="privateLabelId">PrivateLabelId set by the ordersystem</param>
        public HearingInstrumentInfo(ulong bluetoothAddress, byte[] hiid, string firmwareRevision, string modelNumber, string serialNumber, string ownId, string otherId, uint deviceId, string deviceName,
            ushort privateLabelId)
            : this()
        {
            // HIID always gets its own 20-byte array, so the struct never shares the caller's
            // buffer. A null hiid leaves it as 20 zero bytes.
            BluetoothAddress = bluetoothAddress;
            HIID = new byte[20];
            if (hiid != null)
            {
                // Any non-null HIID must be exactly 20 bytes. Otherwise the constructor throws
                // before the remaining fields are assigned.
                if (hiid.Length != 20)
                    throw new ArgumentException("Length of HIID must be 20", hiid.Length.ToString());
                Buffer.BlockCopy(hiid, 0, HIID, 0, 20);
            }
            FirmwareRevision = firmwareRevision;
            ModelNumber = modelNumber;
            SerialNumber = serialNumber;
            OwnId = ownId;
            OtherId = otherId;
            DeviceId = deviceId;
            DeviceName = deviceName;
            PrivateLabelId = privateLabelId;
        }

        /// <summary>
        /// Returns instance of HearingInstrumentInfo having the BT address as 0, HIID as byte array of 20 0x00 bytes, and all strings as empty strings.
        /// </summary>
        /// <returns>HearingInstrumentInfo having the BT address as 0, HIID as byte array of 20 0x00 bytes, and all strings as empty strings.</returns>
        public static HearingInstrumentInfo Default()
        {
            // Strings are empty rather than null, but SanityCheck still returns false for this
            // instance because it rejects empty strings.
            return new HearingInstrumentInfo(0, new byte[20], "", "", "", "", "", 0, "", 0);
        }

        /// <summary>
        /// <para>HIID is cloned to new byte array.</para>
        /// </summary>
        /// <returns>A cloned HearingInstrumentInfo.</returns>
        public HearingInstrumentInfo Clone()
        {
            // Going through the constructor copies HIID into a fresh array. The strings are
            // immutable and are shared.
            return new HearingInstrumentInfo(BluetoothAddress, HIID, FirmwareRevision, ModelNumber, SerialNumber, OwnId, OtherId, DeviceId, DeviceName, PrivateLabelId);
        }

        /// <summary>
        /// <para>Sanity checks HearingInstrumentInfo: HIID must have 20 bytes, OtherId must be non-null and the other string fields must be non-empty.</para>
        /// </summary>
        /// <returns>true if everything is as expected, false otherwise</returns>
        public bool SanityCheck()
        {
            // HIID can still be null or the wrong length here, because the auto-property setter
            // and JSON deserialization bypass the constructor check.
            if (HIID == null || HIID.Length != 20)
                return false;
            if (string.IsNullOrEmpty(FirmwareRevision) || string.IsNullOrEmpty(ModelNumber) || string.IsNullOrEmpty(SerialNumber))
                return false;
            // OtherId only has to be non-null, so an empty OtherId passes.
            if (string.IsNullOrEmpty(OwnId) || OtherId == null)
                return false;
            if (string.IsNullOrEmpty(DeviceName))
                return false;

            return true;
        }

        /// <summary>
        /// Check if the instrument is a private label instrument
        /// </summary>
        /// <returns>true if the instrument is a private label</returns>
        public bool IsPrivateLabel()
        {
            var valid = ProductInfo.HasPrivateLabel;
            // This relies on the enum order of ProductInformationPlatform. From Palpatine6 upward
            // the 'P' token in the name is ignored and only the id range decides.
            if (ProductInfo.Platform >= ProductInformationPlatform.Palpatine6)
            {
                // A label id counts as private when it lies in 1..100 or is 10000 or above. Zero
                // and 101..9999 never count.
                return (PrivateLabelId >= PrivateLabelMinValue && PrivateLabelId <= PrivateLabelMaxValue) ||
                       PrivateLabelId >= PrivateLabelUpperValue;
            }

            // Older platforms need both the 'P' token in the device name and an id in the valid
            // ranges.
            return valid && ((PrivateLabelId >= PrivateLabelMinValue && PrivateLabelId <= PrivateLabelMaxValue) ||
                             PrivateLabelId >= PrivateLabelUpperValue);
        }

        private static string ByteArrayToString(byte[] ba)
        {
            if (ba == null)
                return "";

            // BitConverter gives "0A-1B". The dashes become colons, so the result is "0A:1B". A
            // null array gives an empty string.
            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", ":");
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Model.HearingInstrumentInfo"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Model.HearingInstrumentInfo"/>.</returns>
        public override string ToString()
        {
            // X12 pads the address to 12 hex digits, which covers the 6 address bytes.
            return string.Format("(BluetoothAddress={0}, HIID=\"{1}\", FirmwareRevision=\"{2}\", ModelNumber=\"{3}\", SerialNumber=\"{4}\", OwnId=\"{5}\", OtherId=\"{6}\", DeviceId={7}, DeviceName=\"{8}\", ProductInfo={9}, PrivateLabelId={10})",
                "0x" + BluetoothAddress.ToString("X12"), ByteArrayToString(HIID), FirmwareRevision, ModelNumber, SerialNumber, OwnId, OtherId, DeviceId, DeviceName, ProductInfo, PrivateLabelId);
        }

        /// <summary>
        /// Two null arrays are equal. A null array and a non-null one, even an empty one, are not.
        /// </summary>
        private static bool CompareByteArrays(byte[] ba1, byte[] ba2)
        {
            if (ba1 != null && ba2 != null)
            {
                if (ba1.Length != ba2.Length)
                    return false;

                for (int i = 0; i < ba1.Length; i++)
                    if (ba1[i] != ba2[i])
                        return false;

                return true;
            }
            else
            {
                return ba1 == null && ba2 == null;
            }
        }

        /// <summary>
        /// Compares the two given Hearing Instrument Identifiers (HIIDs).
        /// </summary>
        /// <remarks>
        /// The comparison is made byte by byte.
        /// </remarks>
        /// <param name="hiid1">The first HIID</param>
        /// <param name="hiid2">The second HIID</param>
        /// <returns>True if both HIIDs are identical, otherwise false</returns>
        public static bool CompareHIIDs(byte[] hiid1, byte[] hiid2)
        {
            return CompareByteArrays(hiid1, hiid2);
        }

        /// <summary>
        /// Determines whether the specified <see cref="Model.HearingInstrumentInfo"/> is equal to the current <see cref="Model.HearingInstrumentInfo"/>.
        /// </summary>
        /// <returns><c>true</c> if the specified <see cref="Model.HearingInstrumentInfo"/> is equal to the current <see cref="Model.HearingInstrumentInfo"/>; otherwise, <c>false</c>.</returns>
        /// <param name="other">The <see cref="Model.HearingInstrumentInfo"/> to compare with the current <see cref="Model.HearingInstrumentInfo"/>.</param>
        public bool Equals(HearingInstrumentInfo other)
        {
            // Equality delegates to operator ==, which compares HIID by content rather than by
            // reference.
            return this == other;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="Model.HearingInstrumentInfo"/>.
        /// </summary>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to the current <see cref="Model.HearingInstrumentInfo"/>; otherwise, <c>false</c>.</returns>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="Model.HearingInstrumentInfo"/>.</param>
        public override bool Equals(object obj)
        {
            return obj is HearingInstrumentInfo && this == (HearingInstrumentInfo) obj;
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <returns>The result of the operator.</returns>
        /// <param name="x">The first <see cref="Model.HearingInstrumentInfo"/> to compare.</param>
        /// <param name="y">The second <see cref="Model.HearingInstrumentInfo"/> to compare.</param> 
        public static bool operator ==(HearingInstrumentInfo x, HearingInstrumentInfo y)
        {
            // ProductInfo is not compared separately because it is derived entirely from
            // DeviceName.
            return x.BluetoothAddress == y.BluetoothAddress &&
                   CompareHIIDs(x.HIID, y.HIID) &&
                   x.FirmwareRevision == y.FirmwareRevision &&
                   x.ModelNumber == y.ModelNumber &&
                   x.SerialNumber == y.SerialNumber &&
                   x.OwnId == y.OwnId &&
                   x.OtherId == y.OtherId &&
                   x.DeviceId == y.DeviceId &&
                   x.DeviceName == y.DeviceName &&
                   x.PrivateLabelId == y.PrivateLabelId;
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <returns>The result of the operator.</returns>
        /// <param name="x">The first <see cref="Model.HearingInstrumentInfo"/> to compare.</param>
        /// <param name="y">The second <see cref="Model.HearingInstrumentInfo"/> to compare.</param>
        public static bool operator !=(HearingInstrumentInfo x, HearingInstrumentInfo y)
        {
            return !(x == y);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance.</returns>
        public override int GetHashCode()
        {
            // The anonymous type combines the value fields. HIID is left out of it because arrays
            // hash by reference, which would break the link with the content-based ==.
            int hash = new { BluetoothAddress, FirmwareRevision, ModelNumber, SerialNumber, OwnId, OtherId, DeviceId, DeviceName, PrivateLabelId }.GetHashCode();

            if (HIID != null)
            {
                for (var i = 0; i < HIID.Length; i++)
                {
                    // Each byte is folded in with a multiply by 7, so order matters. Overflow
                    // wraps in the default unchecked context. Equal HIIDs give equal hashes.
                    hash = hash * 7 + HIID[i];
                }
            }

            return hash;
        }

        /// <summary>
        /// These bounds define the private-label id ranges used by IsPrivateLabel.
        /// </summary>
        private static readonly ushort PrivateLabelMinValue = 1;
        private static readonly ushort PrivateLabelMaxValue = 100;
        private static readonly ushort PrivateLabelUpperValue = 10000;
    }
}
