/*
 * Runs a three-step readiness checklist: Bluetooth, hearing instrument connection or battery, and
 * phone battery. Each result is a nullable bool where null means not yet checked. Every assignment
 * is mirrored into a radio button state and announced through OkStateChanged. Refresh resets all
 * three, then checks them in order with pauses and stops at the first failure. BLE and battery
 * service events also update their own checks between refreshes. A reconnect dialog can rerun
 * Refresh or call the cancellation handler, and Dispose detaches from the singleton services.
 */
using Gandalf.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.EntryFlow.Elements;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using BLE;
using Model;
using Common;

namespace Gandalf.ViewModels
{
	/// <summary>
	/// In demo mode the Bluetooth and phone battery checks read these values instead of real device
	/// state; all default to passing.
	/// </summary>
	public class ReadyCheckDemoModeResults
	{
		public bool IsBluetoothOK { get; set; } = true;
		public bool IsHIBatteryOK { get; set; } = true;
		public bool IsMobileBatteryOK { get; set; } = true;
	}

    public class ReadyCheckViewModel : MvxViewModel, IDisposable
    {
		/// <summary>
		/// A percentage threshold. A phone at 24 that is discharging fails, while a phone at 24
		/// that is charging passes.
		/// </summary>
		public const float MinimumMobileDeviceBatteryLevel = 25;
		/// <summary>
		/// A pause in milliseconds before each step. A Refresh where every check passes waits four
		/// times, 6000 ms in all.
		/// </summary>
		const int RefreshIntervalDelay = 1500;

        const string DebugPrefix = "#### ReadyCheckViewModel: ";

        /// <summary>
        /// Raised on every check assignment and once more when each Refresh ends.
        /// </summary>
        public event EventHandler OkStateChanged;

        void OnOkStateChanged()
        {
            OkStateChanged.Raise(this, EventArgs.Empty);
        }

		PelnoDor titleBackgroundColor;

		LabelViewModel title;

		ReadyCheckRadioButtonViewModel bluetoothCheck;

		ReadyCheckRadioButtonViewModel hiBatteryCheck;

		ReadyCheckRadioButtonViewModel mobileBatteryCheck;
		
		/// <summary>
		/// Null shows the row as Undefined. The setter also updates the radio row and raises
		/// OkStateChanged.
		/// </summary>
		bool? isBluetoothOK = null;
		public bool? IsBluetoothOK
		{
			get { return isBluetoothOK; }
			private set
			{
				isBluetoothOK = value;
				RaisePropertyChanged(() => IsBluetoothOK);

				SetRadioState(value, BluetoothCheck);
			}
		}

		bool? isHIBatteryOK = null;
		public bool? IsHIBatteryOK
		{
			get { return isHIBatteryOK; }
			private set
			{
				isHIBatteryOK = value;
				RaisePropertyChanged(() => IsHIBatteryOK);

				SetRadioState(value, HIBatteryCheck);
			}
		}

		bool? isMobileBatteryOK = null;
		public bool? IsMobileBatteryOK
		{
			get { return isMobileBatteryOK; }
			private set
			{
				isMobileBatteryOK = value;
				RaisePropertyChanged(() => IsMobileBatteryOK);

				SetRadioState(value, MobileBatteryCheck);
			}
		}

		/// <summary>
		/// Set when instruments are not fully connected or one is found in DFU mode; cleared at the
		/// start of each Refresh.
		/// </summary>
		public bool IsReconnectNeeded { get; private set; } = false;
		/// <summary>
		/// When true, the hearing instrument check opens the reconnect dialog itself.
		/// </summary>
		public bool AutoShowReconnectDialog { get; set; } = false;

		/// <summary>
		/// Null counts as not OK, so this stays false while any check is pending or skipped.
		/// </summary>
		public bool IsAllOk
		{
			get
			{
				return (IsBluetoothOK == true && IsHIBatteryOK == true && IsMobileBatteryOK == true);
			}
		}

		/// <summary>
		/// After Refresh stops early, the checks after the failing one remain null, so this reports
		/// false.
		/// </summary>
		public bool AreAllChecksPerformed
		{
			get
			{
				return (IsBluetoothOK.HasValue && IsHIBatteryOK.HasValue && IsMobileBatteryOK.HasValue);
			}
		}
		
		IBLEManager bleManager;

        IHearingModel hearingModel;

		/// <summary>
		/// Resolved in the field initializer, before the constructor body runs. Dispose sets it to
		/// null.
		/// </summary>
		IBatteryStatusService batteryStatusService = Mvx.GetSingleton<IBatteryStatusService>();

		ReadyCheckDemoModeResults demoModeResults;

		readonly Action cancellationHandler;

		public ReadyCheckViewModel(Action cancellationHandler = null):this(null, cancellationHandler)
		{
		}

        public ReadyCheckViewModel(ReadyCheckDemoModeResults demoModeResults, Action cancellationHandler)
        {
			this.cancellationHandler = cancellationHandler;

			// Passing null gives the default all-passing demo results.
			this.demoModeResults = demoModeResults ?? new ReadyCheckDemoModeResults();

			bleManager = Mvx.GetSingleton<IBLEManager>();
			// Detached again in Dispose. Because it is subscribed before the check rows exist, an
			// early event reaches SetRadioState with a null model.
			bleManager.OnStateChanged += OnBLEStateChanged;

            hearingModel = Mvx.GetSingleton<IHearingModel>();

			batteryStatusService.BatteryChanged += BatteryStatusService_BatteryChanged;

			var theme = SharedThemeManager.LightTheme;

			TitleBackgroundColor = theme.BackgroundDialog;

			Title = new LabelViewModel 
			{
				Text = Resources.Strings.EntryflowPrepareChecklistTitle,
				FontStyle = theme.FontStyles.BodyLeft
			};

			BluetoothCheck = new ReadyCheckRadioButtonViewModel
			{
				Text = new LabelViewModel
				{
					Text = Resources.Strings.EntryflowPrepareChecklistItem1,
					FontStyle = theme.FontStyles.BodyLeft
				}
			};

			HIBatteryCheck = new ReadyCheckRadioButtonViewModel
			{
				Text = new LabelViewModel
				{
					Text = Resources.Strings.EntryflowPrepareChecklistItem2,
					FontStyle = theme.FontStyles.BodyLeft
				}
			};

			MobileBatteryCheck = new ReadyCheckRadioButtonViewModel
			{
				Text = new LabelViewModel
				{
					Text = Resources.Strings.EntryflowPrepareChecklistItem3,
					FontStyle = theme.FontStyles.BodyLeft
				}
			};
		}
		
		/// <summary>
		/// A null model returns early without raising OkStateChanged. Otherwise null maps to
		/// Undefined, true to Selected and false to Unselected.
		/// </summary>
		void SetRadioState(bool? value, ReadyCheckRadioButtonViewModel model)
		{
			if (model == null)
			    return;

			if (!value.HasValue)
				model.State = RadioButtonElementViewModel.RadioButtonState.Undefined;
			else
				model.State = value == true ? RadioButtonElementViewModel.RadioButtonState.Selected : RadioButtonElementViewModel.RadioButtonState.Unselected;

			OnOkStateChanged();
		}

		void UpdateBluetoothEnabledState(BLEState state)
		{
			// Demo mode ignores the BLE state entirely.
			if (hearingModel.DemoMode)
				IsBluetoothOK = demoModeResults.IsBluetoothOK;
			else
				IsBluetoothOK = (state == BLEState.PoweredOn);
		}

        /// <summary>
        /// In demo mode this fails if any instrument reports a low battery. With AllowDisconnected
        /// it only checks firmware mode: any paired instrument in DFU mode fails and needs a
        /// reconnect, and batteries are not read. Otherwise the system must be fully connected, and
        /// every connected instrument's level must be sufficient.
        /// </summary>
        async Task UpdateHearingAidChargedLevelState()
        {
            if (hearingModel.DemoMode)
            {
                IsHIBatteryOK = !hearingModel.CurrentHearingSystem.AnyLowBatteries();
                return;
            }

            if (this.AllowDisconnected)
			{
				var fwMgr = Mvx.GetSingleton<IFirmwareUpdateManager>();
                // Looping over an array copy means the awaits inside do not enumerate the
                // paired-instrument collection itself.
                foreach (var hi in hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().ToArray())
				{
					var mode = await fwMgr.GetFirmwareUpdateHIModeAsync(hi.Info.HIID, true);

					if (mode == FirmwareUpdateManagerHIMode.HIFoundInDFUMode)
					{
						IsHIBatteryOK = false;
						IsReconnectNeeded = true;
						if (AutoShowReconnectDialog)
						    AskUserToReconnectHIs();
						
						return;
					}
				}

				IsHIBatteryOK = true;
			}
			else
			{
                if (hearingModel.CurrentHearingSystem.HearingSystemFullyConnected())
				{
                    foreach (var hi in hearingModel.CurrentHearingSystem.GetConnectedHearingInstruments())
					{
						var battery = GetBatteryLevel(hi);
						// The first insufficient instrument fails the check and ends the method.
						var isOk = HIBatteryLevelIsSufficient(battery);
						if (!isOk)
						{
							IsHIBatteryOK = false;
							return;
						}
					}

					IsHIBatteryOK = true;
				}
				else
				{
					IsReconnectNeeded = true;
					IsHIBatteryOK = false;

					if (AutoShowReconnectDialog)
						AskUserToReconnectHIs();
				}
			}
		}

		/// <summary>
		/// Only NotUsed and Full pass; Half, Empty and NotConnected fail.
		/// </summary>
		bool HIBatteryLevelIsSufficient(BatteryLevel level)
		{
			return level == BatteryLevel.NotUsed || level == BatteryLevel.Full;
		}

		int reconnectDialogCount = 0;
		const int ReconnectCancelAvailableCount = 3;

		public void AskUserToReconnectHIs(Action completion = null)
		{
			// This counter only ever goes up, so the Cancel button appears only on the call where
			// it equals ReconnectCancelAvailableCount, which is the third.
			reconnectDialogCount++;

			// Both commands set this captured flag. Closing the dialog without pressing a button
			// leaves it false, which counts as a retry.
			var abortReadyCheck = false;

			MvxCommand
				cancelBtnCommand = 
				new MvxCommand(() =>
				{
					abortReadyCheck = true;
				}),

				retryBtnCommand = 
				new MvxCommand(() =>
				{
					abortReadyCheck = false;
				});
			
			var buttons = new List<DialogButtonViewModel>();

			if (reconnectDialogCount == ReconnectCancelAvailableCount)
			{
				buttons.Add(DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.CompatibilityButtonCancel, cancelBtnCommand));
			}

			buttons.Add(DialogViewModelInitArguments.CreateDefaultButton(Resources.Strings.RemoteOptimizationRFXInstallationRetryButtonText, retryBtnCommand));

			var buttonStyle = SharedThemeManager.LightTheme.FontStyles.Button2;
			buttonStyle.Weight = "Bold";
			// Retry is always added last, so it is the button that gets the bold style.
			buttons[buttons.Count - 1].Label.FontStyle = buttonStyle;

			var count = hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Count;

			// With fewer than two paired instruments, the singular wording is used.
			DialogViewModel.ShowDialog(
				Resources.Strings.HelpConnectivityMissingTitle,
				count < 2 ? Resources.Strings.RemoteOptimizationRFXInstallationLabelNoConnectionToHISingle : Resources.Strings.RemoteOptimizationRFXInstallationLabelNoConnectionToHI,
				buttons,

				completionHandler: async (dlg) =>
				{
					// Cancel calls the handler if one was given. Every other outcome, including
					// Cancel with no handler, waits 500 ms and reruns Refresh, but only if this
					// instance is not disposed.
					if (abortReadyCheck && cancellationHandler != null)
						cancellationHandler();
					else
					{
						if (!isDisposed)
						{
							completion?.Invoke();

							await Task.Delay(500);

							await Refresh();
						}
					}
				}
			);
		}

		/// <summary>
		/// Null or NotUsed instruments give NotUsed, and Paired ones give NotConnected. Otherwise a
		/// level of 1 or less gives Empty, then the low flag gives Half, else Full. For example,
		/// level 1 yields Empty even when the low flag is off.
		/// </summary>
		BatteryLevel GetBatteryLevel(Model.IHearingInstrument hi)
		{
			if (hi == null)
			{
				return BatteryLevel.NotUsed;
			}

			var batteryLevel = hi.BatteryLevel;

			if (hi.State == Model.HearingInstrumentState.NotUsed)
			{
				return BatteryLevel.NotUsed;
			}
			else if (hi.State == Model.HearingInstrumentState.Paired || hi.State == Model.HearingInstrumentState.Paired)
			{
				return BatteryLevel.NotConnected;
			}
			else
			{
				if (batteryLevel <= 1)
				{
					return BatteryLevel.Empty;
				}
				else if (hi.IsBatteryLevelLow)
				{
					return BatteryLevel.Half;
				}
				else
				{
					return BatteryLevel.Full;
				}
			}
		}

		/// <summary>
		/// Outside demo mode an Unknown status fails. Otherwise the level must reach the threshold
		/// or the phone must be charging; for example, 30 while discharging passes.
		/// </summary>
		void UpdateMobileBatteryStatus(Plugin.Battery.Abstractions.BatteryStatus status, int level)
		{
			if (hearingModel.DemoMode)
			{
				IsMobileBatteryOK = demoModeResults.IsMobileBatteryOK;
			}
			else if (status != Plugin.Battery.Abstractions.BatteryStatus.Unknown)
			{
				IsMobileBatteryOK = level >= MinimumMobileDeviceBatteryLevel || status == Plugin.Battery.Abstractions.BatteryStatus.Charging;
			}
			else
			{
				IsMobileBatteryOK = false;
			}
		}

		public bool IsRefreshing { get { return isRefreshing; } }

		/// <summary>
		/// A Refresh that starts while another is running returns at once without waiting for it.
		/// </summary>
		private volatile bool isRefreshing = false;

		public async Task Refresh()
		{
			if (isRefreshing)
				return;

			isRefreshing = true;

			try
			{
				// Each setter in the chain marks its row Undefined and raises OkStateChanged.
				IsBluetoothOK = IsHIBatteryOK = IsMobileBatteryOK = null;

				IsReconnectNeeded = false;

				await Task.Delay(RefreshIntervalDelay);

				if (bleManager != null)
				{
					UpdateBluetoothEnabledState(bleManager.State);
				}

				// Returning here still runs the finally block, so the flag is cleared and
				// listeners are notified.
				if (IsBluetoothOK == false)
					return;

				await Task.Delay(RefreshIntervalDelay);

				await UpdateHearingAidChargedLevelState();

				// Stopping here leaves the phone battery check null.
				if (IsReconnectNeeded || IsHIBatteryOK != true)
					return;

				await Task.Delay(RefreshIntervalDelay);

				// This field is null after Dispose.
				if (batteryStatusService != null)
				{
					UpdateMobileBatteryStatus(
						batteryStatusService.Status,
						batteryStatusService.RemainingChargePercent
					);

					await Task.Delay(RefreshIntervalDelay);
				}


			}
			finally
			{
				isRefreshing = false;
				OnOkStateChanged();
			}
		}

		/// <summary>
		/// Reads the manager's state rather than the argument. bleManager is non-null here because
		/// Dispose unsubscribes before clearing it.
		/// </summary>
		void OnBLEStateChanged(BLEState state)
		{
			UpdateBluetoothEnabledState(bleManager.State);
		}

		void BatteryStatusService_BatteryChanged (object sender, EventArgs e)
		{
			var status = batteryStatusService.Status;
            var level = batteryStatusService.RemainingChargePercent;

			UpdateMobileBatteryStatus(status, level);
		}

		public ReadyCheckRadioButtonViewModel BluetoothCheck {
			get { return bluetoothCheck; }
			set { bluetoothCheck = value; RaisePropertyChanged(() => BluetoothCheck); }
		}
		public ReadyCheckRadioButtonViewModel HIBatteryCheck {
			get { return hiBatteryCheck; }
			set { hiBatteryCheck = value; RaisePropertyChanged(() => HIBatteryCheck); }
		}
		public ReadyCheckRadioButtonViewModel MobileBatteryCheck {
			get { return mobileBatteryCheck; }
			set { mobileBatteryCheck = value; RaisePropertyChanged(() => MobileBatteryCheck); }
		}

		public PelnoDor TitleBackgroundColor
		{ 
            get { return titleBackgroundColor; }
			set
			{
				titleBackgroundColor = value;
			}
		}

		public LabelViewModel Title {
			get { return title; }
			set { title = value; RaisePropertyChanged(() => Title); }
		}

        /// <summary>
        /// When true, the instrument check queries firmware mode instead of requiring a full
        /// connection and reading battery levels.
        /// </summary>
        public bool AllowDisconnected { get; set; } = false;

        private bool isDisposed = false;

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            // Setting this first stops a pending reconnect dialog from calling Refresh. The null
            // checks below make a repeat call do nothing further.
            isDisposed = true;
            if (disposing)
            {
				if (bleManager != null)
				{
					bleManager.OnStateChanged -= OnBLEStateChanged;
					bleManager = null;
				}

				if (batteryStatusService != null)
				{
					batteryStatusService.BatteryChanged -= BatteryStatusService_BatteryChanged;
					batteryStatusService = null;
				}

                // Drops all OkStateChanged subscribers so this instance no longer notifies them.
                OkStateChanged = null;

				AutoShowReconnectDialog = false;
            }
        }

		~ReadyCheckViewModel()
		{
			// The finalizer only sets isDisposed; the event handlers are left attached.
			Dispose(false);
		}
	}
}
