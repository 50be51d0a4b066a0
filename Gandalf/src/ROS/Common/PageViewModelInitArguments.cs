/*
 * Parameters handed to a page's Init on navigation; FlowId selects the shared flow state, and the
 * other values travel with it.
 */
using System;
using Cloud;
using Model;
using ReSound.XPlatform.CloudCommonData;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS.Common
{
    public class PageViewModelInitArguments
    {
        public Guid FlowId { get; set; }

        public string RfxId { get; set; }

        public HIUpdateItemType ItemType { get; set; }

        public PageViewModelAction InstallAction { get; set; }
    }
}
