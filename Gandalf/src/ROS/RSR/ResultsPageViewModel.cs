/*
 * Shows the outcome page after a remote support request has been sent, and decides the flow's
 * final state and the single close button the page offers. OnInitComplete first settles a New flow
 * into Failed or Sent and saves it. It then picks the close action from the root page that
 * RsrFlowManager holds: a resend root, a request-from-empty root, or neither. CreateItemsAsync
 * lays out a fixed column of spacer rows, a header, an image, a bold line and an italic
 * auto-reply, with the varying parts chosen by four matching getters. In demo mode the state is
 * left unchanged and the success style is always shown.
 */
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common.Pages;
using Plugin.DeviceInfo;
using CyveZo.XPlatform.CloudCommonData;
using System.Threading.Tasks;
namespace Gandalf.ROS.RSR
{
    public class ResultsPageViewModel : RsrPageViewModel
    {
        #region Constructor
        public ResultsPageViewModel() : base()
        {
            // Back navigation is hidden here, so leaving the page goes through the footer button
            // built in OnInitComplete.
            HidesBackNavigation = true;
        }
        #endregion

        #region BaseClass overloads
        protected override void OnInitComplete()
        {
            // The base class runs its own completion work first, before the flow state is read or
            // changed here.
            base.OnInitComplete();
            if (!IsInDemoMode)
            {
                // A Failed response makes the flow Failed and anything else Sent. Only New is
                // converted, so reopening a flow does not change its state again.
                if (StateData.FlowState == RsrFlowState.New)
                {
                    if (StateData.Response.Status == Cloud.RSRStatus.Failed)
                    {
                        StateData.FlowState = RsrFlowState.Failed;
                    }
                    else
                    {
                        StateData.FlowState = RsrFlowState.Sent;
                    }

                    // The flow is saved only when its state was changed just above; a reopened
                    // flow stays as it was stored.
                    StateDataManager.SaveFlow(StateData);
                }
            }

            // Each branch below assigns exactly one button, and that button is added to the footer
            // at the end.
            ViewModels.Common.ToolbarButtonViewModel button;

            // SummaryPageViewModel sets the resend root when it opens a flow that is not New, so
            // this branch serves a retry, and closing goes back past that root.
            if (RsrFlowManager.RsrResendRootViewModel != null)
            {
                button = CreateButton(new SimplePageButtonCommand(
                /*Execute Method*/ vm =>
                    {
                        // On iOS this page is closed explicitly before the root; on other
                        // platforms only the root is closed.
                        if (CrossDeviceInfo.Current.Platform == Plugin.DeviceInfo.Abstractions.Platform.iOS)
                        {
                            Close(this);
                            Close(RsrFlowManager.RsrResendRootViewModel);
                        }
                        else
                        {
                            Close(RsrFlowManager.RsrResendRootViewModel);
                        }
                    // The shared reference is cleared so that a later results page does not take
                    // this branch for a root that was already closed.
                    RsrFlowManager.RsrResendRootViewModel = null;
                    },
                /*CanExecute Method*/ vm => true),
                CreateBoldButtonLabel(Resources.Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall),
                null, ViewModels.Common.ToolbarButtonType.Standard, Alignment.Center, Alignment.Left);
            }
            else if (RsrFlowManager.RsrRequestFromEmptyRootViewModel != null)
            {
                button = CreateButton(new SimplePageButtonCommand(
                /*Execute Method*/ vm =>
                    {
                        // The launcher is read before CancelFlow runs, and the null-conditional
                        // covers a missing StateData.
                        var launcher = StateData?.LauncherParent;
                        CancelFlow();
                        if (launcher != null)
                            Close(launcher);
                        Close(RsrFlowManager.RsrRequestFromEmptyRootViewModel);
                        // Clearing this reference keeps a later results page from choosing this
                        // branch again.
                        RsrFlowManager.RsrRequestFromEmptyRootViewModel = null;
                    },
                /*CanExecute Method*/ vm => true),
                CreateBoldButtonLabel(Resources.Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall),
                null, ViewModels.Common.ToolbarButtonType.Standard, Alignment.Center, Alignment.Left);
            }
            else
            {
                var dialogVm = new ROSDialogViewModel();

                // The rollback path is offered only when the flow began from FPR, the comparison
                // found FP better, demo mode is off and some Rfx is available. For example, a flow
                // in demo mode always gets the notification path instead.
                if (StateData.StartedFromFPR && StateData.ComparisonValue == FittingComparisonValue.FpBetter && !IsInDemoMode && dialogVm.CheckIfAnyRfxAvailable())
                {

                    button = CreateCloseButton(CloseAndStartRollback);
                }
                else
                {
                    button = CreateCloseButton(StartNavigationDialogAsync);
                }
            }

            Footer.AddButton(button);
        }

        /// <summary>
        /// Closes this page first, then asks the notification permission manager for the settings
        /// status and shows the turn-on dialog only when notifications are off.
        /// </summary>
        private async void StartNavigationDialogAsync()
        {
            Close(this);

            var notif = MvvmCross.Platform.Mvx.GetSingleton<Managers.NotificationPermission.INotificationPermissionManager>();
            var isOn = await notif.CheckNotificationSettingsStatus();
            if (!isOn)
            {
                    await notif.ShowTurnOnNotificationsDialog() ;
            }
        }

        private void CloseAndStartRollback()
        {
            // This page is closed before the rollback dialog is shown.
            Close(this);
            ShowRollbackDialog();
        }

        /// <summary>
        /// Builds a fixed layout in which the empty-text rows serve only as vertical spacing
        /// between the header, image, bold text and auto-reply. Nothing is awaited, so the array is
        /// wrapped in a completed task. In demo mode the last row shows a fixed demo string, so
        /// StateData.Response is never read there.
        /// </summary>
        protected async override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            return await Task.FromResult(new PageElementViewModel[]
            {
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultCenteredWithText(GetHeaderText()),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    ImagePageElementViewModel.CreateWithImage(GetImageName(), tintColor:GetImageColor(), contentMode: ViewModels.ViewContentMode.Center),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultCenteredAndBoldWithText(GetTextInBold()),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateItalicsWithText(IsInDemoMode ? Resources.Strings.ROSNewRSRResultPageLabelDemoAutoReply : StateData.Response.AutoReplyMessage)
            });
        }
        

        string GetHeaderText()
        {
            // Outside demo mode, a Failed response switches the header, image, bold text and
            // color to the failure style. The four getters below must keep the same condition.
            if (!IsInDemoMode && StateData.Response.Status == Cloud.RSRStatus.Failed)
            {
                return Resources.Strings.ROSNewRSRResultsTitleSubmitFailed;
            }
            else
            {
                return Resources.Strings.ROSNewRSRResultsSuccessfulHeader;
            }
        }

        /// <summary>
        /// On failure the bold line becomes empty rather than being removed, so the layout keeps
        /// the same number of rows.
        /// </summary>
        string GetTextInBold()
        {
            if (!IsInDemoMode && StateData.Response.Status == Cloud.RSRStatus.Failed)
            {
                return "";
            }
            else
            {
                return Resources.Strings.ROSNewRSRSuccessfulHCPMessageHeader;
            }
        }

        /// <summary>
        /// The two names are image resources passed to ImagePageElementViewModel together with the
        /// tint from GetImageColor.
        /// </summary>
        string GetImageName()
        {
            if (!IsInDemoMode && StateData.Response.Status == Cloud.RSRStatus.Failed)
            {
                return "con_alert_m";
            }
            else
            {
                return "con_middle_check_l";
            }
        }

        /// <summary>
        /// Both colors come from the light theme, whatever theme is active.
        /// </summary>
        PelnoDor GetImageColor()
        {
            if (!IsInDemoMode && StateData.Response.Status == Cloud.RSRStatus.Failed)
            {
                return SharedThemeManager.LightTheme.Alert;
            }
            else
            {
                return SharedThemeManager.LightTheme.Success;
            }
        }
        #endregion
    }
}
