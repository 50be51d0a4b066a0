/*
 * Provides the shared behavior of pages in the RSR flow: a wizard status bar, cancellation that
 * discards flows still in the New state, request-limit checks and the demo-mode prompt. Subclasses
 * call DefaultInitRSRFlow during Init to start the flow state, size the wizard and resolve the
 * persistence manager. They call DefaultOnItemsCreatedFlow once their items exist. Request counts
 * come from ROSCacheHelper, which CheckForCreateItemsAsyc refreshes from the cloud, and the
 * prompt's "don't show again" choice is kept as a user setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.NavigationFlow;
using Gandalf.ROS.RSR;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using ReSound.XPlatform.Helpers;
using Resources;

namespace Gandalf.ROS.Common
{
	public abstract class RsrPageViewModel : ROSPageViewModel<RsrFlowManager, RsrFlow>
	{
		const string ShowDemoModeDialogSetting = "Gandalf.ROS.RSR.LaunchViewModel.ShowDemoModeDialogSetting";
		const string DebugPrefix = "#### RsrPageViewModel: ";	
		/// <summary>
		/// Stored user-setting value meaning the demo dialog is not shown again; -1 is stored when
		/// the box is left unchecked.
		/// </summary>
		public const int DoNotShowDemoModeCheckbox = 1000;
        public const int MaxCnt = 5;

        IPersistenceManager persistenceMgr;

        public RsrPageViewModel()
		{
			Title = CreateTitle (Resources.Strings.ROSNewRSRTitleNewServiceRequest);

            WizardStatusViewModel = WizardStatusViewModelFactory.Create(MaxCnt, "progress_1", true);			
		}

		protected override void CancelFlow()
		{
			// A flow still in the New state is removed from the manager. In both branches, leaving
			// is tracked afterwards when LeaveView returns text.
			if (null != StateData) {
				if (StateData.FlowState == RsrFlowState.New)
					StateDataManager.Remove (StateData.Id);
				Close (StateData.Launcher);

				StateDataManager = null;
				StateData.Launcher = null;
				StateData = null;

			} else {
				base.CancelFlow ();
			}

			if (!string.IsNullOrEmpty (LeaveView ()))
				RSRTracker.FittingRequestFinished ("Leave", LeaveView (), "N/A");
		}

		/// <summary>
		/// This should be called in subclasses In Init()
		/// </summary>
		/// <param name="numberOfSteps">Number of steps.</param>
		/// <param name="currentStep">Current step.</param>
		public void DefaultInitRSRFlow (int numberOfSteps, int currentStep = 0)
		{
			var navigationFlowManager = Mvx.GetSingleton<INavigationFlowManager> () as AutoNavigationFlowManager;

            // The flow state must exist before its preflight result is reset. The wizard is then
            // rebuilt with the requested step count and hooked to navigation step changes.
            StateData = StateDataManager.StartNewRsrFlow(this);
			StateData.PreflightResult = RSRPreflightResult.None;

            WizardStatusViewModel = WizardStatusViewModelFactory.Create(numberOfSteps, "progress_1", true);

            navigationFlowManager.CurrentStepChanged -= WizardStatusViewModel.OnCurrentStepChanged;
            navigationFlowManager.CurrentStepChanged += WizardStatusViewModel.OnCurrentStepChanged;

			WizardStatusViewModel.CurrentStep = currentStep;

			navigationFlowManager.StartListeningToViewModelChanges (GetType (), false);

			// Blocks until the persistence manager resolves, so the demo-mode flow can read its
			// setting without resolving it again.
			var task = Singleton.Get<IPersistenceManager>();
			task.Wait();
			persistenceMgr = task.Result;
		}

		public void DefaultOnItemsCreatedFlow (Action addDemoModeElements, bool ShouldPerformRSRCountChecks = true)
		{
            Cloud.CloudAvailabilityInfo cloudAvailability = CloudManager.CloudAvailability;

            // Demo mode skips the request limits; they are also skipped for flows started from
            // FPR, or when the caller turns the checks off.
            if (IsInDemoMode) {
                DefaultDemoModeFlow (CloudManager.UnmaskedCloudAvailibility, addDemoModeElements);
            } else if ((null == StateData || !StateData.StartedFromFPR) && ShouldPerformRSRCountChecks) {
                int count = ROSCacheHelper.GetRsrCount();
                // With four recent open requests, a warning announces the fifth. With five or
                // more, the limit dialog is shown and the footer is reduced to a single cancel
                // button, and the wizard bar gets a close button recolored with the theme's
                // element color.
                if (count == 4)
                {
                    DialogViewModel.ShowDialog(Strings.ROSNewRSR5thHeader, Strings.ROSNewRSRLabel5thRequest, float.NaN);
                }
                if (count >= 5)
			    {
						DialogViewModel.ShowDialog (Strings.ROSNewRSRLabelRequestLimitHeader,
                                                    Strings.ROSNewRSRLabel6thRequest, float.NaN);
				    Footer.ButtonList.Clear ();
				Footer.AddButton (CreateCancelButton (Alignment.Right));
                    if (WizardStatusViewModel != null)
                    {
#pragma warning disable CS0252,RECS0017
					WizardStatusViewModel.AddCloseButton(this);
					var button = WizardStatusViewModel.ButtonList.FirstOrDefault();
					if (null != button)
					{
						button.NormalColor = SharedThemeManager.LightTheme.Element;
					}
#pragma warning restore CS0252,RECS0017
				}
			    }
            }
        }

		/// <summary>
		/// addDemoModeElements runs once: with the not-enabled notice, when the dialog is suppressed
		/// or when the user chooses to stay.
		/// </summary>
		public void DefaultDemoModeFlow(Cloud.CloudAvailabilityInfo cloudAvailability, Action addDemoModeElements)
		{
			#region Demo Mode

			if (null == persistenceMgr) {
				var task = Singleton.Get<IPersistenceManager>();
				task.Wait();
				persistenceMgr = task.Result;
			}

			// The setting holds 1000 once the user has opted out or the not-enabled notice was
			// shown, and -1 after the dialog closed unchecked.
			int showDemoModeDlgSetting = persistenceMgr.GetUserSettingAsInt (ShowDemoModeDialogSetting);

			// When ROS is not available the notice is shown only once, because 1000 is stored
			// right after it.
			if (showDemoModeDlgSetting != DoNotShowDemoModeCheckbox && cloudAvailability.IsRosAvailable != true) {
				addDemoModeElements.Invoke ();
				DialogViewModel.ShowDialog (Strings.ROSNewRsrDialogTitleRosNotEnabled,
				                            Strings.ROSNewRsrDialogLabelRosNotEnabled, float.NaN);
				persistenceMgr.SetUserSetting (ShowDemoModeDialogSetting, DoNotShowDemoModeCheckbox);
			} else {
				if (showDemoModeDlgSetting == DoNotShowDemoModeCheckbox) {
					addDemoModeElements.Invoke ();
				} else {
					bool stay = false;
					MvxCommand yesCommand = new MvxCommand (() =>
					{
						stay = true;
					});
					MvxCommand noCommand = new MvxCommand (() =>
					{
						stay = false;
					});

					// Passed to the dialog as its decision handler: it stores the checkbox as 1000
					// or -1, then either adds the demo elements or turns demo mode off and reruns
					// OnInitComplete. stay is true only if the stay button's command ran first.
					Action<DialogViewModel> doDemoModeDecision = (DialogViewModel dlg) =>
					{
						persistenceMgr.SetUserSetting (ShowDemoModeDialogSetting,
						                               dlg.IsChecked ? DoNotShowDemoModeCheckbox : -1);
						if (stay) {
							addDemoModeElements.Invoke ();
						} else {
							DemoModeHelper.SetDemoMode (false);
							OnInitComplete ();
						}
					};

					var buttons = new List<DialogButtonViewModel> {
						DialogViewModelInitArguments.CreateDefaultButton (Strings.ROSNewRSRButtonStayInDemoMode, yesCommand, true),
						DialogViewModelInitArguments.CreateDefaultButton (Strings.ROSNewRSRButtonExitDemoMode, noCommand, true)
					};

					DialogViewModel.ShowDialog (Strings.ROSNewRSRDemoModeHeader,
					                            Strings.ROSNewRSRLabelDemoYouAreInDemoMode2,
					                            buttons,
					                            float.NaN,
					                            DialogPlacement.NotSet,
					                            Strings.ROSNewRSRLabelDemoModeDontShowAgain,
					                            false,
					                            doDemoModeDecision);
				}
			}

			#endregion
		}

		public async void CheckForCreateItemsAsyc()
        {
            try
            {
                await ROSCacheHelper.SynchronizeRsrCount();
            }
            catch (Exception)
            {
            }
        }

		public void ShowRollbackDialog()
		{
			// Rollback starts from a newly created ROS dialog view model rather than from this
			// page.
			var rollbackDummyDialog = new ROSDialogViewModel();
			rollbackDummyDialog.StartRollback();
		}
	}
}
