/*
 * Extends RSR details with a list of RFX packages and finds one by hearing-instrument id and
 * package type. Each lookup returns the first package in list order whose HearingInstrumentID
 * compares equal to the id and whose type matches, or null when none does.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cloud
{
    public class RFXDataInfo : RSRDetailsInfo
    {


        /// <summary>
        /// Starts as an empty list, so lookups never see null; callers can change its contents but
        /// not replace it.
        /// </summary>
        public List<RFXPackageInfo> Packages { get; private set; } = new List<RFXPackageInfo>();

        public RFXPackageInfo GetLatestPackageForHi(byte[] hiId)
        {
            return Packages.FirstOrDefault(x => ArrayExtensions.CompareTo(x.HearingInstrumentID, hiId) == 0 && x.DataType == RfxPackageInfoType.RFTUpdate);
        }

        public RFXPackageInfo GetLatestRollBackPackageForHi(byte[] hiId)
        {
            return Packages.FirstOrDefault(x => ArrayExtensions.CompareTo(x.HearingInstrumentID, hiId) == 0 && x.DataType == RfxPackageInfoType.RFTRestore);
        }

		public RFXPackageInfo GetLatestDispenserPackageForHi(byte[] hiId)
	    {
		    return Packages.FirstOrDefault(x => ArrayExtensions.CompareTo(x.HearingInstrumentID, hiId) == 0 && x.DataType == RfxPackageInfoType.RFTDispenser);
	    }
    }
}
