using System.Threading.Tasks;
using Cloud;
using Gandalf.Classes;
using Gandalf.ROS.UpdatesAndRequests;

namespace Gandalf.ROS
{
    /// <summary>
    /// Holds state for install flows keyed by flow id; any stored entry counts as an ongoing
    /// installation.
    /// </summary>
    public class RfxFlowManager : NavigationStateManager<System.Guid, RfxFlowStateData>
    {
        public static UpdatesAndRequestsViewModel RfxListViewModel { get; set; }

        public bool HasOngoingInstallations
        {
            get { return Items.Count > 0; }
        }

        public void Clear()
        {
            Items.Clear();
        }
        /// <summary>
        /// Only the RFT and RFU install flows check streaming mode; any other value returns false
        /// without asking the device.
        /// </summary>
        public static async Task<bool> CheckIfMustExitStreamerProgramAsync(RfxFlowAction action)
        {
            switch (action)
            {
                case RfxFlowAction.InstallRft:
                case RfxFlowAction.InstallRfu:
                    IStreamingModeChecker checker = new StreamingModeChecker();
                    return await checker.IsInStreamingModeAsync();
            }

            return false;
        }
    }
}
