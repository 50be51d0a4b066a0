/*
 * Plain record tying an RFT id and an instrument id to its rollback and dispenser packages;
 * AppliedPackage starts as None.
 */
using Cloud;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ROS.Common
{
    public class RftRollBackInfo
    {
        public string HIID { get; set; }
        public RFXPackageInfo RollbackPackage { get; set; }
        public RFXPackageInfo DispenserPackage { get; set; }
        public string RftId { get; set; }
        public ulong? LastFittedId { get; set; }
        public RftRollBackAppliedPackage AppliedPackage { get; set; } = RftRollBackAppliedPackage.None;
    }
}
