/*
 * Shows the page reached when the pre-flight answers report a problem: a subtitle, then one alert
 * per problem group, with a cancel-with-confirmation button and a close button in the footer. The
 * constructor builds the footer and hides the wizard status. CreateItemsAsync reads the
 * StateData.PreflightResult flags, which PreFlightViewModel fills in just before it navigates
 * here. The close button closes the flow's launcher and reports the request as finished under this
 * page's LeaveView name.
 */
namespace Gandalf.ROS.RSR
{
    using global::Common.Tracking;
    using Gandalf.NavigationFlow;
    using Gandalf.ROS.Common;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Pages;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    [NavigationFlow(false)]
    public class ContactDispenserViewModel : RsrPageViewModel
    {
        public ContactDispenserViewModel()
        {
            Footer.AddButton(CreateRsrCancelButtonWithConfirmation());

            Footer.AddButton(CreateButton(
                new SimplePageButtonCommand(m =>
                {
                    // Closes the view model held as the flow's launcher, not this page, and then
                    // tracks the finish with "Leave" and "ContactDispenserWithProblem".
                    Close(StateData.Launcher);
                    RSRTracker.FittingRequestFinished("Leave", LeaveView(), "N/A");
                }, m => true),
                new LabelViewModel() 
                { 
                    Text = Resources.Strings.ROSNewRSRButtonClose, 
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter,
                },
                type: ToolbarButtonType.Standard,
                alignment: Alignment.Center,
                iconAlignment: Alignment.Left));

            // PreFlightViewModel sets ShowView to true, so this page has to turn it off again to
            // hide the step indicator.
            WizardStatusViewModel.ShowView = false;
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            List<PageElementViewModel> elements = new List<PageElementViewModel>();

            // The blank caption headers before and after the subtitle carry no text and only take
            // up rows around it.
            elements.Add(MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty));
            elements.Add(MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRSRContactDispenserLabelSubtitle));
            elements.Add(MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty));

            // Each flag is tested on its own, so both alerts can appear. For example,
            // HearingHasChanged | HearingAidsDoNotFit gives the three headers, then the hearing
            // alert, then the device alert. With None, only the headers are shown.
            if (StateData.PreflightResult.HasFlag(RSRPreflightResult.HearingHasChanged))
            {
                elements.Add(ContactDispenserAlertViewModel.CreateHearingProblemViewModel());
            }

            // A faulty device and a bad fit share one device alert, so when both flags are set it
            // is still added only once.
            if (StateData.PreflightResult.HasFlag(RSRPreflightResult.HearingAidsAreFaulty) ||
                StateData.PreflightResult.HasFlag(RSRPreflightResult.HearingAidsDoNotFit))
            {
                elements.Add(ContactDispenserAlertViewModel.CreateDeviceProblemViewModel());
            }

            // Nothing here awaits anything, so the list is returned in an already completed task.
            return Task.FromResult(elements.ToArray());
        }

        protected override string LeaveView()
        {
            return "ContactDispenserWithProblem";
        }

        /// <summary>
        /// Yields an image, a title caption and a default message, in that order, and builds new
        /// elements each time it is enumerated.
        /// </summary>
        IEnumerable<PageElementViewModel> CreateElement(string title, string text, string imageName)
        {
            yield return ImagePageElementViewModel.CreateWithImage(imageName, SharedThemeManager.LightTheme.Brand, ViewModels.ViewContentMode.Center);
            yield return MessagePageElementViewModel.CreateCaptionHeaderWithText(title);
            yield return MessagePageElementViewModel.CreateDefaultWithText(text);
        }
    }
}
