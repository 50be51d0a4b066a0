/*
 * Base view model for the firmware-update pages, which share one RfuFlow as their state. The
 * constructor sets the page title and records a navigation event. CancelFlow is the common exit
 * path: it logs how the user left, closes the launching view model and tears the flow down. The
 * button factories build toolbar buttons whose commands either close a single page or run that
 * exit path.
 */
namespace Gandalf.ROS.RFU
{
    using System;
    using Common;
    using Cloud;
    using global::Common.Tracking;
    using MvvmCross.Core.ViewModels;
    using Resources;
    using ViewModels;
    using ViewModels.Common;
    using ViewModels.Common.Pages;

    public abstract class AbstractRfuPageViewModel : ROSPageViewModel<RfuFlowManager, RfuFlow>
    {
        public AbstractRfuPageViewModel()
        {
            Title = CreateTitle(Strings.MyCyvezoAssistMenuTitleFirmwareUpdates);
            NavigationTracker.Navigation("HIRFUSoftwareUpdates");
        }
        protected override void CancelFlow()
        {
            if (StateData != null)
            {
                // When a flow exists, the tracked page name comes from LeaveView(); with no flow,
                // the fixed name on the else branch is used instead.
                RFUTracker.FirmwareUpdateInstalled(LeaveView(), "Leave", "NoFail");
                NavigationWillOccur();
                // The launcher is read from StateData here, so closing must happen before
                // StateData is disposed and nulled below.
                Close(StateData.Launcher);
                StateDataManager = null;

                // The flow is told it has closed before it is disposed, so its handler still runs
                // on a live object.
                StateData.HandleFlowClosed();

                StateData.Dispose();
                StateData = null;
            }
            else
            {
                RFUTracker.FirmwareUpdateInstalled("RFUInitializePage", "Leave", "NoFail");
            }

            base.CancelFlow();
        }
        #region helper methods
        #region Update Dialog Helper

        /// <summary>
        /// Closes only the given page and leaves the flow's state alone, unlike CreateCloseButton,
        /// which cancels the whole flow. The always-true predicate keeps the button enabled.
        /// </summary>
        public ToolbarButtonViewModel CreateCloseRecoveryButton(AbstractRfuPageViewModel vmToClose)
        {
            Func<PageViewModelBase, bool> createCommand = vm => true;

            SimplePageButtonCommand closeCommand = new SimplePageButtonCommand(vm =>
            {
                Close(vmToClose);
            }, createCommand);
            LabelViewModel label = CreateBoldButtonLabel(Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall);
            return CreateButton(closeCommand, label, null, ToolbarButtonType.Standard, Alignment.Center,
                                                    Alignment.Left);
        }

        public ToolbarButtonViewModel CreateCloseButton()
        {
            Func<PageViewModelBase, bool> createCommand = vm => true;

            SimplePageButtonCommand closeCommand = new SimplePageButtonCommand(vm =>
            {
                // The parent is captured first because CancelFlow sets StateData to null, after
                // which LauncherParent can no longer be reached.
                IMvxViewModel parent = StateData?.LauncherParent;
                CancelFlow();
                if (parent != null)
                    Close(parent);
            }, createCommand);
            LabelViewModel label = CreateBoldButtonLabel(Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall);
            return CreateButton(closeCommand, label, null, ToolbarButtonType.Standard, Alignment.Center,
                                                    Alignment.Left);
        }

        public ToolbarButtonViewModel CreateCancelButton()
        {
            // Same cancel button as the base class, but aligned to the right.
            return CreateCancelButton(Alignment.Right);
        }
        #endregion
        #endregion
    }
}
