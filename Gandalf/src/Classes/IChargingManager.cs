using System;
using Common;
using Gandalf.ViewModels;
using Model;

namespace Gandalf.Classes
{
    public interface IChargingManager
    {
        HomeDisableStateEnum GetChargingHomeDisableState();
        /// <summary>
        /// NotConnected is 0 and NotUsed is -1, both below Empty.
        /// </summary>
        BatteryLevel LeftBatteryLevel { get; }
        BatteryLevel RightBatteryLevel { get; }
        bool AnyCharging { get; }
        bool AllCharging { get; }
        bool BatteryChargingSupported { get; }
        bool RightSideIsCharging { get; }
        bool LeftSideIsCharging { get; }

        /// <summary>
        /// To signal how app was started, true becomes false when app gets to background mode
        /// </summary>
        /// <value><c>true</c> if boot from charging; otherwise, <c>false</c>.</value>
		bool BootFromCharging { get; set; }

        /// <summary>
        /// Carries no payload, so handlers read the charging properties above after it fires.
        /// </summary>
        event EventHandler UpdateChargingStatusChanged;
    }
}
