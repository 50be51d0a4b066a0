using System;

namespace BLE.HI
{
    /// <summary>
    /// GNHA Whitelist
    /// </summary>
    public class GNAccessoryWhiteList : PlatformProperty
    {
        // Expected flags, need to keep compatibility with remove clients that uses a local copy instead of using SDK.
        private readonly uint SAS_MASK = 1U << 0;
        /// <summary>
        /// Bits 6, 9 and 10 have no mask and are never reported.
        /// </summary>
        private readonly uint SM_MASK = 1U << 1;
        private readonly uint SAS2_MASK = 1U << 2;
        private readonly uint SM2_MASK = 1U << 3;
        private readonly uint SMPRO2_MASK = 1U << 4;
        private readonly uint SMMICRO2_MASK = 1U << 5;
        private readonly uint BTB_MASK = 1U << 7;
        private readonly uint BTB2_MASK = 1U << 8;
        private readonly uint RC_MASK = 1U << 11;
        private readonly uint RC2_MASK = 1U << 12;

        /// <summary>
        /// Get GNHA accessory whitelist
        /// </summary>
        public uint GetAccessoryWhiteList()
        {
            // Any length other than 4 bytes, or no data, reads as 0, so every accessory shows as
            // not allowed.
            if (Data != null && Data.Length == 4)
            {
                return BitConverter.ToUInt32(Data, 0);
            }
            return 0;
        }
        /// <summary>
        /// Is SAS allowed
        /// </summary>
        public bool IsSASAllowed
        {
            get
            {
                return (GetAccessoryWhiteList() & SAS_MASK) == SAS_MASK;
            }
        }

        /// <summary>
        /// Is SM allowed
        /// </summary>
        public bool IsSMAllowed
        {
            get
            {
                return (GetAccessoryWhiteList() & SM_MASK) == SM_MASK;
            }
        }

        /// <summary>
        /// Is SAS2 allowed
        /// </summary>
        public bool IsSAS2Allowed
        {
            get
            {
                return (GetAccessoryWhiteList() & SAS2_MASK) == SAS2_MASK;
            }
        }

        /// <summary>
        /// Is SM2 allowed
        /// </summary>
        public bool IsSM2Allowed
        {
            get
            {
                return (GetAccessoryWhiteList() & SM2_MASK) == SM2_MASK;
            }
        }

        /// <summary>
        /// Is SMPRO2 allowed
        /// </summary>
        public bool IsSMPro2Allowed
        {
            get
            {
                return (GetAccessoryWhiteList() & SMPRO2_MASK) == SMPRO2_MASK;
            }
        }

        /// <summary>
        /// Is SMMICRO2 allowed
        /// </summary>
        public bool IsSMMicro2Allowed
        {
            get
            {
                return (GetAccessoryWhiteList() & SMMICRO2_MASK) == SMMICRO2_MASK;
            }
        }

        /// <summary>
        /// Is BTB allowed
        /// </summary>
        public bool IsBTBAllowed
        {
            get
            {
                return (GetAccessoryWhiteList() & BTB_MASK) == BTB_MASK;
            }
        }

        /// <summary>
        /// Is BTB2 allowed
        /// </summary>
        public bool IsBTB2Allowed
        {
            get
            {
                return (GetAccessoryWhiteList() & BTB2_MASK) == BTB2_MASK;
            }
        }

        /// <summary>
        /// Is RC allowed
        /// </summary>
        public bool IsRCAllowed
        {
            get
            {
                return (GetAccessoryWhiteList() & RC_MASK) == RC_MASK;
            }
        }

        /// <summary>
        /// Is RC2 allowed
        /// </summary>
        public bool IsRC2Allowed
        {
            get
            {
                return (GetAccessoryWhiteList() & RC2_MASK) == RC2_MASK;
            }
        }

        /// <summary>
        /// Returns readable string
        /// </summary>
        public override string ToString()
        {
            // Booleans print as 1 or 0.
            return $"SAS   : {Convert.ToByte(IsSASAllowed)}   SM    : {Convert.ToByte(IsSMAllowed)}\nSAS2  : {Convert.ToByte(IsSAS2Allowed)}   SM2   : {Convert.ToByte(IsSM2Allowed)}\nSMPRO2: {Convert.ToByte(IsSMPro2Allowed)}   SMMIC2: {Convert.ToByte(IsSMMicro2Allowed)}\nBTB   : {Convert.ToByte(IsBTBAllowed)}   BTB2  : {Convert.ToByte(IsBTB2Allowed)}\nRC    : {Convert.ToByte(IsRCAllowed)}   RC2   : {Convert.ToByte(IsRC2Allowed)}";
 
        }   
    }
}
