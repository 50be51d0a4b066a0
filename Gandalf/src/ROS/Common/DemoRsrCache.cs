/*
 * Seeds a local-only RSR cache with two demo requests when the stored collection comes back empty.
 * The RsrCache constructor assigns Items from the virtual Load, so this override runs during base
 * construction, before the constructor body here calls Save.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Cloud;
using Gandalf.Classes;
using Resources;
using Gandalf.ROS.Common;
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Basic version of RsrCache that only caches data locally on the device.
    /// </summary>
    public class DemoRsrCache : RsrCache
    {
        private const string LocalDataFileName = "DemoRsrItemCache.json";

        public DemoRsrCache() : base(LocalDataFileName)
        {
            Save();
        }

        protected override ObservableCollection<RsrViewModel> Load()
        {
            // A null base result becomes an empty collection, and only an empty collection gets
            // demo items, so a cache that already holds requests is returned as loaded.
            var result = base.Load() ?? new ObservableCollection<RsrViewModel>();
            if (result.Count < 1)
            {
                AddDemoItems(result);
            }
            return result;
        }

        private void AddDemoItems(ObservableCollection<RsrViewModel> result)
        {
            // Counter for the demo ids: the pre-increment gives the first item "1" and the second
            // "2", so AreSameIdentity and GetByRsrId can tell them apart.
            int i = 0;
            result.Add(new RsrViewModel(Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooLoud, DateTimeOffset.Now, RSRStatus.Closed, IconNameRead, null)
            {
                RsrData = new RSRResponseInfo
                {
                    Id = (++i).ToString(),
                    AutoReplyMessage = Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooLoud,
                    Status = RSRStatus.Closed,
                    ReceivedDate = new DateTime(2016, 08, 08)
                }
            });
            // The view model is given Closed while its RsrData says Sent, so the two
            // statuses of this item differ.
            result.Add(new RsrViewModel(Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooSoft, DateTimeOffset.Now, RSRStatus.Closed, IconNameRead, null)
            {
                RsrData = new RSRResponseInfo
                {
                    Id = (++i).ToString(),
                    AutoReplyMessage = Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooSoft,
                    Status = RSRStatus.Sent,
                    ReceivedDate = new DateTime(2016, 08, 08)
                }
            });
        }
    }
}
