/*
 * Supplies an RFT cache for demo use. Whenever the loaded collection is empty, it is seeded with
 * one demo update item and a rollback record for that item's right instrument. The seeding happens
 * in the Load override, and the constructor calls Save once the base constructor has run. The demo
 * item is added only when the hearing instrument checker data does not mark RSR as disabled, so
 * with that flag set the cache stays empty.
 */
using System.Collections.ObjectModel;
using Cloud;
using ReSound.XPlatform.CloudCommonData.Models;
using Gandalf.Classes;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Cache of RftViewModels that contains demo items.
    /// This cache should not be used to request data online.
    /// </summary>
    public class DemoRftCache : RftCache
    {
        private const string LocalDataFileName = "DemoRftItemCache.json";

        public DemoRftCache() : base(LocalDataFileName)
        {
            Save();
        }

        protected override ObservableCollection<HIUpdateItemViewModel> Load()
        {
            // A null result from the base loader is treated like an empty one, so demo seeding
            // still runs and callers never get null back.
            var result = base.Load() ?? new ObservableCollection<HIUpdateItemViewModel>();
            if (result.Count < 1)
            {
                AddDemoItems(result);
            }
            return result;
        }

        private void AddDemoItems(ObservableCollection<HIUpdateItemViewModel> result)
        {
            if (!Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.RSRDisabled)
            {
                var demoItem = new RFXInfo(RFXType.RFT)
                {
                    Description = Resources.Strings.ROSNewRSRDetailsPageLabelDemoRFTTitle,
                    ReceivedDate = new System.DateTime(2016, 08, 10),
                    RFTID = System.Guid.NewGuid().ToString(),
                    RFTStatus = RFTStatus.SentToApp,
                    Type = RFXType.RFT,
                    IsNew = true,
                    RSRId = RsrCache.DemoLinkedRsrId,
                    HiLeft = new HearingInstrumentInfo()
                    {
                        EarSide = Earside.Left,
                        IsRFTEnabled = true,
                        IsRFUEnabled = true,
                    },
                    HiRight = new HearingInstrumentInfo()
                    {
                        EarSide = Earside.Right,
                        IsRFTEnabled = true,
                        IsRFUEnabled = true
                    }
                };
                result.Add(new HIUpdateItemViewModel(demoItem));

                // Rollback data is stored under the right instrument's HIID string. The restore
                // package is dated four days before now and the dispenser package eight days, so
                // the dispenser package is the older of the two.
                var demoFittingPackages = new RftRollBackInfo()
                {
                    HIID = demoItem.HiRight.HIIDAsString,
                    RftId = demoItem.RFTID,
                    RollbackPackage = new RFXPackageInfo()
                    {
                        CreationTime = new System.DateTimeOffset(System.DateTime.Now.Subtract(System.TimeSpan.FromDays(4))),
                        DataType = RfxPackageInfoType.RFTRestore
                    },
                    DispenserPackage = new RFXPackageInfo()
                    {
                        CreationTime = new System.DateTimeOffset(System.DateTime.Now.Subtract(System.TimeSpan.FromDays(8))),
                        DataType = RfxPackageInfoType.RFTDispenser
                    }
                };
                this[demoItem.HiRight.HIIDAsString] = demoFittingPackages;
            }
        }
    }
}
