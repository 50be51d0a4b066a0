/*
 * Base class for pages in a multi-page flow that share one state object, which a navigation state
 * manager keeps under a Guid flow id. The first page that continues creates the state under a new
 * id and records itself as launcher. Each later page receives that id through
 * PageViewModelInitArguments and looks the state up in Init. Cancel and close buttons remove the
 * state from the manager. The factory helpers build toolbar buttons from a command, label and icon
 * using the light theme, and a guard around ShowViewModel drops a navigation request made while
 * another is still running.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Common;
using Gandalf.Classes;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using ReSound.XPlatform.CloudAgentMobile;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.Helpers;
using Resources;
using Strings = Resources.Strings;
using Cloud;
using Newtonsoft.Json;
using Geofence.Plugin;
using Plugin.DeviceInfo;
using Plugin.Connectivity;
using Gandalf.ROS.RSR;
using Nito.AsyncEx;

namespace Gandalf.ROS.Common
{
    public abstract class ROSPageViewModel<TManager, TState> : PageViewModelBase
        where TManager : NavigationStateManager<Guid, TState>
        where TState : PageViewModelNavigationStateBase, new()
    {
		/// <summary>
		/// Runs once for each closed generic type and blocks until the CloudManager singleton task
		/// finishes. Any exception, including a faulted task rethrown by Wait, leaves CloudManager
		/// null, so derived pages must handle a missing manager.
		/// </summary>
		static ROSPageViewModel()
		{
			try
			{
				var taskCloudManager = Singleton.Get<CloudManager>();
				taskCloudManager.Wait();
				CloudManager = taskCloudManager.Result;

			}
			catch (Exception)
			{
				CloudManager = null;
			}
		}

        /// <summary>
        /// Takes TManager from the MvvmCross container; if resolution throws, it falls back to a
        /// new local manager that no other page shares.
        /// </summary>
        protected ROSPageViewModel()
        {
            try
            {
                // try to use Cirrus. If not available, (probably cause this is a component test or something else similarly irrelevant) create a "temporary" Manager                
                StateDataManager = Mvx.GetSingleton<TManager>();
            }
            catch (Exception)
            {
                var stateDataManager = new NavigationStateManager<Guid, TState>();
                // The as cast gives the fallback only when TManager is exactly
                // NavigationStateManager<Guid, TState>; for a derived TManager it yields null.
                StateDataManager = stateDataManager as TManager;
            }

        }

        /// <summary>
        /// Adopts the state stored under args.FlowId. An empty id, or an id the manager does not
        /// hold, leaves StateData as it was, which is null on a fresh page. OnInitComplete runs in
        /// every case, and args must not be null because FlowId is read without a check.
        /// </summary>
        public virtual void Init(PageViewModelInitArguments args)
        {
            if (args.FlowId != Guid.Empty)
            {
                TState state;
                if (StateDataManager.TryGetItem(args.FlowId, out state))
                {
                    StateData = state;
                }
            }
            OnInitComplete();
        }

        /// <summary>
        /// Hook for derived pages, called at the end of Init once StateData has been resolved or
        /// left unset.
        /// </summary>
        protected virtual void OnInitComplete()
        {
        }

        protected virtual string LeaveView()
        {
            return string.Empty;
        }

        /// <summary>
        /// Removes this flow's state from the shared manager before the base cancel logic runs, so
        /// later lookups by the same flow id fail; with no state there is nothing to remove.
        /// </summary>
        protected override void CancelFlow()
        {
            if (StateData != null)
            {
                StateDataManager.Remove(StateData.Id);
            }
            base.CancelFlow();
        }

        protected override ObservableCollection<PageElementViewModel> Elements
        {
            get { return PageElements; }
        }

        /// <summary>
        /// Volatile because the guard is read and set from button commands. It is cleared once a
        /// navigation attempt ends, whether it succeeds, fails or throws.
        /// </summary>
        volatile bool preventShowViewModel = false;

        /// <summary>
        /// Null until Init finds it by flow id or a continue button starts a new flow, so code that
        /// reads Id must run after one of those.
        /// </summary>
        protected TState StateData { get; set; }
        protected TManager StateDataManager { get; set; }
        protected static CloudManager CloudManager { get; private set; }
        /// <summary>
        /// Requires StateData to be set; passing its Id lets the next page resolve the same state
        /// object in Init.
        /// </summary>
        protected PageViewModelInitArguments CreateNextPageArgs()
        {
            return new PageViewModelInitArguments
            {
                FlowId = StateData.Id
            };
        }

        protected ToolbarButtonViewModel CreateGoToPreviousButton(Alignment alignment = Alignment.Left)
        {
            // Goes back by closing this page, and is disabled while the page is busy.
            var command = new SimplePageButtonCommand(m => base.Close((IMvxViewModel)this), m => !this.IsBusy);

            var icon = new IconViewModel()
            {
                IconName = "icon_arrow_left_circle_s",
                NormalColor = SharedThemeManager.LightTheme.Brand,
            };

            var label = new LabelViewModel()
            {
                Text = Strings.ROSNewRSRButtonPrevious,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter
            };

            return CreateButton(command, label, icon, alignment: alignment, iconAlignment: Alignment.Left);
        }

        /// <summary>
        /// Reuses the toolbar button model to show a plain text title; the command gets no execute
        /// or can-execute delegate.
        /// </summary>
        protected ToolbarButtonViewModel CreateFooterTitle(string title, Alignment alignment = Alignment.Center)
        {
            var command = new SimplePageButtonCommand(null,null);
            var icon = new IconViewModel
            {
             
                };
            var label = new LabelViewModel()
            {
                Text = title,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter
            };

            return CreateButton(command, label, icon, alignment: alignment, iconAlignment: Alignment.Left);
        }

        protected ToolbarButtonViewModel CreateCancelButton(Alignment alignment = Alignment.Right)
        {
            // Cancels at once without asking, and is always enabled.
            var command = new SimplePageButtonCommand(m => CancelFlow(),
             m => true);

            var icon = new IconViewModel()
            {
                IconName = "icon_close_m",
                NormalColor = SharedThemeManager.LightTheme.Element
            };

            return CreateButton(command, null, icon, type: ToolbarButtonType.Cancel, alignment: alignment, iconAlignment: Alignment.Left);
        }

		/// <summary>
		/// Returns a cancel button that asks for confirmation in a dialog before acting. The
		/// message is chosen once, when the button is built, from the count of paired hearing
		/// instruments: fewer than two, e.g. one, gives the monaural text, while two gives the
		/// binaural one. Confirming runs okAction, or CancelFlow when okAction is null; declining
		/// leaves the flow as it is.
		/// </summary>
		protected ToolbarButtonViewModel CreateCancelButtonWithConfirmation(string dialogTitle, string dialogMessageBinaural, string dialogMessageMonaural, string cancelButtonText, string okButtonText, Action okAction = null, Alignment alignment = Alignment.Right)
		{
			// Result blocks until the hearing model singleton is ready.
			var hearingModel = Singleton.Get<IHearingModel>().Result;
			var isMonaural = hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Count < 2;
			// Captured by both dialog commands and read by the completion handler; this flag
			// carries the user's choice out of the dialog.
			var userHasConfirmed = false;

			var cancelCommand = new MvxCommand(() => { userHasConfirmed = false; });
			var okBtnCommand = new MvxCommand(() => { userHasConfirmed = true; });

			var commands = new List<DialogButtonViewModel>()
				{
					DialogViewModelInitArguments.CreateDefaultButton(okButtonText, okBtnCommand),
					DialogViewModelInitArguments.CreateDefaultButton(cancelButtonText, cancelCommand),
				};

			// Renders the decline button, second in the list, in bold.
			var boldFont = SharedThemeManager.LightTheme.FontStyles.Button2;
			boldFont.Weight = "Bold";
			commands[1].Label.FontStyle = boldFont;

			Action<DialogViewModel> completionHandler = dlg =>
			{
				// On confirmation, a blocking navigation strategy is installed before okAction or
				// CancelFlow runs.
				if (userHasConfirmed) NavigationStrategy = new ManualNavigationBlockedStrategy(() => { }) { IsNavigationBlockedValue = true };

				// Cleared whatever the choice, once the dialog has completed.
				this.IsDisplayingDialog = false;
				if (userHasConfirmed)
				{
					if (okAction != null)
						okAction();
					else
						CancelFlow();
				}
			};

			var command = new SimplePageButtonCommand(m =>
			{
				// Set before the dialog opens; the completion handler clears it.
				this.IsDisplayingDialog = true;
				DialogViewModel.ShowDialog(dialogTitle,
						isMonaural ? dialogMessageMonaural : dialogMessageBinaural, commands, completionHandler: completionHandler,
						showCloseButton: true, orientation: GNOrientation.Horizontal);

			},
				m => true);

			var icon = new IconViewModel()
			{
				IconName = "icon_close_m",
				NormalColor = SharedThemeManager.LightTheme.Element
			};

			return CreateButton(command, null, icon, type: ToolbarButtonType.Cancel, alignment: alignment, iconAlignment: Alignment.Left);
		}


        /// <summary>
        /// Confirmation variant with the RFT abort texts, which has separate messages for one or
        /// two hearing instruments.
        /// </summary>
        protected ToolbarButtonViewModel CreateRftCancelButtonWithConfirmation(Action okAction = null)
        {
            return CreateCancelButtonWithConfirmation(dialogTitle: Strings.RFXInstallationErrorAbortNotificationTitle,
                                                      dialogMessageBinaural: Strings.RFTInstallationErrorAbortNotificationBody,
                                                      dialogMessageMonaural: Strings.RFTInstallationErrorAbortNotificationBodySingle,
                                                      cancelButtonText: Strings.RFXInstallationErrorAbortNotificationDeclineButtonText,
                                                      okButtonText: Strings.RFXInstallationErrorAbortNotificationConfirmButtonText,
                                                      okAction: okAction);
        }

        /// <summary>
        /// Same as the RFT variant but with the RFU abort messages; the title and button texts are
        /// shared.
        /// </summary>
        protected ToolbarButtonViewModel CreateRfuCancelButtonWithConfirmation(Action okAction = null)
        {
            return CreateCancelButtonWithConfirmation(dialogTitle: Strings.RFXInstallationErrorAbortNotificationTitle,
                                                      dialogMessageBinaural: Strings.RFUInstallationErrorAbortNotificationBody,
                                                      dialogMessageMonaural: Strings.RFUInstallationErrorAbortNotificationBodySingle,
                                                      cancelButtonText: Strings.RFXInstallationErrorAbortNotificationDeclineButtonText,
                                                      okButtonText: Strings.RFXInstallationErrorAbortNotificationConfirmButtonText,
                                                      okAction: okAction);
        }
		
		/// <summary>
		/// Passes the same message for monaural and binaural, so the instrument count does not
		/// change the text here.
		/// </summary>
		protected ToolbarButtonViewModel CreateRsrCancelButtonWithConfirmation(Action okAction = null)
		{
			return CreateCancelButtonWithConfirmation(dialogTitle: Strings.FPRAbortAlertHeader,
													  dialogMessageBinaural: Strings.ROSNewRSRAbortAlertBody,
													  dialogMessageMonaural: Strings.ROSNewRSRAbortAlertBody,
													  cancelButtonText: Strings.FPRAbortAlertButtonLabelDontClose,
													  okButtonText: Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall,
													  okAction: okAction);
		}

        /// <summary>
        /// Continue button for a fixed next page type T, which must be a page of the same manager
        /// and state types.
        /// </summary>
        protected ToolbarButtonViewModel CreateContinueButton<T>(Alignment alignment = Alignment.Right, bool includeIcon = true, string text = null) where T : ROSPageViewModel<TManager, TState>
        {
            return CreateDynamicContinueButton(() => typeof(T), alignment, includeIcon, text);
        }

        /// <summary>
        /// Builds a next button whose target type is resolved on each click rather than when the
        /// button is built. A click first ensures a flow state exists, then navigates with its id
        /// so the target's Init picks up the same state. A null resolver throws
        /// ArgumentNullException here, at build time.
        /// </summary>
        protected ToolbarButtonViewModel CreateDynamicContinueButton(Func<Type> viewModelResolveFunc, Alignment alignment = Alignment.Right, bool includeIcon = true, string text = null)
        {
            if (viewModelResolveFunc == null) throw new ArgumentNullException("viewModelResolveFunc");

            var command = new SimplePageButtonCommand(m =>
            {
                if (StateData == null)
                {
                    // The first page of a flow creates the state under a fresh Guid, so StateData
                    // is set before its Id is read below.
                    StateData = StateDataManager.StartNew(Guid.NewGuid());
                }

                // Set only when empty, so Launcher keeps pointing at the page that started the
                // flow when later pages continue.
                if (StateData.Launcher == null)
                {
                    StateData.Launcher = this;
                }

                // NavigationWillOccur runs only while navigation is not blocked, but the
                // navigation call runs either way; the can-execute delegate disables the button
                // while navigation is blocked.
                if (!NavigationBlocked) NavigationWillOccur();
                ShowViewModel(viewModelResolveFunc(), new PageViewModelInitArguments { FlowId = StateData.Id });
            }, m => { return !NavigationBlocked; });

            var icon = includeIcon ? new IconViewModel
            {
                IconName = "icon_arrow_right_circle_s",
                NormalColor = SharedThemeManager.LightTheme.Brand
            } : null;

            var label = new LabelViewModel
            {
                Text = text ?? Strings.ROSNewRSRButtonNext,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight
            };

            return CreateButton(command, label, icon, ToolbarButtonType.Navigation, alignment: alignment, iconAlignment: Alignment.Right);
        }

        /// <summary>
        /// Hides the base ShowViewModel with a reentrancy guard. A call made while another is still
        /// inside the base call returns false without navigating. The flag is reset in finally, so
        /// an exception from the base call does not leave navigation locked. Because this is new
        /// rather than override, calls made through the base type skip the guard.
        /// </summary>
        protected new bool ShowViewModel(Type viewModelType, object parameterValuesObject, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null)
        {
            if (preventShowViewModel)
            {
                return false;
            }
            else
            {
                preventShowViewModel = true;
                try
                {
                    return base.ShowViewModel(viewModelType, parameterValuesObject, presentationBundle, requestedBy);
                }
                finally
                {
                    preventShowViewModel = false;
                }
            }
        }

        /// <summary>
        /// A null canExecute means always enabled; execute runs directly, without creating flow
        /// state or navigating.
        /// </summary>
        protected ToolbarButtonViewModel CreateStartButton(Action<PageViewModelBase> execute, Func<PageViewModelBase, bool> canExecute = null, Alignment alignment = Alignment.Center, string text = null)
        {
            var command = new SimplePageButtonCommand(execute, m => canExecute == null || canExecute(m));

            var label = CreateButtonLabel(text ?? Strings.RemoteOptimizationRFXInstallationButtonStart, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight);

            return CreateButton(command, label, type: ToolbarButtonType.Standard, alignment: alignment);
        }

        /// <summary>
        /// Unlike CreateContinueButton, T is not limited to pages of this flow.
        /// </summary>
        protected ToolbarButtonViewModel CreateDynamicStartButton<T>(Alignment alignment = Alignment.Center, string text = null)
        {
            return CreateDynamicStartButton(() => typeof(T), alignment:alignment, text:text);
        }

        /// <summary>
        /// Reuses the continue button's flow-state and navigation logic, then removes the icon and
        /// replaces the label text, which defaults to the start text.
        /// </summary>
        protected ToolbarButtonViewModel CreateDynamicStartButton(Func<Type> viewModelResolveFunc, Alignment alignment = Alignment.Center, string text = null)
        {
            var toolbarButton = CreateDynamicContinueButton(viewModelResolveFunc, alignment: alignment);
            toolbarButton.Icon = null;
            toolbarButton.Label.Text = text ?? Strings.RemoteOptimizationRFXInstallationButtonStart;
            return toolbarButton;
        }

        /// <summary>
        /// Reads LauncherParent before CancelFlow removes the state from the manager, then closes
        /// that parent page if there is one, and runs additionalAction last. The ?. yields null
        /// when StateData is unset, so closing still cancels.
        /// </summary>
        protected ToolbarButtonViewModel CreateCloseButton(Action additionalAction = null)
        {
            var command = new SimplePageButtonCommand(vm =>
            {
                var launcherParent = (StateData as PageViewModelNavigationStateBase)?.LauncherParent;
                CancelFlow();
                if (launcherParent != null) this.Close(launcherParent);
                additionalAction?.Invoke();
            }, vm => true);

            var label = CreateBoldButtonLabel(Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall);

            return CreateButton(command, label, icon: null, type: ToolbarButtonType.Standard, alignment: Alignment.Center, iconAlignment: Alignment.Left);
        }

        protected ToolbarButtonViewModel CreateButton(PageButtonCommand cmd,
         LabelViewModel label = null,
         IconViewModel icon = null,
         ToolbarButtonType type = ToolbarButtonType.Standard,
         Alignment alignment = Alignment.Default,
         Alignment iconAlignment = Alignment.Left)
        {
            // Every button needs a label, an icon or both; the check sees only the arguments, not
            // later edits such as CreateDynamicStartButton setting Icon to null.
            if (label == null && icon == null) throw new InvalidOperationException("Creating a page button without either a label or an icon is not allowed");

            var vm = new ToolbarButtonViewModel()
            {
                ButtonType = type,
                Click = cmd,
                HorizontalAlignment = alignment,
                Label = label,
                Icon = icon,
                IconHorizontalAlignment = iconAlignment
            };
            return vm;
        }

        /// <summary>
        /// The label helpers differ only in font style: Button1 by default, ToolbarItemActiveCenter
        /// for the alternate, and ToolbarItemActionActiveRight for the bold one.
        /// </summary>
        protected LabelViewModel CreateButtonLabel(string text)
        {
            return CreateButtonLabel(text, SharedThemeManager.LightTheme.FontStyles.Button1);
        }

        protected LabelViewModel CreateAlternateButtonLabel(string text)
        {
            return CreateButtonLabel(text, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter);
        }

        protected LabelViewModel CreateBoldButtonLabel(string text)
        {
            return CreateButtonLabel(text, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight);
        }

        protected LabelViewModel CreateButtonLabel(string text, FontStyle style)
        {
            return new LabelViewModel
            {
                FontStyle = style,
                Text = text
            };
        }
    }

}
