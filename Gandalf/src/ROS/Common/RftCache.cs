/*
 * Keeps the cached RFT items and, beside them, a dictionary of rollback info keyed by HI id, which
 * is stored in its own JSON file. The constructor loads both: the items through the base cache
 * under the given file name, and the rollback data from a fixed file. Save writes both back.
 * Lookups find an item by RFT id, find rollback info by HI id, and pick the newest item that
 * matches the HI pair currently registered. The install and rollback pages read from it.
 */
using Gandalf.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// RFT Item Cache
    /// </summary>
    public class RftCache : AbstractItemCache<HIUpdateItemViewModel>
    {
        private const string LocalDataFileName = "RftItemCache.json";
        private const string RollbackDataFileName = "RftRollbackData.json";

        public RftCache()
            : this(LocalDataFileName)
        {

        }

        /// <summary>
        /// The file name passed here applies only to the item list. The rollback dictionary always
        /// comes from its own fixed file.
        /// </summary>
        protected RftCache(string filename)
            : base(filename)
        {
            Items = this.Load();

            if (RollBackInfo == null)
                RollBackInfo = LoadRollBackInfo(RollbackDataFileName);
        }

        public HIUpdateItemViewModel GetByRftId(string rftId)
        {
            // Single throws when no item or more than one item has this RFT id, so callers must
            // pass an id that is in the cache.
            return Items.Single(x => x.RFXInfo.RFTID == rftId);
        }

        protected override bool AreSameIdentity(HIUpdateItemViewModel a, HIUpdateItemViewModel b)
        {
            // Two items are the same entry when their RFT ids are equal under the ordinal,
            // case-sensitive comparison of string ==.
            return a.RFXInfo.RFTID == b.RFXInfo.RFTID;
        }

        /// <summary>
        /// Gets or sets rollback info by HIID
        /// </summary>
        /// <param name="hiId"></param>
        /// <returns></returns>
        public RftRollBackInfo this[string hiId]
        {
            // Returns null both when the dictionary is absent and when no entry exists for the id.
            get
            {
                RftRollBackInfo rollBackInfo;
                if (RollBackInfo != null && RollBackInfo.TryGetValue(hiId, out rollBackInfo))
                    return rollBackInfo;

                return null;
            }
            // Creates the dictionary on first use. An existing entry for the same HI id is
            // replaced, not added.
            set
            {
                if(RollBackInfo == null)
                    RollBackInfo = new Dictionary<string, RftRollBackInfo>();

                RollBackInfo[hiId] = value;
            }
        }

        /// <summary>
        /// List of Rollback Info items.
        /// </summary>
        public IEnumerable<RftRollBackInfo> RollbackInfos
        {
            // Lazy iterator that yields nothing when the dictionary is null. Changing the
            // dictionary during enumeration makes the enumerator throw.
            get
            {
                if (RollBackInfo == null)
                    yield break;

                foreach (var rollback in RollBackInfo.Values)
                {
                    yield return rollback;
                }
            }
        }

        /// <summary>
        /// Get the items that have the same HI that we are currently connected to.
        /// </summary>
        public IEnumerable<HIUpdateItemViewModel> ActiveItems
        {
            get
            {
                // Demo mode has no connected pair, so the first cached item, if there is one,
                // stands in.
                if (DemoModeHelper.IsInDemoMode)
                {
                    return Items.Take(1);
                }
                else
                {
                    if (ROSCacheHelper.CloudManager.CloudAvailability.IsRosAvailable == false)
                        return Enumerable.Empty<HIUpdateItemViewModel>();

                    // The left and right HIIDs must both match the current registration. A side
                    // missing on both the item and the registration compares null == null and
                    // counts as a match, so a single-HI item can match a single-HI registration.
                    // Of the matches, only the newest by ReceivedDate is kept.
                    return Items.Where(x => x.RFXInfo?.HiLeft?.HIIDAsString == ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HILeftInfo?.HIIDAsString && x.RFXInfo?.HiRight?.HIIDAsString == ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HIRightInfo?.HIIDAsString)
                                .OrderByDescending(x => x.ReceivedDate).Take(1);
                }
            }
        }

        Dictionary<string, RftRollBackInfo> RollBackInfo { get; set; }

        public override void Save()
        {
            base.Save();

            // Save to the storage
            ItemCacheBase.FileSystemAdapter.WriteText(RollbackDataFileName, JsonConvert.SerializeObject(RollBackInfo));
        }

        private Dictionary<string, RftRollBackInfo> LoadRollBackInfo(string filename)
        {
            string content = ItemCacheBase.FileSystemAdapter.ReadText(filename);
            // A missing or empty file gives an empty dictionary, so a first run starts with no
            // rollback entries.
            if (!string.IsNullOrEmpty(content))
                return JsonConvert.DeserializeObject<Dictionary<string, RftRollBackInfo>>(content);

            return new Dictionary<string, RftRollBackInfo>();
        }

        /// <summary>
        /// Does this cache have any RFTs for the given RSR view model id.
        /// </summary>
        /// <param name="rsr"></param>
        /// <returns></returns>
        public bool HasRftForRsr(RsrViewModel rsr)
        {
            // RSR ids are compared ignoring case; a request without data has none, as in
            // RsrCache.FindLinkedRsr.
            return rsr.RsrData != null && Items.Any(x => x.RFXInfo != null && string.Equals(x.RFXInfo.RSRId, rsr.RsrData.Id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Yields the raw key/value pairs, so callers see the HI id key next to each rollback info.
        /// </summary>
        public IEnumerable<KeyValuePair<string, RftRollBackInfo>> GetRollBackInfos()
        {
            foreach (var item in this.RollBackInfo)
            {
                yield return item;
            }
        }
    }
}
