/*
 * Shows the page that asks the user to stay in the app during the roughly one-minute RFT install.
 * Its footer button starts the flow on RftPreFlightViewModel. The page content is a single
 * billboard built from resource strings.
 */
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common.Pages;
using Model;
using System.Threading.Tasks;

namespace Gandalf.ROS.InstallRfx
{
    [NavigationFlow.NavigationFlow(true)]
    public class PleaseStayViewModel : RfxPageViewModel
    {
        public PleaseStayViewModel()
        {
            // The delegate returns the target type rather than a fixed instance, so the button
            // resolves the next page only when it is used.
            var button = CreateDynamicStartButton(() => typeof(RftPreFlightViewModel));
            button.Label.Text = Resources.Strings.ROSRftAcceptAndInstallButton;
            Footer.AddButton(button);
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            var hearingModel = global::Common.Singleton.Get<IHearingModel>().Result;
            bool isSingleHI = hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Count < 2;

            BillboardViewModel = BillboardViewModel.CreateDefault(
                Resources.Strings.RemoteOptimizationRFXInstallationInstructionsTitleInstructionSteps,
                Resources.Strings.ROSRftInstallationOnlyOneMinute,
                "stay_in_app",
                Resources.Strings.ROSRftInstallStayInApp);

            // The billboard is also stored in the public property so other code can reach it after
            // the items are built.
            var result = new PageElementViewModel[] { BillboardViewModel };
            return Task.FromResult(result);
        }

        protected override string LeaveView()
        {
            return "RFTInstallGuide2";
        }

        public BillboardViewModel BillboardViewModel { get; set; }
    }
}
