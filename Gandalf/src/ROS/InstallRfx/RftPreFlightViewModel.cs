/*
 * Runs the readiness checks before an RFT install and moves on to the installation page once they
 * pass. A ReadyCheckListViewModel fills this page's elements and calls back ProceedeToNextView
 * when it is done. If a dialog is showing at that moment, navigation waits until the dialog state
 * changes. The check list is disposed as soon as forward navigation starts, and again on Dispose.
 */
using Common.Tracking;
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Gandalf.ROS.InstallRfx
{
    [NavigationFlow.NavigationFlow(true)]
    public class RftPreFlightViewModel : ROS.Common.RfxPageViewModel
    {
        public RftPreFlightViewModel()
            : base(createCancelButton: false)
        {
            Footer.AddButton(CreateCancelButton(Alignment.Right));
            // The check list receives the footer and the shared PageElements list, and it reports
            // completion through ProceedeToNextView.
            this.ErrorReadyCheck = new ReadyCheckListViewModel(Footer, ProceedeToNextView, PageElements);
            IsLoading = isLoadingData;
            NavigationTracker.Navigation("ApplyRemoteFittingsDetailsView");
            // Fire-and-forget start of the checks, so the constructor returns before they finish.
            Refresh();
        }

        public ReadyCheckListViewModel ErrorReadyCheck { get; private set; }

        public bool IsLoading { get; set; }

        private async void Refresh()
        {
            await this.ErrorReadyCheck.Refresh();
        }

        protected override string LeaveView()
        {
            return "CheckingIfReady";
        }

        private void ProceedeToNextView()
        {
            if (IsDisplayingDialog)
            {
                // The handler removes itself and then calls this method again, so the deferred
                // navigation runs once, after the dialog state changes.
                IsDisplayingDialogChanged += IsDisplayingDialogChangedHandler;
                return;
            }

            if (NavigationBlocked)
                return;

            NavigationWillOccur();
            // Passing the current flow id lets the installation page continue with the same state
            // data.
            ShowViewModel<InstallationViewModel>(new PageViewModelInitArguments { FlowId = StateData.Id });
        }

        protected override void NavigationWillOccur()
        {
            // No longer need the ready check list after navigating forward
            if (this.ErrorReadyCheck != null)
            {
                this.ErrorReadyCheck.Dispose();
                this.ErrorReadyCheck = null;
            }
        }

        private void IsDisplayingDialogChangedHandler(object sender, EventArgs e)
        {
            IsDisplayingDialogChanged -= IsDisplayingDialogChangedHandler;

            ProceedeToNextView();
        }

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // Returns a snapshot of whatever elements the check list has added so far.
            return Task.FromResult(PageElements.ToArray());
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (this.ErrorReadyCheck != null)
                {
                    this.ErrorReadyCheck.Dispose();
                    this.ErrorReadyCheck = null;
                }

                if (this.PageElements != null)
                {
                    foreach (var page in Elements)
                    {
                        page.Dispose();
                    }

                    PageElements = null;
                }
            }
        }
    }
}
