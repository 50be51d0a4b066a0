/*
 * Runs the ready checks before an RFU installation and decides whether the user may go on. A
 * ReadyCheckListViewModel fills PageElements and raises OkStateChanged. That event swaps the
 * footer between cancel alone, cancel plus continue, or cancel plus retry. ProceedeToNextView is
 * handed to the ready-check list as its way forward. It waits while a dialog is showing, makes
 * sure a flow StateData exists, and opens RfuInstallViewModel with that flow's id.
 */
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ROS.RFU.States;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;

namespace Gandalf.ROS.RFU
{
    [NavigationFlow(true)]
    public class RfuPreflightViewModel : AbstractRfuPageViewModel
    {
        private ToolbarButtonViewModel cancelButton;
        private ToolbarButtonViewModel retryButton;
        private ToolbarButtonViewModel continueButton;

        public RfuPreflightViewModel()
        {
            cancelButton = CreateCancelButton();
            continueButton = this.CreateContinueButton<RfuInstallViewModel>();

            retryButton = CreateStartButton(
                async m => await Retry(m), null, Alignment.Center, Resources.Strings.RemoteOptimizationRFXInstallationRetryButtonText);

            ErrorReadyCheck = new ReadyCheckListViewModel(Footer, ProceedeToNextView, PageElements);
            ErrorReadyCheck.OkStateChanged += ReadyCheck_OkStateChanged;

            Footer.AddButton(cancelButton);
        }

        protected override void OnInitComplete()
        {
            base.OnInitComplete();
            // If the flow's installation has already started, the checks are allowed to run while
            // disconnected. This is set before Refresh, so the first check run already uses it.
            if (StateData != null && StateData.InstallationStarted)
                ErrorReadyCheck.AllowDisconnected = true;
            Refresh();
        }

        protected override string LeaveView()
        {
            // The ready-check reason is appended to the fixed name, so the returned string differs
            // by outcome.
            return "InstallingRFUPreCheckScreen" + ErrorReadyCheck.GetReadyCheckReason();
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            return Task.FromResult(PageElements.ToArray());
        }

        public ReadyCheckListViewModel ErrorReadyCheck { get; private set; }

        private async void Refresh()
        {
            await ErrorReadyCheck.Refresh();
        }

        private void ProceedeToNextView()
        {
            if (IsDisplayingDialog)
            {
                // Display of dialog can start when we try to go directly to the next screen.
                // During display the dialog creates a modal the main page UI thread is blocked.
                // If we try to navigate to another screen when the modal is shown, the app will lock up.
                //
                // To solve this, we'll wait for the modal to be shown until we continue navigating.
                IsDisplayingDialogChanged += IsDisplayingDialogChangedHandler;
                // IsDisplayingDialogChangedHandler removes itself and calls this method again. If
                // a dialog is still shown at that point, it waits once more.
                return;
            }

            if (NavigationBlocked)
                return;

            // When StateData is missing, a new flow is started with a fresh Guid. An existing
            // Launcher is kept, so the page that first launched the flow stays recorded.
            if(StateData == null)
            {
                StateData = StateDataManager.StartNew(Guid.NewGuid());
            }

            if(StateData.Launcher == null)
            {
                StateData.Launcher = this;
            }

            NavigationWillOccur();

            ShowViewModel<RfuInstallViewModel>(new PageViewModelInitArguments() { FlowId = StateData.Id });
        }

        private async Task Retry(PageViewModelBase model)
        {
            // Retry is removed before the checks run again, so it cannot be pressed during the
            // rerun. OkStateChanged then reloads the buttons that fit the new result.
            Footer.ButtonList.Remove(retryButton);

            await ErrorReadyCheck.Refresh();
        }

        private void IsDisplayingDialogChangedHandler(object sender, EventArgs e)
        {
            IsDisplayingDialogChanged -= IsDisplayingDialogChangedHandler;
            ProceedeToNextView();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if(disposing)
            {
                // Unsubscribing and clearing the reference stops this event from reaching a
                // disposed page.
                if(ErrorReadyCheck != null)
                {
                    ErrorReadyCheck.OkStateChanged -= ReadyCheck_OkStateChanged;
                    ErrorReadyCheck = null;
                }
            }
        }

        private void ReadyCheck_OkStateChanged(object sender, EventArgs e)
        {
            // IsRefreshing is checked first, so only cancel is shown while the checks run, even if
            // the last result was all OK.
            if (ErrorReadyCheck.IsRefreshing)
            {
                Footer.ButtonList.Reload(cancelButton);
            }
            else if (ErrorReadyCheck.IsAllOk)
            {
                Footer.ButtonList.Reload(cancelButton, continueButton);
            }
            else
            {
                Footer.ButtonList.Reload(cancelButton, retryButton);
            }
        }
    }
}
