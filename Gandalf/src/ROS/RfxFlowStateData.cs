using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Newtonsoft.Json;

namespace Gandalf.ROS
{
    /// <summary>
    /// Only the JsonProperty members are written when the state is saved; Action, Wizard and
    /// InstallData must be set again after restoring.
    /// </summary>
    public class RfxFlowStateData : PageViewModelNavigationStateBase
    {
        [JsonProperty]
        public string RfxId { get; set; } //Id of RFX object to download info
        [JsonProperty]
        public HIUpdateItemType ItemType { get; set; } //type of RFX (RFT/RFU) to download info
        public PageViewModelAction Action { get; set; }
        public WizardStatusViewModel Wizard { get; internal set; }
        public RftInstallationData InstallData { get; set; }
    }
}
