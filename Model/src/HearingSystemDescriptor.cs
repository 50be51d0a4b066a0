using BLE.HI;
using System;

namespace Model
{
    /// <summary>
    /// A hearing system descriptor contains general information about a hearing system. Generally the most interesting information
    /// to an application would be the configuration of the hearing system and the battery level of the right and left hearing instrument.
    /// This class is immutable and instances can be safely shared between different threads.
    /// </summary>
    public class HearingSystemDescriptor
    {
        public HearingSystemConfiguration HearingSystemConfiguration { get; internal set; }

        /// <summary>
        /// Describes an empty system: no configuration, no bimodal partner, no trusted bonding,
        /// both sides missing and unknown battery. IsRechargeableSupported keeps its default of
        /// false.
        /// </summary>
        internal HearingSystemDescriptor()
        {
            HearingSystemConfiguration = Model.HearingSystemConfiguration.None;
            BimodallyPairedDeviceUUID = null;
            // A null own id makes IsBimodal false.
            BimodallyPairedDeviceOwnId = null;
            // Unsupported makes IsP6D1 false.
            TrustedBondMethod = HIPlatformTrustedBondMethod.Unsupported;
            TrustedBondRequired = false;
            // This status makes IsComplete false.
            DiscoveredHearingSystemStatus = DiscoveredHearingSystemStatus.IncompleteBothSidesMissing;
            BatteryLevel = HIPlatformBatteryLevel.Unknown;
            HearingSystemSupportedStatus = HearingSystemSupportedStatus.Undecided;

        }

        /// <summary>
        /// Values are stored as given, without validation. Only the supported status has a default,
        /// Undecided.
        /// </summary>
        internal HearingSystemDescriptor(HearingSystemConfiguration hearingSystemConfiguration, String bimodallyPairedDeviceUUID, String bimodallyPairedDeviceOwnId, HIPlatformTrustedBondMethod trustedBondMethod,
            Boolean trustedBondRequired, DiscoveredHearingSystemStatus discoveredHearingSystemStatus, HIPlatformBatteryLevel batteryLevel, Boolean isRechargeableSupported, 
            HearingSystemSupportedStatus hearingSystemSupportedStatus = HearingSystemSupportedStatus.Undecided)
        {
            HearingSystemConfiguration = hearingSystemConfiguration;
            BimodallyPairedDeviceUUID = bimodallyPairedDeviceUUID;
            BimodallyPairedDeviceOwnId = bimodallyPairedDeviceOwnId;
            TrustedBondMethod = trustedBondMethod;
            TrustedBondRequired = trustedBondRequired;
            DiscoveredHearingSystemStatus = discoveredHearingSystemStatus;
            BatteryLevel = batteryLevel;
            IsRechargeableSupported = isRechargeableSupported;
            HearingSystemSupportedStatus = hearingSystemSupportedStatus;
        }

        //
        // P8
        // The Id of the other hearing instrument if this system is a bimodal system.
        //
        /// <summary>
        /// The UUID of the other hearing instrument, if this system is bimodal. UUID is an octet string identifying
        /// an individual hearing instrument. The notation of the UUID is a colon separated string with each octet
        /// represented by a hexadecimal value. E.g. A4:B3:C2:D1:E0:00
        /// </summary>
        public String BimodallyPairedDeviceUUID { get; internal set; }

        //
        // P8
        // The UUID/ownId of the other hearing instrument if this system is a bimodal system as according to p3/p4/p5.
        // This is the attribute that identifies a bimodal system, see IsBimodal.
        public String BimodallyPairedDeviceOwnId { get;  internal set; }

        /// <summary>
        /// This property will determine whether the system is bimodal or not
        /// </summary>
        public Boolean IsBimodal
        {
            // Bimodality depends only on the own id, never on the UUID. A system with a UUID but a
            // null or empty own id is not bimodal.
            get { return !String.IsNullOrEmpty(BimodallyPairedDeviceOwnId); }
        }

        //
        // P8
        //
        // The trusted bond method the hearing system uses, if it supports trusted bonding.
        // This is the attribute that identifies whether a Hearing System is P3/4/5 or P6/D1 - if needed in
        // clients or somewhere outside the API.
        // Otherwise use IsP6D1 and make sure to pay attention to information is trusted by using HearingSystem.InformationIsTrusted.
        //
        public HIPlatformTrustedBondMethod TrustedBondMethod { get; internal set; }

        //
        // Determines whether P6 or D1 is supporting trusted bonds.
        // Pay attention to the Info Service/Transport Characteristic is trusted - see HearingSystem.InformationIsTrusted
        //
        /// <summary>
        /// This property determines whether P6/D1 or P3/4/5 is supported by the system.
        /// True means P6/D1 is supported, false means P3/4/5
        /// </summary>
        public Boolean IsP6D1
        {
            // Every trusted bond method other than Unsupported counts as P6/D1, so adding a new
            // enum value makes IsP6D1 true for it.
            get { return TrustedBondMethod != HIPlatformTrustedBondMethod.Unsupported; }
        }

        //
        // Whether the system requires bonding/pairing before it can authenticate.
        // True on the hearing instruments when not weakly bonded. 
        //
        /// <summary>
        /// This property determines whether the system requires trusted bonding
        /// </summary>
        public Boolean TrustedBondRequired { get; internal set; }


        //
        // P8
        //
        // Determines whether the system is complete or not. A complete system has both hearing instruments discovered.
        //
        /// <summary>
        /// This property determines whether both the left and right hearing instrument have been discovered.
        /// </summary>
        public DiscoveredHearingSystemStatus DiscoveredHearingSystemStatus { get; internal set; }

        public Boolean IsComplete
        {
            // Only Complete counts. Every other status, including the constructor default
            // IncompleteBothSidesMissing, yields false.
            get { return (DiscoveredHearingSystemStatus == DiscoveredHearingSystemStatus.Complete); }
        }

        //
        // P8
        // 
        // The battery level of the system. If bimodal the lowest battery level of both hearing instruments.
        // 
        /// <summary>
        /// The battery level of a hearing system is the lowest battery level of the two hearing instruments.
        /// The device will update the HearingInstrumentDevice object for each HI of the hearing system individually.
        /// </summary>
        public HIPlatformBatteryLevel BatteryLevel { get; internal set; }

        //
        // P8
        // 
        // Determines whether the system supports recharchable batteries.
        // 
        /// <summary>
        /// This property indicates if the hearing system supports rechargeable batteries
        /// </summary>
        public Boolean IsRechargeableSupported { get; internal set; }

        //
        // P8
        // 
        // Determines whether the system is supported.
        // 
        //
        /// <summary>
        /// This property indicates whether the hearing system is "supported" or not. See the HearingSystemSupportedStatus enum
        /// for the possible values of this property.
        /// </summary>
        public HearingSystemSupportedStatus HearingSystemSupportedStatus { get; internal set; }

        
        public override string ToString()
        {
            // Includes the derived IsBimodal, IsP6D1 and IsComplete but omits
            // IsRechargeableSupported. A null UUID or own id prints as an empty quoted string, the
            // same as an empty one.
            return string.Format("(HearingSystemConfiguration={0}, BimodallyPairedDeviceUUID=\"{1}\", BimodallyPairedDeviceOwnId=\"{2}\", IsBimodal={3}, HIPlatformTrustedBondMethod={4}, IsP6D1={5}, TrustedBondRequired={6}, DiscoveredHearingSystemStatus={7}, IsComplete={8}, BatteryLevel={9}, HearingSystemSupportedStatus={10})",
                HearingSystemConfiguration, BimodallyPairedDeviceUUID, BimodallyPairedDeviceOwnId, IsBimodal, TrustedBondMethod, IsP6D1, TrustedBondRequired, DiscoveredHearingSystemStatus, IsComplete, BatteryLevel, HearingSystemSupportedStatus);
        }
    }
}
