/*
 * Holds RSR view models loaded from a local file and answers lookups by RSR id and by the current
 * registration's hearing instruments. The constructor assigns Items from the virtual Load, so a
 * subclass override runs during this constructor, before the subclass body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gandalf.Classes;
using Gandalf.ROS.Common;
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ROS.Common
{
    public class RsrCache : AbstractItemCache<RsrViewModel>
    {
        private const string LocalDataFileName = "RsrItemCache.json";
        protected const string IconNameRead = "ros_readmail_s";
        public const string DemoLinkedRsrId = "3fc55f44-f617-480c-bf9e-fcc8c42a0fed";

        public RsrCache() : this(LocalDataFileName)
        {
            
        }

        protected RsrCache(string filename) : base(filename)
        {
            Items = Load();
        }

        public RsrViewModel GetByRsrId(string rsrId)
        {
            return Items.FirstOrDefault(x => x.RsrData != null && x.RsrData.Id == rsrId);
        }

        public IEnumerable<RsrViewModel> ActiveItems
        {
            get
            {
                if (DemoModeHelper.IsInDemoMode)
                {
                    return Items;
                }

                if (ROSCacheHelper.CloudManager.CurrentRegistrationInfo == null)
                    return Enumerable.Empty<RsrViewModel>();
                // Outside demo mode, an item is active when its RsrData's ComparableHiId matches
                // either registered instrument's HIID string. If one side's info is missing, that
                // side compares against null, so items whose RsrData or id is null also match.
                return Items.Where(x => x.RsrData?.ComparableHiId()
                                        == ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HILeftInfo?.HIIDAsString ||
                                        x.RsrData?.ComparableHiId()
                                        == ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HIRightInfo?.HIIDAsString);
            }
        }

        protected override bool AreSameIdentity(RsrViewModel a, RsrViewModel b)
        {
            // Ordinal, case-sensitive comparison that expects both items to carry RsrData.
            // FindLinkedRsr ignores case, so "ABC" and "abc" match there but not in GetByRsrId.
            return a.RsrData.Id == b.RsrData.Id;
        }

        public RsrViewModel FindLinkedRsr(string rsrId)
        {
            return Items.FirstOrDefault(x => x.RsrData != null && string.Equals(x.RsrData.Id, rsrId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
