/*
 * Holds one RFX package: payload bytes, target hearing-instrument id, authentication bytes,
 * creation time and package type.
 */
using System;

namespace Cloud
{
    public class RFXPackageInfo
    {
        public byte[] PayloadData { get; set; }

        public byte[] HearingInstrumentID { get; set; }

        public byte[] AuthenticationData { get; set; }

        public DateTimeOffset CreationTime { get; set; }

        public RfxPackageInfoType DataType { get; set; }
    }
}
