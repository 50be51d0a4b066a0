/*
 * Provides the shared behavior of pages in the RFx installation flow: an optional right-aligned
 * cancel button, a five-step wizard status bar, a title chosen from the flow's action, access to
 * the shared ROS caches, and cancellation that tears down the flow state. The title is set after
 * initialization completes, so StateData is available when its action is read. Cancelling with
 * state data closes the launcher or the page, disposes the state, detaches the wizard from step
 * changes and clears the flow manager.
 */
using System;
using Common;
using Common.Tracking;
using Gandalf.NavigationFlow;
using Resources;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Platform;
using ReSound.XPlatform.Helpers;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// PageViewModel with a few extra features that may be useful for
    /// view models used in an RFx flow.
    /// </summary>
    public abstract class RfxPageViewModel : ROSPageViewModel<RfxFlowManager, RfxFlowStateData>
    {
        const string DebugPrefix = "#### RfxPageViewModel: ";

        public RfxPageViewModel()
            : this(true) {}

        protected RfxPageViewModel(bool createCancelButton)
        {
            if (createCancelButton)
                Footer.AddButton(CreateCancelButton(Alignment.Right));

            WizardStatusViewModel = WizardStatusViewModelFactory.Create(5, "progress_1", true);
        }

        protected override void OnInitComplete()
        {
            base.OnInitComplete();
            SetAutomaticTitle();
        }

        /// <summary>
        /// A missing state, or an Apply or Undefined action, gives the prepare title; RollBack and
        /// any other action give the restore title.
        /// </summary>
        protected virtual void SetAutomaticTitle()
        {
            if (null == StateData || PageViewModelAction.Apply == StateData.Action || PageViewModelAction.Undefined == StateData.Action)
                SetTitle(Strings.RemoteOptimizationRFXInstallationTitlePrepare);
            else
                SetTitle(Strings.RFTRestoreTitle);
        }

        /// <summary>
        /// The title goes into the wizard status bar only when that bar already shows title text;
        /// otherwise it becomes the page title.
        /// </summary>
        void SetTitle(string title)
        {
            if (WizardStatusViewModel != null && WizardStatusViewModel.Title?.Text != null)
            {
                WizardStatusViewModel.Title = CreateTitle(title);
            }
            else
            {
                Title = CreateTitle(title);
            }
        }

        protected RftCache RftCache
        {
            get { return ROSCacheHelper.RftCache; }
        }

        protected RsrCache RsrCache
        {
            get { return ROSCacheHelper.RsrCache; }
        }

        protected Gandalf.ROS.RSR.RsrRequestCache RsrRequestCache
        {
            get { return ROSCacheHelper.RsrRequestCache; }
        }

        protected override void CancelFlow()
        {
            // The state manager reference is dropped before the state is closed and disposed, and
            // StateData is set to null last, so a later cancel takes the else branch.
            if (null != StateData)
            {
                if(LeaveView() != string.Empty)
                    RSRTracker.FineTuningInstalled (GetStateDataAction(), LeaveView(), "Leave", "N/A");
                NavigationWillOccur();
                if (null != StateData.Launcher)
                    Close(StateData.Launcher);
                else
                    Close(this);

                StateDataManager = null;
                StateData.HandleFlowClosed();
                StateData.Dispose();
                StateData = null;

                var navigationFlowManager = Mvx.GetSingleton<INavigationFlowManager>() as AutoNavigationFlowManager;
                navigationFlowManager.CurrentStepChanged -= WizardStatusViewModel.OnCurrentStepChanged;
                
                RfxFlowManager.RfxListViewModel?.HandleRftInstallationCompleted();
                
                // Any exception from resolving or clearing the RFx flow manager is ignored rather
                // than passed to the caller.
                try
                {
                    var rIFManger = Mvx.GetSingleton<RfxFlowManager>();
                    rIFManger.Clear();
                }
                catch (Exception)
                {
                }
            }
            else
            {
                RSRTracker.FineTuningInstalled(GetStateDataAction(), "MyRequest", "Leave", "N/A");
                base.CancelFlow();
            }
        }

        /// <summary>
        /// Maps the flow action to a tracking label: RollBack gives "Previous", RollBackDispenser
        /// gives "Clinic", and no state or any other action gives "New".
        /// </summary>
        protected string GetStateDataAction()
        {
            string type = "New";
            if (StateData == null)
                return type;
            if (StateData.Action == PageViewModelAction.RollBack)
            {
                type = "Previous";
            }
            else if(StateData.Action == PageViewModelAction.RollBackDispenser)
            {
                type = "Clinic";
            }
            else if(StateData.Action == PageViewModelAction.Apply
                    || StateData.Action == PageViewModelAction.Undefined)
            {
            }

            return type;
        }

    }
}
