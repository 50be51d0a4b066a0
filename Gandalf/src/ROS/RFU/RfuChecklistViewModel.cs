/*
 * Builds a checklist page in the RFU flow. It has a footer with a cancel button and a continue
 * button that leads to RfuPreflightViewModel. Its items are a fixed list of headers, dividers and
 * list items with localized texts, returned as an already completed task.
 */
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using System.Threading.Tasks;

namespace Gandalf.ROS.RFU
{
    [NavigationFlow(true)]
    public class RfuChecklistViewModel : AbstractRfuPageViewModel
    {
        public RfuChecklistViewModel()
        {
            Footer.AddButton(CreateCancelButton());
            // Buttons appear in the footer in the order they are added, cancel first and then
            // continue. The continue button is centered and carries the accept-and-continue label.
            var continueButton = this.CreateContinueButton<RfuPreflightViewModel>(Alignment.Center, false, Resources.Strings.RFUInstructionButtonAcceptAndContinue);
            Footer.AddButton(continueButton);
        }

        protected override string LeaveView()
        {
            return "InstallingRFUAcceptScreen";
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // Dividers with IndentationLevel -1 in the background color put vertical gaps of 20
            // and 10 between the title and the two list items.
            PageElementViewModel[] elements =
            {
                MessagePageElementViewModel.CreateHeaderWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderWithText(Resources.Strings.RemoteOptimizationRFXInstallationInstructionsTitlePleaseBeAware),
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, IndentationLevel = -1, Height = 20 },
                ListItemPageElementViewModel.CreateDefaultWithText(Resources.Strings.RFUInstructionBeforeChecklist3),
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, IndentationLevel = -1, Height = 10 },
                ListItemPageElementViewModel.CreateDefaultWithText(Resources.Strings.RFUInstructionsBeforeIfFailed),
            };

            return Task.FromResult(elements);
        }
    }
}
