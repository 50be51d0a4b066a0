/*
 * Keeps a persisted home-screen notification flag and type, and turns them into title and message
 * labels for display. HomeNotificationData reads both values from the persistence manager once
 * when built. It writes each change straight back, flushes it and raises PropertyChanged.
 * HomeNotificationViewModel takes the data from the Mvx singleton registry, so all its instances
 * share one state. Every data change is re-raised under the same property name and rebuilds the
 * labels through Configure, and the button's click clears ShowNotification, which persists the
 * dismissal.
 */
using System;
using MvvmCross.Core.ViewModels;
using Resources;
using System.ComponentModel;
using MvvmCross.Platform;
using Common;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.Common
{
    /// <summary>
    /// The HomeNotificationData class holds settings for the HomeNotificationVieModel
    /// </summary>
	public class HomeNotificationData : INotifyPropertyChanged
    {
		const string DebugPrefix = "#### HomeNotificationData: ";

		#region Persistence setting names
        /// <summary>
        /// Settings keys for the persisted flag and type; changing them leaves previously stored
        /// values unread.
        /// </summary>
        const string ShowNotificationSettingsName = "Gandalf.ViewModels.Common.HomeNotificationViewModel.ShowNotification";
        const string NotificationTypeKey = "Gandalf.ViewModels.Common.HomeNotificationViewModel.NotificationType";
		#endregion

        bool showNotification;
        HomeNotificationType notificationType = HomeNotificationType.Update;
        Persistence.IPersistenceManager persistenceManager;

        public HomeNotificationData()
        {
            // Fetching the persistence manager blocks on the singleton task's Result.
            persistenceManager = global::Common.Singleton.Get<Persistence.IPersistenceManager>().Result;
            this.showNotification = persistenceManager.GetUserSettingAsBool(ShowNotificationSettingsName);
            var notificationTypeCode = persistenceManager.GetUserSettingAsInt(NotificationTypeKey);
            // Stored codes that are not defined HomeNotificationType members are ignored, so the
            // type stays Update.
            if(System.Enum.IsDefined(typeof(HomeNotificationType),notificationTypeCode))
                notificationType = (HomeNotificationType)notificationTypeCode;
        }

        public bool ShowNotification {
            get { return showNotification; }
            // Every set, even to the same value, writes the setting, flushes it and raises
            // PropertyChanged.
            set { 
                showNotification = value;
				persistenceManager.SetUserSetting(ShowNotificationSettingsName, value);
				persistenceManager.FlushUserSettings();
                PropertyChanged.Raise(this, "ShowNotification");
            }
        }

        public HomeNotificationType NotificationType {
            get { return notificationType; }
            set { 
                notificationType = value;
                // Stored as its integer code, which the constructor checks against the enum on the
                // next load.
                persistenceManager.SetUserSetting(NotificationTypeKey, (int)value);
                persistenceManager.FlushUserSettings();
                PropertyChanged.Raise(this, "NotificationType");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

	/// <summary>
	/// The HomeNotificationViewModel is a simplified view model for displaying a notification to HomeViewModel dependent on the HomeNotificationData singleton of type HomeNotificationType
	/// </summary>
    public class HomeNotificationViewModel : MvxViewModel
    {
        LabelViewModel titleLabel;
        LabelViewModel messageLabel;
        PelnoDor backgroundColor = SharedThemeManager.DarkTheme.BackgroundDialog2;

        PelnoDor buttonBackgroundColor = SharedThemeManager.DarkTheme.BackgroundDialog3;
        ButtonViewModel buttonModel;
        HomeNotificationData data;
        
        /// <summary>
        /// The button is built before the data is read. The subscription to the shared data
        /// re-raises each change here and refreshes the labels, and the final Configure sets the
        /// labels for the initial type.
        /// </summary>
        public HomeNotificationViewModel()
        {
            buttonModel = CreateDefaultButtonViewModel();
            data = Mvx.GetSingleton<HomeNotificationData>();

            data.PropertyChanged += (sender, e) => {
                RaisePropertyChanged(e.PropertyName);
                Configure();
            };
            Configure();
        }

        public LabelViewModel TitleLabel {
            get { return titleLabel; }
            set { SetProperty(ref titleLabel, value); }
        }

        public LabelViewModel MessageLabel {
            get { return messageLabel;}
            set { SetProperty(ref messageLabel, value); }
        }

        public PelnoDor BackgroundColor {
            get { return backgroundColor; }
            set { SetProperty(ref backgroundColor, value); }
        }

        public PelnoDor ButtonBackgroundColor {
            get { return buttonBackgroundColor; }
            set { SetProperty(ref buttonBackgroundColor, value); }
        }

        public ButtonViewModel ButtonModel {
            get { return buttonModel; }
            set { SetProperty(ref buttonModel, value); }
        }

        public bool ShowNotification {
            get { return data.ShowNotification; }
            set { data.ShowNotification = value; }
        }

        public HomeNotificationType NotificationType {
            get { return data.NotificationType; }
            // The data setter already triggers Configure through the change handler, so the labels
            // are rebuilt twice on each set.
            set { 
                data.NotificationType = value; 
                Configure();
            }
        }
        /// <summary>
        /// Clicking OK sets ShowNotification to false, which persists the dismissal and notifies
        /// both the data and this view model.
        /// </summary>
        ButtonViewModel CreateDefaultButtonViewModel()
        {
            return new ButtonViewModel
            {
                Click = new MvxCommand(() => ShowNotification = false),
                Label = CreateDefaultButtonLabel()
            };
        }

        /// <summary>
        /// Takes the dark theme's centered smart-button style and sets its text color to the
        /// contrast element color.
        /// </summary>
        static LabelViewModel CreateDefaultButtonLabel()
        {
            var fontStyle = SharedThemeManager.DarkTheme.FontStyles.SmartButtonActiveCenter;
            fontStyle.TextColor = SharedThemeManager.DarkTheme.ElementContrast;

            return new LabelViewModel
            {
                FontStyle = fontStyle,
                Text = Resources.Strings.ROSNewRSRNotificationProgramAddedButtonOk,
            };
        }

        

        /// <summary>
        /// Chooses localized title and message strings by type: Update uses the program-updated
        /// texts and Rollback the program-restored texts. Any other type throws
        /// NotSupportedException, which also reaches the constructor and the data change handler.
        /// </summary>
        void Configure()
        {
            string title;
            string message;
            switch(NotificationType) {
            case HomeNotificationType.Update:
                title = Resources.Strings.ROSNewRSRNotificationProgramUpdatedHeader;
                message = Resources.Strings.ROSNewRSRNotificationProgramUpdatedBody;
                break;
            case HomeNotificationType.Rollback:
                title = Resources.Strings.ROSNewRSRNotificationProgramRestoredHeader;
                message = Resources.Strings.ROSNewRSRNotificationProgramRestoredBody;
                break;
            default:
                throw new NotSupportedException(string.Format("The notification type {0} is not supported", NotificationType));
            }
            // Both labels are built with the nudging dialog's default title and message factories.
            TitleLabel = Nudging.NudgingDialogViewModelInitArguments.CreateDefaultTitleViewModel(title);
            MessageLabel = Nudging.NudgingDialogViewModelInitArguments.CreateDefaultMessageViewModel(message);
        }
    }

}
