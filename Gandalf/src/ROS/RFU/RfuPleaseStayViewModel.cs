/*
 * Shows a billboard page that asks the user to stay in the app, with a footer button that
 * continues to the checklist page. Each CreateItemsAsync call builds a new billboard from
 * localized texts, stores it in BillboardViewModel and returns it as the only element.
 */
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common.Pages;
using Model;
using Resources;
using System.Threading.Tasks;
using Common;

namespace Gandalf.ROS.RFU
{
    public class RfuPleaseStayViewModel : AbstractRfuPageViewModel
    {
        public RfuPleaseStayViewModel()
        {
            // The target page is given as a function that returns its type, not as a fixed type.
            // The button's label is then replaced with the continue text.
            var continueButton = CreateDynamicStartButton(() => typeof(RfuChecklistViewModel));
            continueButton.Label.Text = Resources.Strings.RFUContinueButtonText;
            Footer.AddButton(continueButton);
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            var hearingModel = Singleton.Get<IHearingModel>().Result;

            BillboardViewModel = BillboardViewModel.CreateDefault(Resources.Strings.RFUInstructionsBeforeSubtitle, Resources.Strings.RFUInstructionApproxInstallationTime, "stay_in_app", Resources.Strings.ROSRftInstallStayInApp);;

            PageElementViewModel[] elements =
            {
                BillboardViewModel,
            };

            return Task.FromResult(elements);
        }
        
        public BillboardViewModel BillboardViewModel { get; set; }

        protected override string LeaveView()
        {
            return "RFTInstallGuide2";
        }
    }
}
