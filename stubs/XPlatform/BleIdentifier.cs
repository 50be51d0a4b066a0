// Stands in for the cloud SDK's device identifier: own code written from the app's callers. It turns
// the numeric device id an instrument reports into the dot-separated device name the app parses
// (brand.platform.pricepoint.<project><form factor><battery><mic><wireless><configuration>.<version>).
namespace ReSound.XPlatform.BleIdentifier
{
    public enum Brand : byte { Undecided = 0, RS = 1, BT = 2, IN = 3, CB = 4, CI = 5 }

    public enum DeviceConfiguration : byte { LeftAndRightAlignedConfiguration = 0 }

    public enum BatterySize { Unknown = 0, Size10 = 1, Size13 = 2, Size312 = 3, Rechargeable = 4 }

    /// <summary>
    /// Device id layout: bits 0-1 platform, 2-3 price point, 4-5 form factor, 6-8 battery size,
    /// 9-15 project number, 16-23 version.
    /// </summary>
    public class BleIdentifier
    {
        private static readonly string[] Platforms = { "P4", "P5", "P6", "D1" };
        private static readonly string[] PricePoints = { "Top", "Pls", "Bas", "Bdg" };
        private static readonly string[] FormFactors = { "RIE", "BTE", "ITE", "CIC" };
        private static readonly string[] Batteries = { "", "10", "13", "312", "45" };
        private readonly int deviceId;
        private readonly Brand brand;

        public BleIdentifier() : this(0) { }

        public BleIdentifier(int deviceId, Brand brand = Brand.Undecided)
        {
            this.deviceId = deviceId;
            this.brand = brand;
        }

        public DeviceConfiguration CalibrationPowerlevel { get; set; }

        public BatterySize BatterySize
        {
            get
            {
                var size = (deviceId >> 6) & 7;
                return size < Batteries.Length ? (BatterySize)size : BatterySize.Unknown;
            }
        }

        private string Body => string.Format("{0}.{1}.{2:D2}{3}{4}00", Platforms[deviceId & 3], PricePoints[(deviceId >> 2) & 3],
            (deviceId >> 9) & 0x7F, FormFactors[(deviceId >> 4) & 3], Batteries[(int)BatterySize]);

        public string ToDeviceName() => Body + ((byte)CalibrationPowerlevel).ToString("D2");

        public string ToDeviceNameWithBrandAndVersionInfo() =>
            string.Format("{0}.{1}.{2:D3}", brand == Brand.Undecided ? "XX" : brand.ToString(), Body, (deviceId >> 16) & 0xFF);
    }
}
