/*
 * Tracks RSR flows by Guid, seeding that state from the flows held in the RSR request cache when
 * constructed. New flows get a fresh Guid, the creation time and their launcher. Saving and
 * deleting change the cache's item list and call its Save each time. SavedFlows reads the cache's
 * live list, so later saves and deletes show up in it.
 */
using ReSound.XPlatform.CloudCommonData.Models;
using Gandalf.Classes;
using Gandalf.ROS.RSR;
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ROS.Common
{
    public class RsrFlowManager : NavigationStateManager<Guid, RsrFlow>
    {
        readonly RsrRequestCache cache;

        public RsrFlowManager()
        {
            cache = ROSCacheHelper.RsrRequestCache;
            AddRange(cache.Items.Select(x => new KeyValuePair<Guid, RsrFlow>(x.Id, x)));
        }

        public IEnumerable<RsrFlow> SavedFlows
        {
            get
            {
                return cache.Items.AsEnumerable();
            }
        }

        public RsrFlow StartNewRsrFlow(IMvxViewModel launcher)
        {
            if (launcher == null)
                throw new ArgumentNullException(nameof(launcher));

            var flow = StartNew(Guid.NewGuid());
            flow.CreatedDate = DateTimeOffset.Now;
            flow.Launcher = launcher;
            return flow;
        }

        /// <summary>
        /// Saves manually created flow to cache.
        /// Do not call this if flow was started with StartNewRsrFlow
        /// </summary>
        /// <param name="flow"></param>
        public void SaveFlow(RsrFlow flow)
        {
            // Adds only when the flow is absent, so saving the same flow twice keeps one entry but
            // still calls Save.
            if (!cache.Items.Contains(flow))
            {
                cache.Items.Add(flow);
            }
            cache.Save();
        }

        public void DeleteFlow(RsrFlow flow)
        {
            cache.Items.Remove(flow);
            cache.Save();
        }

        public static IMvxViewModel RsrResendRootViewModel { get; set; }
        public static IMvxViewModel RsrRequestFromEmptyRootViewModel { get; set; }
    }
}
