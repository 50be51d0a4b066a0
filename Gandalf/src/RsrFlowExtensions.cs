/*
 * Builds a list-entry view model for a remote service request flow, with a button that opens the
 * flow's summary.
 */
using System;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;

namespace Gandalf
{
    public static class RsrFlowExtensions
    {
        public static ROS.RsrViewModel ToRsrViewModel(this RsrFlow flow)
        {
            var summaryButtonViewModel = new ButtonViewModel()
            {
                Click = flow.CreateShowSummaryCommand()
            };

            // Timestamped with the current time; a failed flow shows as Failed and every other
            // flow state as Sent.
            var vm = new ROS.RsrViewModel(flow.Title,
                DateTimeOffset.Now,
                flow.FlowState == RsrFlowState.Failed ? Cloud.RSRStatus.Failed : Cloud.RSRStatus.Sent,
                "ros_entry_illustration_2_s",
                summaryButtonViewModel);

            return vm;
        }
    }
}
