/*
 * Keeps a persisted list of RSR flows, loaded through the base class when the cache is
 * constructed, and exposes the part of that list belonging to the currently registered hearing
 * instruments. Outside demo mode, a flow counts as active when its left or its right id matches
 * the current registration's id for that side. In demo mode every item counts as active.
 */
using Gandalf.Classes;
using Gandalf.ROS.Common;
using System.Collections.Generic;
using System.Linq;
namespace Gandalf.ROS.RSR
{
    public class RsrRequestCache : AbstractItemCache<RsrFlow>
    {
        private const string LocalDataFileName = "RsrRequestItemCache.json";

        #region Constructor
        public RsrRequestCache() : this(LocalDataFileName)
        {

        }

        protected RsrRequestCache(string filename) : base(LocalDataFileName)
        {
            Items = Load();
        }

        public IEnumerable<RsrFlow> ActiveItems
        {
            get
            {
                if (DemoModeHelper.IsInDemoMode)
                {
                    return Items;
                }
                else return Items.Where(x => x.LeftHiIdAsString == ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HILeftInfo?.HIIDAsString ||
                                             x.RightHiIdAsString == ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HIRightInfo?.HIIDAsString);
            }
        }
        #endregion 
        #region implemented abstract members of AbstractItemCache
        /// <summary>
        /// Two flows count as the same entry when their Id values are equal.
        /// </summary>
        protected override bool AreSameIdentity(RsrFlow a, RsrFlow b)
        {
            return a.Id == b.Id;
        }
        #endregion
    }
}
