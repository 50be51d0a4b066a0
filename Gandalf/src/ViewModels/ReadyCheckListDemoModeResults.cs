/*
 * Holds three ready-check flags, Bluetooth, HI battery and mobile battery, each true unless set.
 */
namespace Gandalf.ViewModels
{
    public class ReadyCheckListDemoModeResults
    {
        public bool IsBluetoothOK { get; set; } = true;
        public bool IsHIBatteryOK { get; set; } = true;
        public bool IsMobileBatteryOK { get; set;} = true;
    }
}
