/*
 * Runs the on-screen flow that installs one or two firmware update packages on hearing
 * instruments, and serves as the shared base for the states of a state machine. The constructor
 * takes the ordered packages from a persisted flow object. The current package index is written
 * back to that object and the cache is saved on every change, so progress is kept. Page builders
 * create the header, status and progress elements, and the text setters and progress display then
 * update them in place. Failures become event names ("Retry", "Restore", "Fail", "Abort",
 * "UserCancelled", "BluetoothFail" and others), which are passed to the state machine together
 * with this instance, under retry, restore and user-error counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Gandalf.ROS.Common;
using System.Threading.Tasks;
using Common.Statemachine.Model;
using Model;
using MvvmCross.Core.ViewModels;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS.RFU.States
{
	using Cloud;
	using global::Common;
	using MvvmCross;
	using Plugin.Geolocator.Abstractions;
	using Resources;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// Subclasses implement WriteCloudStatusToCloudAsync and override the virtual phase methods;
	/// this base holds the counters, the shared page elements and the mapping from failures to
	/// state machine events.
	/// </summary>
	public abstract class AbstractRfuInstallation : StateMachineInstance<AbstractRfuInstallation>
	{
		/// <summary>
		/// Selects the message set in CreateErrorElements: None lets RestoreFailed, Error and the
		/// package index decide, while BatteryFailure_6F forces the battery messages.
		/// </summary>
		private enum ErrorElementsType
		{
			None,
			BatteryFailure_6F
		}

		#region Private Fields
		private const string DebugPrefix = "#### AbstractRfuInstallation: ";
		private readonly AbstractRfuPageViewModel viewModel;
		private readonly StateMachine<AbstractRfuInstallation> model;
		/// <summary>
		/// Created once in the constructor and placed in every page layout, so side status, tint
		/// and progress carry across page reloads.
		/// </summary>
		private ConnectionProgressViewModel connectionProgressElement;
		/// <summary>
		/// These four message elements stay null until a page builder assigns them;
		/// UpdateElementText ignores a null element, so text set before a page is built is dropped.
		/// </summary>
		private MessagePageElementViewModel headerTitleElement;
		private MessagePageElementViewModel headerMessageElement;
		private MessagePageElementViewModel statusMessageElement;
		private MessagePageElementViewModel estimatedRemainingMessageElement;
		/// <summary>
		/// Snapshot of StateData.OrderedValues taken at construction; package order here defines
		/// what CurrentPackageIndex points at.
		/// </summary>
		private RemoteFirmwareUpdateInfo[] packages;
		private ReadyCheckListViewModel readyCheck;
		/// <summary>
		/// Only stored here by the Set*Status methods; sending it out is left to
		/// WriteCloudStatusToCloudAsync in subclasses.
		/// </summary>
		private RfuInstallationStatus cloudStatus;
		private Exception error;
		private int retryCount;
		private int restoreCount;
        #endregion

        public abstract Task WriteCloudStatusToCloudAsync();

        protected AbstractRfuInstallation(StateMachine<AbstractRfuInstallation> model, AbstractRfuPageViewModel viewModel, RfuFlow stateData)
		{
			// A missing flow is replaced by an empty one, which gives an empty package array and
			// no current package.
			this.StateData = stateData ?? new RfuFlow();

			if (viewModel == null)
				throw new ArgumentNullException("viewModel");

			if (model == null)
				throw new ArgumentNullException("model");

            this.viewModel = viewModel;
            this.model = model;

            DataDictionary = StateData.DataDictionary;
            packages = StateData.OrderedValues.ToArray();

			// HideErrors is false so the progress element can show error states on the failure
			// screens.
			connectionProgressElement = new ConnectionProgressViewModel(true)
			{
				HideErrors = false
			};

            // hide progress for sides that are not in the package
            if (!packages.Any(x => x.HearingInstrument.EarSide == Earside.Left))
                connectionProgressElement.ConnectionStatus.LeftDeviceProgressViewModel.Status = Gandalf.ViewModels.EntryFlow.Elements.ConnectionStatus.NotAvailable;

            // A side with no package is marked NotAvailable, so a right-only update shows the left
            // side as not available and only real targets show progress.
            if (!packages.Any(x => x.HearingInstrument.EarSide == Earside.Right))
                connectionProgressElement.ConnectionStatus.RightDeviceProgressViewModel.Status = Gandalf.ViewModels.EntryFlow.Elements.ConnectionStatus.NotAvailable;
        }


		public RemoteFirmwareUpdateInfo CurrentPackage
		{
			// Bounds-checked because the index comes from persisted flow data; any value outside
			// 0..Length-1 yields null instead of throwing.
			get { return (CurrentPackageIndex >= 0 && CurrentPackageIndex < packages.Length) ? packages[CurrentPackageIndex] : null; }
		}

        public RemoteFirmwareUpdateInfo NextPackage
        {
            // Null on the last package, which is what stops GoToNextPackage from moving past the
            // end.
            get { return (CurrentPackageIndex + 1 >= 0 && CurrentPackageIndex + 1 < packages.Length) ? packages[CurrentPackageIndex + 1] : null; }
        }

        public int CompletedPackageCount
        {
            // Packages before the current index count as done, so index 1 of 2 reports one
            // completed package.
            get { return CurrentPackageIndex; }
        }

		public string CurrentSideLabel
		{
			// Localized side label in lower case for use inside sentences; null when there is no
			// current package.
			get { return CurrentPackage == null ? null : (((CurrentPackage.HearingInstrument.EarSide == Earside.Left) ? Strings.ROSNewRSRDefineEarsideLabelLeft : Strings.ROSNewRSRDefineEarsideLabelRight).ToLower()); }
		}

        protected Dictionary<string, RemoteFirmwareUpdateInfo> DataDictionary { get; private set; }

		protected int CurrentPackageIndex
		{
			get { return StateData.CurrentPackageIndex; }
			// Each assignment saves the cache, so an interrupted flow can resume at the same
			// package.
			set
			{
                StateData.CurrentPackageIndex = value;
				ROSCacheHelper.RfuCache.Save();
			}
		}

		protected RfuInstallationStatus CloudStatus
		{
			get { return cloudStatus; }
			set { cloudStatus = value; }
		}

        protected AbstractRfuPageViewModel ViewModel
        {
			get { return viewModel; }
        }

		protected Exception Error
		{
			get { return error; }
			// Setting a FirmwareUpdateException with RollbackRequired latches
			// CriticalErrorHasOccurred; this setter never clears it, so a later non-critical error
			// keeps the latch set.
			set
			{
				error = value;
				bool crit = FirmwareUpdateError?.RollbackRequired ?? false;
				if (crit) CriticalErrorHasOccurred = true;
			}
		}

		protected bool CriticalErrorHasOccurred { get; set; }

		protected ConnectionProgressViewModel ConnectionProgressElement
        {
			get { return connectionProgressElement; }
        }

        protected MessagePageElementViewModel HeaderTitleElement
        {
			get { return headerTitleElement; }
            set { headerTitleElement = value; }
        }

		protected MessagePageElementViewModel HeaderMessageElement
        {
			get { return headerMessageElement; }
			set { headerMessageElement = value; }
        }

        protected StateMachine<AbstractRfuInstallation> Model
        {
			get { return model; }
        }

		/// <summary>
		/// Hands the event to the state machine together with this instance, so the transition acts
		/// on this object.
		/// </summary>
		protected void Evaluate(string eventName)
		{
			Model.Evaluate(this, eventName);
		}

		public MessagePageElementViewModel StatusMessageElement
        {
			get { return statusMessageElement; }
			set { statusMessageElement = value; }
        }

		public MessagePageElementViewModel EstimatedRemainingMessageElement
        {
			get { return estimatedRemainingMessageElement; }
			set { estimatedRemainingMessageElement = value; }
        }


		public int RetryCount
		{
			get { return retryCount; }
			set { retryCount = value; }
		}

		/// <summary>
		/// User errors are subtracted before the limit check: RetryCount 4 with UserErrorRetryCount
		/// 2 gives 2 &lt; 3, so retrying is still allowed. Once a restore has started, no further
		/// plain retries are allowed.
		/// </summary>
		protected bool CanRetry
		{
			get
			{
				bool result = !IsRestoreStarted && (RetryCount - UserErrorRetryCount) < MaxRetryCount;
				return result;
			}
		}

		/// <summary>
		/// The same offset rule applies to restores, but this check does not depend on
		/// IsRestoreStarted.
		/// </summary>
		protected bool CanRestore
		{
			get
			{
				bool result = (RestoreCount - UserErrorRetryCount) < MaxRestoreCount;
				return result;
			}
		}

		protected virtual int MaxRetryCount { get { return 3;} }

		public int RestoreCount
		{
			get { return restoreCount; }
			set { restoreCount = value; }
		}

		protected virtual int MaxRestoreCount { get { return 3; } }

		public bool RestoreFailed { get; set; }

		/// <summary>
		/// Seconds the failing page stays up in GeneralFailingAsync before the next attempt; the
		/// default 15 becomes a 15000 ms delay.
		/// </summary>
		public virtual int RetryWaitIntervalInSeconds { get { return 15; } }

		/// <summary>
		/// Number of failed ready checks after which the user is offered a cancel button.
		/// </summary>
		protected virtual int MaxUserErrorRetryCount { get { return 3; } }

		public int UserErrorRetryCount { get; set; }

		public bool ShowProgress
		{
			// Passes through to the shared progress element; DisplayProgress does nothing while
			// this is false.
			get { return ConnectionProgressElement.ConnectionStatus.DisplayProgress; }
			set { ConnectionProgressElement.ConnectionStatus.DisplayProgress = value; }
		}

		public FirmwareUpdateException FirmwareUpdateError
		{
			// Null when Error is null or of another exception type, which the error page and the
			// Error setter rely on.
			get { return Error as FirmwareUpdateException; }
		}

        protected RfuFlow StateData { get; set; }

		/// <summary>
		/// More than one package counts as binaural and selects plural texts; a single package
		/// selects the *Single variants.
		/// </summary>
		protected bool IsBinaural { get { return packages.Length > 1;} }

		protected bool IsRestoreStarted { get; set; }

		protected ReadyCheckListViewModel ReadyCheck
		{
			get { return readyCheck; }
			// Assigning the same instance is ignored so it is not disposed while in use; otherwise
			// the old check is disposed and the new one is subscribed for OK-state changes.
			set
			{
				if (ReferenceEquals(readyCheck, value))
					return;

				if (readyCheck != null)
				{
					readyCheck.Dispose();
				}

				readyCheck = value;

				if (value != null)
				{
					value.OkStateChanged += ReadyCheck_OkStateChanged;
				}
			}
		}

		public virtual void CreateInstallTipsUIElements()
		{
			ViewModel.Footer.ButtonList.Reload(CreateInstallTipsButtons());
			ViewModel.PageElements.Reload(CreateInstallTipsElements());
		}

        /// <summary>
        /// Both sides start as Connecting, and SetConnectionStatus tints only the current package's
        /// side. The footer is cleared so no buttons are offered during installation.
        /// </summary>
        public virtual void CreateInstallUIElements()
        {
            SetConnectionStatus(HearingInstrumentState.Connecting, HearingInstrumentState.Connecting);

            ShowProgress = true;

            ViewModel.Footer.ButtonList.Clear();
            ViewModel.PageElements.Reload(CreateInstallationElements());
        }

        /// <summary>
        /// The current side shows Paired and the other shows Connecting. The layout is rebuilt so
        /// that the header and status fields point at fresh elements that ShowFailing can write to.
        /// </summary>
        public virtual void CreateFailingUIElements()
        {
            SetConnectionStatus(HearingInstrumentState.Paired, HearingInstrumentState.Connecting);
            ShowProgress = false;

        	ViewModel.PageElements.Reload(new PageElementViewModel[]
        	{
				CreateHeaderTopSpace(),
                (headerTitleElement = MessagePageElementViewModel.CreateCaptionHeaderWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdatePleaseWait)),
                (headerMessageElement = MessagePageElementViewModel.CreateHeaderMessageWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdateNextStep)),
                ConnectionProgressElement,
				new DividerPageElementViewModel{ Height = 90, BackgroundColor = SharedThemeManager.LightTheme.Background },
				(statusMessageElement = MessagePageElementViewModel.CreateDefaultCenteredWithText("")),
				new DividerPageElementViewModel{ Height = 8, BackgroundColor = SharedThemeManager.LightTheme.Background },
				(estimatedRemainingMessageElement = MessagePageElementViewModel.CreateDefaultCenteredWithText(""))
			});
        }

		/// <summary>
		/// The close button first raises "Close" on the state machine and then runs the view
		/// model's own close command.
		/// </summary>
		public void ShowCloseButton()
		{
			ViewModel.Footer.ButtonList.Reload(new[] { CreateCloseButton("Close") });
		}

		public void SetNotStartedState()
		{
			CloudStatus = RfuInstallationStatus.NotStarted;
		}

		public void SetInProgressStatus()
		{
			CloudStatus = RfuInstallationStatus.InProgress;
		}

		public void SetFailingStatus()
		{
			CloudStatus = RfuInstallationStatus.Failing;
		}

		public void SetSucceededStatus()
		{
			CloudStatus = RfuInstallationStatus.Succeeded;
		}

		/// <summary>
		/// Reports Failed when RestoreFailed is set (user cancellation also sets it), and Recovered
		/// otherwise.
		/// </summary>
		public void SetFailedStatus()
		{
			CloudStatus = RestoreFailed ? RfuInstallationStatus.Failed : RfuInstallationStatus.Recovered;
		}

        /// <summary>
        /// Does nothing on the last package; each advance also saves the cache through the
        /// CurrentPackageIndex setter.
        /// </summary>
        public void GoToNextPackage()
        {
			if (NextPackage != null)
				CurrentPackageIndex += 1;
        }

        public void ClearInstallationStatus()
        {
            SetStatusText(string.Empty);
            SetEstimatedTimeRemainingText(string.Empty);
        }

        /// <summary>
        /// Has no await, so it runs synchronously; the flow id lets the success page find the same
        /// flow.
        /// </summary>
        public virtual async Task ShowSuccessAsync()
        {
            NavigationHelper.ShowViewModel<RfuSuccessViewModel>(new Gandalf.ROS.Common.PageViewModelInitArguments { FlowId = StateData.Id });
        }

        public virtual async Task ShowFailureAsync()
        {
			// Progress is hidden and the page is replaced by the error layout, whose messages
			// CreateErrorElements picks from the current error state.
			SetConnectionStatus(HearingInstrumentState.Paired, HearingInstrumentState.Connecting);
			ShowProgress = false;
            ShowCloseButton();
			ViewModel.PageElements.Reload(CreateErrorElements());
        }

		/// <summary>
		/// Sets Success to true along with the icon; the first-package failure branch of
		/// CreateErrorElements sets it back to false after using this method.
		/// </summary>
		protected void UpdateCenterIcon(IconViewModel icon)
		{
			connectionProgressElement.ConnectionStatus.EnableCheckMark = true;
			connectionProgressElement.ConnectionStatus.Success = true;
			connectionProgressElement.ConnectionStatus.CheckMark = icon;
		}

        public virtual async Task ShowInstallTipsForCurrentPackage()
        {
        }

        /// <summary>
        /// The three phase methods only set step texts 1 to 3 with the side label; they need
        /// CreateInstallUIElements to have built the status element first.
        /// </summary>
        public virtual async Task PrepareAsync()
        {
            SetStatusText(string.Format(Strings.RFUInstallationStatusTitle1, CurrentSideLabel));
        }

        public virtual async Task WriteAsync()
		{
            SetStatusText(String.Format(Strings.RFUInstallationStatusTitle2, CurrentSideLabel));
		}

        public virtual async Task FinishInstallationAsync()
        {
            SetStatusText(String.Format(Strings.RFUInstallationStatusTitle3, CurrentSideLabel));
        }

        /// <summary>
        /// Writes into the header elements of whatever page is current; nothing changes if no page
        /// has been built.
        /// </summary>
        public virtual async Task PrepareRollbackAsync()
        {
			SetHeaderText(Strings.RFUInstallationFailedTitle);
			SetHeaderMessage(Strings.RFUInstallationFailedWithAttemptToRestoreBody);
        }

		/// <summary>
		/// Decides the next event. With the defaults and no user errors, calls with RetryCount 0, 1
		/// and 2 raise "Retry" and count up to 3. After that, a critical error starts the restore
		/// (the first "Restore" is not counted) and later calls count up to RestoreCount 3. A
		/// non-critical error raises "Fail". When retry and restore are both exhausted, only the
		/// buttons are cleared and no event is raised.
		/// </summary>
		public virtual void PerformRetry(bool increaseCount)
		{
			// Buttons are cleared first so nothing can be pressed again while the state machine
			// moves on.
			ViewModel.Buttons.Clear();

			if (!CanRetry)
			{
				if (CanRestore)
				{
					if (CriticalErrorHasOccurred)
					{
						if (!IsRestoreStarted)
						{
							IsRestoreStarted = true;
							// Resetting here stops user errors counted during the retry phase from
							// raising the restore allowance in CanRestore.
							UserErrorRetryCount = 0;
						}
						else
						{
							if (increaseCount)
								RestoreCount += 1;
						}

						Model.Evaluate(this, "Restore");
					}
					else
					{
						Model.Evaluate(this, "Fail");
					}
				}
			}
			else
			{
				// The ready-check callback passes false, so a Bluetooth problem fixed by the user
				// retries without using up an attempt.
				if (increaseCount)
					RetryCount += 1;

				Model.Evaluate(this, "Retry");
			}
		}

		public virtual void ShowFailing()
		{
			SetHeaderText(Strings.RFUInstallationFailedTitle);
			SetHeaderMessage(Strings.RFUInstallationFailedFallback);
		}

	    public void CleanupBluetoothFailing()
	    {
	        // Assigning null disposes the current check through the ReadyCheck setter.
	        ReadyCheck = null;
	    }

		public virtual void BluetoothFailingAsync()
		{
			// The check builds its UI into the footer and page elements, and its OK callback
			// retries without counting. AllowDisconnected lets it run while the instrument is
			// disconnected.
			ReadyCheck = new ReadyCheckListViewModel(ViewModel.Footer, () =>
			{
				PerformRetry(false);

			}, ViewModel.PageElements)
	            { AllowDisconnected = true };

#pragma warning disable 4014
            // Not awaited, so the check refreshes in the background and this method returns at
            // once.
            ReadyCheck.Refresh();
#pragma warning restore 4014
		}

	    private void ReadyCheck_OkStateChanged(object sender, EventArgs e)
		{
			var chk = sender as ReadyCheckListViewModel;

			if (chk == null)
				return;

			// Every OK-state change that is not all-OK counts as one user error toward
			// MaxUserErrorRetryCount.
			if (!chk.IsAllOk)
			{
				UserErrorRetryCount += 1;
			}

			AddCancelToCheckIfAllowed(chk);
		}

		private void AddCancelToCheckIfAllowed(ReadyCheckListViewModel chk)
		{
			// The null check adds the cancel command only once, however many further failures
			// follow.
			if (UserErrorRetryCount >= MaxUserErrorRetryCount && chk.CancelButtonCommand == null)
			{
				chk.CancelButtonCommand = new MvxCommand(() => ShowCancelDialog());
			}
		}

		/// <summary>
		/// The confirm and decline buttons only set the captured flag; cancellation runs in the
		/// close handler, and only if confirm was the last choice.
		/// </summary>
		private void ShowCancelDialog()
		{
			var cancel = false;

			Action<DialogViewModel> dialogClosed = dlg =>
			{
				if (cancel)
				{
					PerformUserCancellation();
				}
			};

			var confirm = new MvxCommand(() =>
			{
				cancel = true;
			});

			var decline = new MvxCommand(() =>
			{
				cancel = false;
			});

			var buttons = new List<DialogButtonViewModel>
			{
				DialogViewModelInitArguments.CreateDefaultButton(Strings.RFXInstallationErrorAbortNotificationConfirmButtonText, confirm),
				DialogViewModelInitArguments.CreateBoldButton(Strings.RFXInstallationErrorAbortNotificationDeclineButtonText, decline)
			};

            ErrorDisplayHelper errorDisplayHelper = new ErrorDisplayHelper();

			DialogViewModel.ShowDialog(
				Strings.RFXInstallationErrorAbortNotificationTitle,
				errorDisplayHelper.CancelRfuInstallationMessage,
				buttons,
				orientation: GNOrientation.Horizontal,
				completionHandler: dialogClosed);
		}

        /// <summary>
        /// Setting RestoreFailed makes SetFailedStatus report Failed and makes the error page show
        /// the contact texts.
        /// </summary>
        protected void PerformUserCancellation()
        {
			ViewModel.Buttons.Clear();
            RestoreFailed = true;
            Model.Evaluate(this, "UserCancelled");
        }

        #region ToolbarButtons
        /// <summary>
        /// Any alignment other than Left or Right gets the centered font style.
        /// </summary>
        protected ToolbarButtonViewModel CreateStandardButton(PageButtonCommand cmd, string text, Alignment alignment)
        {
            FontStyle style;
            switch (alignment)
            {
                case Alignment.Left:
                    style = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveLeft;
                    break;

                case Alignment.Right:
                    style = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveRight;
                    break;

                default:
                    style = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter;
                    break;
            }

            var label = new LabelViewModel
            {
                FontStyle = style,
                Text = text
            };

            var button = new ToolbarButtonViewModel
            {
                ButtonType = ToolbarButtonType.Standard,
                Click = cmd,
                HorizontalAlignment = alignment,
                Label = label
            };

            return (ToolbarButtonViewModel)button;
        }

        /// <summary>
        /// Always right-aligned with a close icon; the caller supplies the command.
        /// </summary>
        protected ToolbarButtonViewModel CreateCancelButton(PageButtonCommand cmd)
        {
            var icon = new IconViewModel
            {
                IconName = "icon_close_m",
                NormalColor = SharedThemeManager.LightTheme.Element
            };

            var button = new ToolbarButtonViewModel
            {
                ButtonType = ToolbarButtonType.Cancel,
                Click = cmd,
                HorizontalAlignment = Alignment.Right,
                Icon = icon
            };

            return button;
        }
        #endregion

		#region Certificate fail handling and retry handling
		/// <summary>
		/// Certificate failures follow the same wait-and-retry path as general failures.
		/// </summary>
		public virtual async Task CertificateFailingAsync()
		{
			await GeneralFailingAsync();
		}

		public virtual async Task GeneralFailingAsync()
		{
			// The short delay runs before anything is shown; the failing page then stays up for
			// RetryWaitIntervalInSeconds before PerformRetry(true) counts the next attempt.
			await Task.Delay(200);
			if (CanRetry || CanRestore)
			{
				{
					CreateFailingUIElements();
					ShowFailing();
					await Task.Delay(RetryWaitIntervalInSeconds * 1000);
				}
				PerformRetry(true);
			}
			else
				Model.Evaluate(this, "Fail");
		}

        /// <summary>
        /// Clears all three counters but leaves IsRestoreStarted and CriticalErrorHasOccurred as
        /// they are.
        /// </summary>
        public virtual void ResetRetryCount()
        {
            RetryCount = 0;
            UserErrorRetryCount = 0;
            RestoreCount = 0;
        }
		#endregion

		#region Battery Fail handling and retry

		/// <summary>
		/// With no retries left, "Abort" is raised 200 ms later from an async lambda that is not
		/// awaited. Otherwise a replace-batteries dialog is shown. Its button does nothing itself;
		/// closing the dialog waits 5 s and then makes a counted retry.
		/// </summary>
		public virtual void HandleBatteryFailure()
		{
			if (!CanRetry)
			{
				Action restoreAction = async () =>
				{
					await Task.Delay(200);

					Model.Evaluate(this, "Abort");
				};

				restoreAction();
			}
			else
			{
				ShowProgress = false;

				Action<DialogViewModel> dialogClosed = async dlg =>
				{
					await Task.Delay(5000);
					PerformRetry(true);
				};

				var retry = new MvxCommand(() =>
				{
					// do nothing
				});

				var buttons = new List<DialogButtonViewModel>
				{
					DialogViewModelInitArguments.CreateBoldButton(Strings.RemoteOptimizationRFXInstallationRetryButtonText, retry)
				};

				DialogViewModel.ShowDialog(
					IsBinaural ? Strings.RFUInstallationNotificationReplaceBatteriesTitle :
								 Strings.RFUInstallationNotificationReplaceBatteriesTitleSingle,
					IsBinaural ? Strings.RFUInstallationNotificationReplaceBatteriesBody :
								 Strings.RFUInstallationNotificationReplaceBatteriesBodySingle,
					buttons,
					orientation: GNOrientation.Horizontal,
					completionHandler: dialogClosed);
			}
		}

		public void SetAbortedStatus()
		{
			CloudStatus = RfuInstallationStatus.Aborted;
		}

		public void ShowAbortedBattery()
		{
			// Forces the battery messages, whatever Error holds.
			var items = CreateErrorElements(ErrorElementsType.BatteryFailure_6F);
			ShowProgress = false;
			ViewModel.PageElements.Reload(items);
		}
		#endregion Battery Fail handling and retry

		#region Display text handling
		/// <summary>
		/// The four text setters are silently ignored until the matching element has been built by
		/// a page layout.
		/// </summary>
		protected void SetHeaderText(string text)
		{
			UpdateElementText(HeaderTitleElement, text);
		}


		protected void SetHeaderMessage(string text)
		{
			UpdateElementText(HeaderMessageElement, text);
		}

		protected void SetStatusText(string text)
		{
			UpdateElementText(StatusMessageElement, text);
		}

		protected void SetEstimatedTimeRemainingText(string text)
		{
			UpdateElementText(EstimatedRemainingMessageElement, text);
		}


		/// <summary>
		/// Whole minutes are rounded down: 150 s gives (150 - 30) / 60 = 2 and the plural text; 75
		/// s gives the singular text; 30 s or a negative value gives the less-than-a-minute text.
		/// </summary>
		protected void DisplayProgress(int progress, int estimatedRemainingSeconds = 0)
		{
			if (!ShowProgress)
				return;

			var conn = ConnectionProgressElement.ConnectionStatus;
			conn.Progress = progress;
			RosStylingHelper.UpdateStatusText(conn);

			var minutes = (estimatedRemainingSeconds - (estimatedRemainingSeconds % 60)) / 60;

			if (estimatedRemainingSeconds < 60)
			{
				SetEstimatedTimeRemainingText(Strings.RFUInstallationTimeRemainingSingularLessThan);
			}
			else if (estimatedRemainingSeconds < 90)
			{
				SetEstimatedTimeRemainingText(Strings.RFUInstallationTimeRemainingSingular);
			}
			else
			{
				SetEstimatedTimeRemainingText(String.Format(Strings.RFUInstallationTimeRemainingPlural, minutes));
			}
		}

		/// <summary>
		/// Thin strip in the title background color; IndentationLevel -1 is set on it.
		/// </summary>
		protected static PageElementViewModel CreateHeaderTopSpace()
        {
            return new DividerPageElementViewModel()
            {
				BackgroundColor = RosStylingHelper.MessageTitleBackgroundColor,
				Height = 8F,
				IndentationLevel = -1,
            };
        }

		/// <summary>
		/// The state machine event is raised before the original close command, so the transition
		/// happens even if that command navigates away.
		/// </summary>
		protected ToolbarButtonViewModel CreateCloseButton(string eventName)
        {
			ToolbarButtonViewModel result = ViewModel.CreateCloseButton();

            var cmd = result.Click;
            result.Click = new SimplePageButtonCommand(obj =>
            {
                Model.Evaluate(this, eventName);

                if (cmd != null)
                    cmd.Execute();
            }, vm => true);

            return result;
        }

		/// <summary>
		/// Bluetooth-off and disconnected both map to "BluetoothFail"; certificate and
		/// wrong-package errors map to "CertificateFail"; any other status maps to "Fail".
		/// </summary>
		public string GetEventNameFromException(FirmwareUpdateException fwEx)
		{
			switch (fwEx.IdleStatus)
			{
				case FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedBluetoothOff:
				case FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedHIDisconnected:
					return "BluetoothFail";
				case FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedCertificateError:
				case FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedWrongRFUPackage:
					return "CertificateFail";
				case FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedToPrepareUpdateBattery:
					return "BatteryFail";
				default:
					return "Fail";
			}
		}
		#endregion

		#region Helper Methods
		private void UpdateElementText(MessagePageElementViewModel element, string text)
		{
		    if (element == null)
		        return;

			// The label is written back through the Message setter rather than only being changed
			// in place.
			var label = element.Message;
			label.Text = text;
			element.Message = label;
		}

        /// <summary>
        /// Same layout as the failing page; as a side effect it sets all four message element
        /// fields.
        /// </summary>
        private PageElementViewModel[] CreateInstallationElements()
        {
			return new PageElementViewModel[]
			{
				CreateHeaderTopSpace(),
				(headerTitleElement = MessagePageElementViewModel.CreateCaptionHeaderWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdatePleaseWait)),
				(headerMessageElement = MessagePageElementViewModel.CreateHeaderMessageWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdateNextStep)),
				ConnectionProgressElement,
				new DividerPageElementViewModel{ Height = 90, BackgroundColor = SharedThemeManager.LightTheme.Background },
				(statusMessageElement = MessagePageElementViewModel.CreateDefaultCenteredWithText("")),
				new DividerPageElementViewModel{ Height = 8, BackgroundColor = SharedThemeManager.LightTheme.Background },
				(estimatedRemainingMessageElement = MessagePageElementViewModel.CreateDefaultCenteredWithText(""))
			};
        }


        /// <summary>
        /// Needs a current package. The "left succeeded" header appears only when
        /// RecoveryStartIndex &lt;= 0, the side is not left, and it is not the first package being
        /// right. So package 1 (right) of a fresh two-side run gets it, while a right-only run or a
        /// recovery start shows the prepare title.
        /// </summary>
        private PageElementViewModel[] CreateInstallTipsElements()
        {
            string headerText = null;
			if (!(StateData.RecoveryStartIndex <= 0 && CurrentPackage.HearingInstrument.EarSide != Earside.Left) || (CurrentPackageIndex == 0 && CurrentPackage.HearingInstrument.EarSide == Earside.Right))
				headerText = Strings.RFUInstallationTitlePrepare;
			else
				headerText = Strings.RFUInstallationLeftSucceeded;

			return new PageElementViewModel[]
			{
				CreateHeaderTopSpace(),
                (headerTitleElement = MessagePageElementViewModel.CreateCaptionHeaderWithText(headerText)),
                (headerMessageElement = MessagePageElementViewModel.CreateHeaderMessageWithText( 
                    (CurrentPackage.HearingInstrument.EarSide == Earside.Left) ? Strings.RFUInstallationBodyPrepare : Strings.RFUInstallationTitleRightInstall )),
				new DividerPageElementViewModel{ Height = 14, BackgroundColor = SharedThemeManager.LightTheme.Background },
				MessagePageElementViewModel.CreateDefaultCenteredWithText(String.Format(Strings.EntryflowPrepareRebootTitle, CurrentSideLabel)),
				ImagePageElementViewModel.CreateWithImage("place_near_mobile", null, ViewContentMode.Center),
				new DividerPageElementViewModel{ Height = 5, BackgroundColor = SharedThemeManager.LightTheme.Background, IndentationLevel = -1 },
				MessagePageElementViewModel.CreateDefaultCenteredWithText(Strings.ROSInstallNewFittingPlaceFreshBatteriesSingle).Bolded()
			};
        }

		/// <summary>
		/// The install button raises "ShowingInstallTipsCompleted"; cancel is offered only before
		/// the first package, so it is missing once a package has been done.
		/// </summary>
		private IEnumerable<ToolbarButtonViewModel> CreateInstallTipsButtons()
		{
			yield return new ToolbarButtonViewModel
			{
				ButtonType = ToolbarButtonType.Standard,
				Click = new SimplePageButtonCommand((vm) => Model.Evaluate(this, "ShowingInstallTipsCompleted"),
													vm => true),
				HorizontalAlignment = Alignment.Center,
				Label = new LabelViewModel
				{
					FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter,
					Text = Strings.RemoteOptimizationRFXInstallationButtonInstall
				}
			};

			if (CurrentPackageIndex == 0)
			{
				yield return ViewModel.CreateCancelButton();
			}
		}

        /// <summary>
        /// Branches are checked in order: RestoreFailed, then battery (forced, or a non-critical
        /// error with the battery status), then certificate error, then an earlier package already
        /// done, else a first-package failure. Each branch sets the error icon in the center as a
        /// side effect.
        /// </summary>
        private PageElementViewModel[] CreateErrorElements(ErrorElementsType type = ErrorElementsType.None)
        {
            string title = Strings.RFUInstallationFailedTitle;
			UpdateCenterIcon(CreateErrorIcon());

			string message1;
			string message2;
			string message3;

			// all restore and retry attempts have been exhausted.
			if (RestoreFailed)
			{
				message1 = string.Format(Strings.RFUInstallationFailedText2, CurrentSideLabel);
				message2 = Strings.RFUUltimateErrorContactHCPLabel;
				message3 = IsBinaural ? Strings.RFUInstructionsHCPContact : Strings.RFUInstructionsHCPContactSingle;
			}
			else if (type == ErrorElementsType.BatteryFailure_6F || 
					!CriticalErrorHasOccurred && Error != null && FirmwareUpdateError != null 
						&& FirmwareUpdateError.IdleStatus == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedToPrepareUpdateBattery)
			{
				message1 = Strings.RFUInstallationResumeUnsuccessfulBody1;
				message2 = IsBinaural ? Strings.RFUInstallationErrorRestartHA : Strings.RFUInstallationErrorRestartHASingle;
				message3 = IsBinaural ? Strings.RFUInstallationErrorAllNormalText : Strings.RFUInstallationErrorAllNormalTextSingle;			
			}
			else if (Error != null && FirmwareUpdateError != null 
						&& FirmwareUpdateError.IdleStatus == FirmwareUpdateManagerFirmwareUpdateIdleStatus.FailedCertificateError)
			{
				message1 = Strings.RFUInstallationFailedText;
				message2 = Strings.CompatibilityHeader2;
				message3 = IsBinaural ? Strings.RFUInstallationFailedGN : Strings.RFUInstallationFailedGNSingle;
			}
			else if (CurrentPackageIndex > 0)
			{
				message1 = Strings.RFUInstructionsOldVersionErrorText;
				message2 = Strings.RFUUltimateErrorContactHCPLabel;
				message3 = IsBinaural ? Strings.RFUInstructionsHCPContact : Strings.RFUInstructionsHCPContactSingle;
			}
			else
			{
				message1 = Strings.RFUInstallationFailedText;
				message2 = Strings.CompatibilityHeader2;
				message3 = IsBinaural ? Strings.RFUInstallationFailedWithSuccessfulRollbackBodyText : Strings.RFUInstallationFailedWithSuccessfulRollbackBodyTextSingle;

				// Both sides are reset to Connecting without the brand tint, and Success is
				// cleared after UpdateCenterIcon set it.
				SetConnectionStatus(HearingInstrumentState.Connecting, HearingInstrumentState.Connecting, false);
				connectionProgressElement.ConnectionStatus.Success = false;
			}

			return new PageElementViewModel[]
			{
				CreateHeaderTopSpace(),
				(headerTitleElement = MessagePageElementViewModel.CreateCaptionHeaderWithText(title)),
				(headerMessageElement = MessagePageElementViewModel.CreateHeaderMessageWithText(message1)),
				connectionProgressElement,
				new DividerPageElementViewModel{ Height = 8, BackgroundColor = SharedThemeManager.LightTheme.Background, IndentationLevel = -1 },
				CreateHeaderTopSpace(),
				MessagePageElementViewModel.CreateCaptionHeaderWithText(message2),
				MessagePageElementViewModel.CreateHeaderMessageWithText(message3)
			};
        }

		/// <summary>
		/// With ConditionalAttribute, calls are removed from builds that lack the DEBUG symbol; the
		/// body is empty either way.
		/// </summary>
		[Conditional("DEBUG")]
		protected void PrintMethodName(string prefix, string suffix, [CallerMemberName] string methodName = "<null>")
		{
		}

		/// <summary>
		/// Only the package at CurrentPackageIndex gets activeState and the optional brand tint;
		/// every other package gets otherState with no color. Earside is mapped to the matching
		/// HearingInstrumentSide.
		/// </summary>
		protected void SetConnectionStatus(HearingInstrumentState activeState, HearingInstrumentState otherState, bool tintCurrent = true)
		{
			PelnoDor? bgColor = null;
			if (tintCurrent)
				bgColor = SharedThemeManager.LightTheme.Brand;
			
			for (var i = 0; i < packages.Length; i++)
			{
				var pkg = packages[i];

				if (i == CurrentPackageIndex)
				{
					connectionProgressElement.UpdateDisplay((pkg.HearingInstrument.EarSide == Earside.Left) ? HearingInstrumentSide.Left : HearingInstrumentSide.Right, activeState, bgColor);
				}
				else
				{
					connectionProgressElement.UpdateDisplay((pkg.HearingInstrument.EarSide == Earside.Left) ? HearingInstrumentSide.Left : HearingInstrumentSide.Right, otherState);
				}
			}
		}

		protected static IconViewModel CreateSuccessIcon()
		{
			var icon = new IconViewModel
			{
				IconName = "con_middle_person_check",
				NormalColor = SharedThemeManager.LightTheme.Success
			};
			return icon;
		}

		protected static IconViewModel CreateErrorIcon()
		{
			var icon = new IconViewModel
			{
				IconName = "con_middle_fail",
				NormalColor = SharedThemeManager.LightTheme.Alert
			};
			return icon;
		}

		#endregion Helper Methods
	}
}
