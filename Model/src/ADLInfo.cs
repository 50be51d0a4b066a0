using System;

namespace Model
{
    /// <summary>
    /// All-day-log information
    /// </summary>
    public class ADLInfo
    {
        /// <summary>
        /// Gets or sets the ADL timestamp.
        /// </summary>
        /// <value>The ADL timestamp value.</value>
        public UInt16 Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the ADL data.
        /// </summary>
        /// <value>The ADL byte array value.</value>
        public byte[] ADLData { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Model.ADLInfo"/> class.
        /// </summary>
        /// <param name="timestamp">ADL timestamp.</param>
        /// <param name="adlData">ADL byte array value/container.</param>
        public ADLInfo(UInt16 timestamp, byte[] adlData)
        {
            Timestamp = timestamp;
            // The array is stored as given, not copied, so changes the caller makes later are
            // visible here.
            ADLData = adlData;
        }

        /// <summary>
        /// Returns a default instance of the ADLInfo.
        /// </summary>
        public static ADLInfo Default()
        {
            // ADLData is null by default. ToString shows it as an empty string.
            return new ADLInfo(0, null);
        }

        private static string ByteArrayToString(byte[] ba)
        {
            if (ba == null)
                return "";

            // BitConverter gives "0A-1B". The dashes become colons, so the result is "0A:1B".
            var hex = BitConverter.ToString(ba);
            return hex.Replace("-", ":");
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Model.ADLInfo"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Model.ADLInfo"/>.</returns>
        public override string ToString()
        {
            return string.Format("(Timestamp={0}, ADLData=\"{1}\")",
                     Timestamp, ByteArrayToString(ADLData));
        }
    }
}
