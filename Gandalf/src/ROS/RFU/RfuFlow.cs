/*
 * Holds the persisted state of one firmware-update run: the update info and release notes for each
 * instrument, which package is current, and whether installation started or was aborted. Only
 * members marked JsonProperty are saved through the cache, so IsNew and the computed properties
 * are rebuilt at runtime. Packages are indexed in ear-side order rather than dictionary order, so
 * the stored index always means the same package.
 */
namespace Gandalf.ROS.RFU
{
    using System.Collections.Generic;
    using System.Linq;
    using Cloud;
    using Model;
    using Newtonsoft.Json;
    using Resources;
    using ViewModels.Common.Pages;
    using Classes;
    using CyveZo.XPlatform.CloudCommonData.Models;

    [JsonObject(MemberSerialization.OptIn)]
    public class RfuFlow : PageViewModelNavigationStateBase, ICacheItem
    {
        [JsonProperty]
        public string RfuId { get; set; }

        [JsonProperty]
        public Dictionary<string, RemoteFirmwareUpdateInfo> DataDictionary { get; set; }

        [JsonProperty]
        public Dictionary<string, RFUReleaseNotesDataModel> ReleaseNotesDictionary { get; set; }
        
        [JsonProperty]
        public int CurrentPackageIndex { get; set; }

        [JsonProperty]
        public bool InstallationStarted { get; set; }
        
        [JsonProperty]
        public bool InstallationAbortedFromBatteryFailure { get; set; }

        [JsonProperty]
        public int RecoveryStartIndex { get; set; }
        
        /// <summary>
        /// Walks the ear-side ordering to the CurrentPackageIndex-th entry. With two entries, index
        /// 1 returns the second one, while a negative index or an index of 2 or more returns null.
        /// </summary>
        public RemoteFirmwareUpdateInfo GetCurrentValue()
        {
            int index = 0;
            foreach (var val in OrderedValues)
            {
                if (index == CurrentPackageIndex)
                    return val;
                index++;
            }

            return null;
        }

        public IEnumerable<RemoteFirmwareUpdateInfo> OrderedValues => OrderedKeyValues.Select(x => x.Value);

        /// <summary>
        /// A null DataDictionary gives an empty sequence, so GetCurrentValue then returns null
        /// instead of throwing.
        /// </summary>
        public IEnumerable<KeyValuePair<string, RemoteFirmwareUpdateInfo>> OrderedKeyValues => DataDictionary?.OrderBy(x => x.Value.HearingInstrument.EarSide) ?? Enumerable.Empty<KeyValuePair<string, RemoteFirmwareUpdateInfo>>();

        public bool IsNew { get; set; }
    }
}
