/*
 * Holds what the home screen shows while it is disabled: an icon, a title label and a description
 * label, plus an IsActive flag. Setting HomeDisableState runs ChangeBatteryFullyChargedState,
 * which chooses the icon and texts, and only then stores the state. Title and description wording
 * switches between binaural and single-instrument strings by checking the current hearing system
 * on every call. The constructor picks the first state according to whether any instrument is
 * connected.
 */
using Common;
using Gandalf.ViewModels.Common;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;


namespace Gandalf.ViewModels.Home.Cards
{
    public class HomeDisableStateViewModel : MvxViewModel
    {
        private string icon;
        private PelnoDor iconColor;
        private LabelViewModel chargingTitle;
        private LabelViewModel chargingDescription;
        private IHearingModel hearingModel;
        private bool isActive;
		/// <summary>
		/// The field starts at the enum's default value. If the constructor's first state equals
		/// that default, the setter returns early and the labels keep their null texts.
		/// </summary>
		private HomeDisableStateEnum homeDisableState;
		/// <summary>
		/// Refreshes the icon and labels before storing the new state; a repeated value does
		/// nothing.
		/// </summary>
		public HomeDisableStateEnum HomeDisableState
		{
			get => homeDisableState;
			set
            {
                if (homeDisableState == value)
                    return;
				// The labels are refreshed before the state is stored, so listeners to
				// HomeDisableState already find them updated.
				ChangeBatteryFullyChargedState(value);
				SetProperty(ref homeDisableState, value);
			}
		}
		public bool IsActive
		{
			get { return isActive; }
			set
			{ 
				// Skips the notification for a repeated value, matching SetProperty.
				if (value == isActive) return;
				isActive = value;
				RaisePropertyChanged(() => IsActive);
			}
		}
        public string Icon
        {
			get => icon;
			set
				{
				// Unlike IsActive, this setter raises on every assignment, even for an unchanged
				// value.
				icon = value;
				RaisePropertyChanged(() => Icon);
			}
        }

		public PelnoDor IconColor
        {
			get => iconColor;
			set
            {
				iconColor = value;
				RaisePropertyChanged(() => IconColor);
			}
        }

        public LabelViewModel ChargingTitle
        {
			get => chargingTitle;
			set
			{
				chargingTitle = value;
				RaisePropertyChanged(() => ChargingTitle);
			}
        }

        public LabelViewModel ChargingDescription
        {
			get => chargingDescription;
			set
			{
				chargingDescription = value;
				RaisePropertyChanged(() => ChargingDescription);
			}
        }

        public bool IsBinaural
        {
            get
            {
                // Rechecked on each call, so labels follow the current hearing system
                // configuration.
                return this.hearingModel.CurrentHearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural;
            }
        }

        public HomeDisableStateViewModel()
        {
            hearingModel = Mvx.GetSingleton<IHearingModel>();

            // The labels are created with null text so they are never null before the first state
            // is applied.
            ChargingTitle = Title(null);
			ChargingDescription = Description(null);

			// Set only here; no state change alters the icon color.
			IconColor = SharedThemeManager.DarkTheme.Background3;
            // Starts in WaitForBoot when any instrument is connected, otherwise Loading, which
            // takes the default branch and clears the icon and labels.
            HomeDisableState = hearingModel.CurrentHearingSystem.AnyConnectedHearingInstruments() ? HomeDisableStateEnum.WaitForBoot : HomeDisableStateEnum.Loading;
        }

		private LabelViewModel Title(string text)
		{
			// Each call builds a new LabelViewModel, so ChargingTitle gets a new reference on
			// every state change.
			return new LabelViewModel { Text = text, FontStyle = SharedThemeManager.LightTheme.FontStyles.HomeChargingTitle };
		}

		private LabelViewModel Description(string text)
		{
			return new LabelViewModel { Text = text, FontStyle = SharedThemeManager.LightTheme.FontStyles.HomeChargingDescription };
		}

		/// <summary>
		/// IsActive is true only for WaitForBoot; that branch keeps the existing icon and labels.
		/// </summary>
		public void ChangeBatteryFullyChargedState( HomeDisableStateEnum disableState )
		{
			// Reset first so that every state except WaitForBoot ends with IsActive false. For
			// example, going from WaitForBoot to Connecting turns it off.
			IsActive = false;

			switch (disableState)
			{
				case HomeDisableStateEnum.WaitForBoot:
					IsActive = true;
					break;
				case HomeDisableStateEnum.Connecting:
					// Connecting shows no icon and no description, only the title.
					Icon = null;
					ChargingTitle = Title(Strings.HomeBatteryConnectingTitle);
					ChargingDescription = Description(null);
					break;
				case HomeDisableStateEnum.DisabledIssue:
                    Icon = "battery_warning";
                    // For example, a binaural system gets ConnectivityMainTitle and any other
                    // configuration gets ConnectivityMainTitleSingle.
                    ChargingTitle = Title(IsBinaural ? Strings.ConnectivityMainTitle : Strings.ConnectivityMainTitleSingle);
					ChargingDescription = Description(null);
					break;
				case HomeDisableStateEnum.DisabledBatteriesCharging:
					Icon = "battery_charge";
					ChargingTitle = Title(IsBinaural ? Strings.HomeBatteryChargeTitle : Strings.HomeBatteryChargeTitleSingle);
					ChargingDescription = Description(IsBinaural ? Strings.HomeBatteryChargeText : Strings.HomeBatteryChargeTextSingle);
					break;
				case HomeDisableStateEnum.DisabledBatteriesFull:
					Icon = "battery_full";
					ChargingTitle = Title(IsBinaural ? Strings.HomeBatteryStatusTitle : Strings.HomeBatteryStatusTitleSingle);
					ChargingDescription = Description(IsBinaural ? Strings.HomeBatteryStatusText : Strings.HomeBatteryStatusTextSingle);
					break;
				default:
					Icon = null;
					ChargingTitle = Title(null);
					ChargingDescription = Description(null);
					break;
			}
			// Raised again even though the setters already did, so bindings refresh even when a
			// value is unchanged.
			RaisePropertyChanged(() => Icon);
			RaisePropertyChanged(() => ChargingTitle);
			RaisePropertyChanged(() => ChargingDescription);
		}
	}

}
