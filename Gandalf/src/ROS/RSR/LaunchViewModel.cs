/*
 * Opening page of the RSR flow. The constructor hooks the auto navigation manager's step changes
 * to the wizard status, resolves the persistence manager synchronously, shows a loading
 * placeholder and tracks the navigation. Once the items are created, the footer gets a cancel
 * button and a start button. Start opens a new flow in StateDataManager and moves to
 * PreFlightViewModel, passing the flow id. The close button on the wizard status asks for
 * confirmation before it closes the page.
 */
using MvvmCross.Platform;

namespace Gandalf.ROS.RSR
{
    using global::Common;
    using global::Common.Tracking;
    using Gandalf.NavigationFlow;
    using Gandalf.ROS.Common;
    using Gandalf.ViewModels;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Pages;
    using Persistence;
    using Resources;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    [NavigationFlow]
    public class LaunchViewModel : RsrPageViewModel
    {
        IPersistenceManager persistenceMgr;

        public LaunchViewModel()
        {
            // This needs the registered INavigationFlowManager to be an AutoNavigationFlowManager.
            // Otherwise the as cast gives null and the next line throws.
            var navMan = Mvx.GetSingleton<INavigationFlowManager>() as AutoNavigationFlowManager;
            // Removing the handler before adding it keeps it attached only once, even when this
            // page is built more than once. Removing a delegate that is not attached does nothing.
            navMan.CurrentStepChanged -= WizardStatusViewModel.OnCurrentStepChanged;
            navMan.CurrentStepChanged += WizardStatusViewModel.OnCurrentStepChanged;
            navMan.StartListeningToViewModelChanges(GetType());

            // Singleton.Get returns a task, and Wait blocks the constructor until it finishes. If
            // the task faults, Wait throws an AggregateException and construction fails.
            var task = Singleton.Get<IPersistenceManager>();
            task.Wait();
            persistenceMgr = task.Result;

            // Until the real items replace it, the element list holds only this loading
            // placeholder.
            Elements.Reload(new[] { new LoadingViewModel { Message = Resources.Strings.RemoteOptimizationRFXDetailsLoadingMessage } });
            
            NavigationTracker.Navigation("RequestAssistance");
        }

        protected override string LeaveView()
        {
            return "LaunchScreen";
        }

        void StartRsr()
        {
            // The flow is created with this page passed in, and its Id is handed to
            // PreFlightViewModel so the next page works on the same flow's state.
            var flow = StateDataManager.StartNewRsrFlow(this);
            flow.StartedFromFPR = false;
            ShowViewModel<PreFlightViewModel>(new PageViewModelInitArguments { FlowId = flow.Id });
        }

        protected override void OnItemsCreated()
        {
            base.OnInitComplete();

            // Clearing first keeps buttons from an earlier item creation from piling up. The
            // callback given to DefaultOnItemsCreatedFlow may fill the footer with the demo-mode
            // pair, and the count check below adds the standard pair only if the footer is still
            // empty.
            Footer.ButtonList.Clear();

            DefaultOnItemsCreatedFlow(() =>
            {
                AddDemoModeElements();
            });

            // This path centres the start button and adds the status-bar close button. The
            // demo-mode path uses Alignment.Default for start and adds no close button.
            if (Footer.ButtonList.Count == 0)
            {
                Footer.AddButton(CreateCancelButton(Gandalf.Alignment.Right));
                Footer.AddButton(CreateButton(new SimplePageButtonCommand(m => StartRsr(), m => true),
                CreateButtonLabel(Resources.Strings.RemoteOptimizationRFXInstallationButtonStart, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight),
                type: ToolbarButtonType.Standard,
                alignment: Alignment.Center,
                iconAlignment: Alignment.Left));

                if (WizardStatusViewModel != null)
                {
                    WizardStatusViewModel.AddCloseButton(ShowDialogClose);
                    
                    // This takes the first entry of the status bar's button list as the close
                    // button just added and gives it the theme's Element color. The null check
                    // covers an empty list.
                    var closeButton = WizardStatusViewModel.ButtonList.FirstOrDefault();
                    if (closeButton != null)
                    {
                        closeButton.NormalColor = SharedThemeManager.LightTheme.Element;
                    }
                }
            }
        }

        private void ShowDialogClose()
        {
            // Only the "close after install" button runs this command, which closes the page. The
            // "don't close" button has no command.
            var cmd = new MvvmCross.Core.ViewModels.MvxCommand(() => { Close(this); });
            var buttons = new List<DialogButtonViewModel>
            {
                DialogViewModelInitArguments.CreateDefaultButton(Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall, cmd, true),
                DialogViewModelInitArguments.CreateBoldButton(Strings.FPRAbortAlertButtonLabelDontClose, null)
            };
            DialogViewModel.ShowDialog(Strings.FPRAbortAlertHeader, Strings.FPRAbortAlertBody, buttons);
        }

        void AddDemoModeElements()
        {
            // Clears the footer again, so these two buttons replace whatever it held instead of
            // being added to it.
            Footer.ButtonList.Clear();

            Footer.AddButton(CreateCancelButton(Alignment.Right));
            Footer.AddButton(CreateButton(new SimplePageButtonCommand(m => StartRsr(), m => true), CreateButtonLabel(Resources.Strings.RemoteOptimizationRFXInstallationButtonStart,
                SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight),
                type: ToolbarButtonType.Standard,
                alignment: Alignment.Default,
                iconAlignment: Alignment.Left));
        }

        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            CheckForCreateItemsAsyc();

            var result = new PageElementViewModel[]
                        {
                            MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                            MessagePageElementViewModel.CreateCaptionHeaderWithText(Strings.ROSNewRsrLabelNeedHelpTitle),
                            MessagePageElementViewModel.CreateHeaderMessageWithText(Strings.ROSNewRSRMessage),
                            new FlowDescriptionViewModel()
                        };

            // Task.FromResult is already complete, so the await hands back the array at once, with
            // FlowDescriptionViewModel as its last element.
            return await Task.FromResult(result);
        }
    }
}
