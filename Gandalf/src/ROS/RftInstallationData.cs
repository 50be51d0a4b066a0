/*
 * Gathers what an install flow needs from one update item: a deep copy of its info and details,
 * plus the rollback entries held at that moment.
 */
using Gandalf.ROS.Common;
using Newtonsoft.Json;
using System.Collections.Generic;
using Cloud;
using Gandalf.ViewModels.Common;

namespace Gandalf.ROS
{
    public class RftInstallationData
    {
        public RFXInfo RFXInfo { get; set; }
        public RFXDataInfo DetailsInfo { get; set; }
        public Dictionary<string, RftRollBackInfo> RollBackData { get; } = new Dictionary<string, RftRollBackInfo>();

        public static RftInstallationData Create(HIUpdateItemViewModel vm)
        {
            // The JSON round trip produces new objects, so later edits to the cached item do not
            // change this data.
            string json = JsonConvert.SerializeObject(vm);
            var info = JsonConvert.DeserializeObject<HIUpdateItemViewModel>(json);

            var result = new RftInstallationData
            {
                RFXInfo = info.RFXInfo,
                DetailsInfo = info.DetailsInfo,
            };

            foreach (var rollBack in ROSCacheHelper.RftCache.GetRollBackInfos())
            {
                // Add throws if the same key appears twice.
                result.RollBackData.Add(rollBack.Key, rollBack.Value);
            }

            return result;
        }
    }
}
