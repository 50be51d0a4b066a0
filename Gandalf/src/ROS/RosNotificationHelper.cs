/*
 * Reacts to remote notifications about fittings, firmware updates, request replies and fitting
 * ratings, and keeps their badge counts. HandleNotification branches on the type and on whether
 * the app is active. In the foreground it shows an in-app dialog whose buttons set a captured flag
 * or call the rating repository. In the background it records an offline count and may navigate
 * straight to the matching page. That navigation, and the rating dialogs' Rate button, go through
 * ShowViewModelIfApplicable, which navigates only for a fully connected hearing system. Offline
 * counts stay in user settings until HandleAppActivated moves them into the BadgeManager counts.
 */
namespace Gandalf.ROS
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Model;
    using ViewModels;
    using Cloud;
    using MvvmCross.Core.ViewModels;
    using MvvmCross.Platform;
    using CyveZo.XPlatform.CloudCommonData.Models;
    using ROS.RFU;
    using global::Common.Tracking;
    using ROS.RFU.States;
    using Classes;
    using Resources;
    using ViewModels.FittingRating;

    public static class RosNotificationHelper
    {
        private const string DebugPrefix = "#### RosNotificationHelper: ";
        /// <summary>
        /// These keys name the BadgeManager counts and also the user settings that hold the offline
        /// counts further down.
        /// </summary>
        private const string RftPushCountKey = "RftPushCountKey";
        private const string RfuPushCountKey = "RfuPushCountKey";
        private const string RsrPushCountKey = "RsrPushCountKey";
        private const string RftRatingPushCountKey = "RftRatingPushCountKey";

        /// <summary>
        /// Resolved on the first offline-count access by waiting on the singleton task; later
        /// accesses reuse that manager.
        /// </summary>
        private static Lazy<Persistence.IPersistenceManager> persistenceMgrLazy = new Lazy<Persistence.IPersistenceManager>(() => global::Common.Singleton.Get<Persistence.IPersistenceManager>().Result);

        /// <summary>
        /// With enable false, counts and tracking are still recorded but background navigation is
        /// suppressed. buttonAction is read only for the rating types, where it chooses between
        /// opening the rating page and deferring.
        /// </summary>
        public static async void HandleNotification(IApplicationStateReporter appReporter, RosRemoteNotificationInfo info, string buttonAction = null, bool enable = true)
        {
            CloudManager cloudManager = Mvx.GetSingleton<CloudManager>();

            switch (info.NotificationType)
            {
                case RosRemoteNotificationType.RFT:

                    // The RFT badge goes up on every RFT push, whether or not the app is active.
                    IncrementRftNotificationCount();

                    if (appReporter.IsApplicationActive)
                    {
                        RSRTracker.RFTPackageReceived("ForeGround", "Fitting");

                        ShowNewRftDialog();
                    }
                    else
                    {
                        RSRTracker.RFTPackageReceived("BackGround", "Fitting");
                        // Kept in user settings; HandleAppActivated later adds it to the RFT badge
                        // and resets it.
                        IncrementRftOfflineCount();
                        if(enable) ShowViewModelIfApplicable(() => ViewModels.NavigationHelper.ShowViewModel<Gandalf.ROS.UpdatesAndRequests.UpdatesAndRequestsViewModel>());
                    }

                    break;
                case RosRemoteNotificationType.RFU:
                    // Unlike RFT, no badge is changed here. In the foreground the RFU dialog's
                    // completion handler sets it, and in the background the offline count is
                    // carried over on activation.
                    if(appReporter.IsApplicationActive)
                    {
                        RFUTracker.RFUPackageReceived("ForeGround", "Firmware");

                        ShowNewRfuDialog();
                    }
                    else
                    {
                        IncrementRfuOfflineCount();

                        RFUTracker.RFUPackageReceived("BackGround", "Firmware");

                        // With an installation already running, no page is opened; the offline
                        // count and tracking above still took effect.
                        if (InstallationStateMachine.HasRunningInstances)
                        {
                            return;
                        }

                        if (enable) ShowViewModelIfApplicable(() => ViewModels.NavigationHelper.ShowViewModel<RfuLaunchViewModel>());
                    }

                    break;
                case RosRemoteNotificationType.CloseRSR:

                    if (appReporter.IsApplicationActive)
                    {
                        RSRTracker.RSRPackageReceived("ForeGround", "RFTreply");

                        ShowNewRsrDialog(info);
                    }
                    else
                    {
                        // Request replies share the RFT offline count, so after activation they
                        // raise the same RFT badge.
                        IncrementRftOfflineCount();
                        RSRTracker.RSRPackageReceived("BackGround", "RFTreply");

                        if(enable) ShowViewModelIfApplicable(() => ShowRsrDetailsViewModel(info));
                    }

                    break;
                case RosRemoteNotificationType.RFTRating:
                case RosRemoteNotificationType.RFTRatingReminder:
                case RosRemoteNotificationType.RFTRatingFinal:
                    {
                        // The rating badge is set, not increased, so several rating pushes still
                        // show a count of 1.
                        RFTRatingNotificationsCount(1);
                        if (appReporter.IsApplicationActive)
                        {
                            // Only the final reminder's dialog leaves out the Later button.
                            if (info.NotificationType == RosRemoteNotificationType.RFTRatingFinal)
                                ShowFRTRatingFinalDialog(info.NotificationType);
                            else
                                ShowRFTRatingDialog(info.NotificationType);
                        }
                        else
                        {
                            IncrementRftRatingOfflineCount();
                            // A buttonAction matching neither Now nor Later, such as the default
                            // null, changes only the badge and the offline count.
                            if (buttonAction != string.Empty)
                            {
                                // Now opens the rating page with Caller set to PopUp. The
                                // notification type is passed along so that a disconnected system
                                // defers or stops reminders instead.
                                if (buttonAction == RosRemoteActionType.Now.ToString())
                                {
                                    // bring app into foreground and open fitting rating dialog
                                    ShowViewModelIfApplicable( () => ViewModels.NavigationHelper.ShowViewModel<FittingRatingParentViewModel>( new FittingRatingParentViewModel.Source {
                                        Caller = "PopUp"
                                   } ), info.NotificationType);
                                }
                                else if (buttonAction == RosRemoteActionType.Later.ToString())
                                {
                                    // Later defers the rating without bringing up any page.
                                    IFittingRatingRepository fr = Mvx.GetSingleton<IFittingRatingRepository>();
                                    await fr.RemindAnotherTime();
                                }
                            }
                        } 
                    }
                    break;
                case RosRemoteNotificationType.NotSupported:
                    break;
                default:
                    // Notification types outside the listed ones throw.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Runs the navigation only when the current hearing system is fully connected. Otherwise,
        /// for rating types the decision goes to the rating repository instead, and for the default
        /// NotSupported nothing happens at all.
        /// </summary>
        private static async void ShowViewModelIfApplicable(Action showViewModelAction, RosRemoteNotificationType type = RosRemoteNotificationType.NotSupported)
        {
            if (Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem.HearingSystemFullyConnected())
            {
                showViewModelAction.Invoke();
            }
            else
            {
                await UpdateCloudOnRatingDesicion(type);
            }
        }

        /// <summary>
        /// RFTRating and RFTRatingReminder defer the rating. RFTRatingFinal stops reminders and
        /// clears the rating badge, and other types do nothing.
        /// </summary>
        private static async Task UpdateCloudOnRatingDesicion(RosRemoteNotificationType type)
        {
            IFittingRatingRepository fr = Mvx.GetSingleton<IFittingRatingRepository>();
            if (type == RosRemoteNotificationType.RFTRating || type == RosRemoteNotificationType.RFTRatingReminder)
                await fr.RemindAnotherTime();
            else if (type == RosRemoteNotificationType.RFTRatingFinal)
            {
                await fr.StopReminding();
                RFTRatingNotificationsCount(0);
            }
            else { }
        }

        /// <summary>
        /// Opens the RSR details page from the notification's RSR id plus the HIID and Bluetooth
        /// address of the currently connected instrument, read through its data model.
        /// </summary>
        private static void ShowRsrDetailsViewModel(RosRemoteNotificationInfo info)
        {
            string rsrId = info.RsrId;
            IHearingModel hm = Mvx.GetSingleton<IHearingModel>();
            IHearingInstrument hi = hm.CurrentHearingSystem.GetConnectedHearingInstrument();
            HearingInstrumentDataModel hiDataModel = hi.ToHIDataModel();
            string hiid = hiDataModel.HIID;
            string btAddress = hiDataModel.BTAddress;

            // The three values are passed to the page under the names of its Init parameters.
            ViewModels.NavigationHelper.ShowViewModel<RSRDetailsViewModel>(new { rsrId, hiId = hiid, btAddress });
        }

        /// <summary>
        /// Handles app activation for the RFT, RFU and fitting rating notification counts
        /// </summary>
        public static void HandleAppActivated()
        {
            // Each non-zero offline count is zeroed and then added to its badge, so a later
            // activation does not add it again. For example, RftOfflineCount 3 and an RFT badge
            // total of 2 end as offline 0 and badge 5.
            int count = RftOfflineCount;

            if (count > 0)
            {
                // reset and re-increment notifications count
                RosNotificationHelper.ResetRftOfflineCount();
                IncrementRftNotificationCount(count);
            }

            count = RfuOfflineCount;

            if (count > 0)
            {
                RosNotificationHelper.ResetRfuOfflineCount();
                IncrementRfuNotificationCount(count);
            }

            count = RftRatingOfflineCount;
            if (count > 0)
            {
                RosNotificationHelper.ResetRftRatingOfflineCount();
                // Like an online rating push, any number of them shows the rating badge once.
                RFTRatingNotificationsCount(1);
            }
        }

        /// <summary>
        /// Sets the rating badge to an absolute value and saves it: 1 shows the badge and 0 clears
        /// it.
        /// </summary>
        private static void RFTRatingNotificationsCount(int count)
        {
            var bgm = Mvx.GetSingleton<BadgeManager>();
            bgm.SetCount(count, RftRatingPushCountKey);
            bgm.Save();
        }

        /// <summary>
        /// Shows the final rating prompt with only Rate and No thanks. No thanks stops reminders
        /// and clears the rating badge. Rate goes through ShowViewModelIfApplicable with the final
        /// type, so a disconnected system stops reminding instead of opening the page. The
        /// completion handler does nothing.
        /// </summary>
        private static void ShowFRTRatingFinalDialog(RosRemoteNotificationType type)
        {
            Action<DialogViewModel> popupCallback = dlg =>
            {
            };
            IFittingRatingRepository fr = Mvx.GetSingleton<IFittingRatingRepository>();
            MvxCommand noThanksCMD = new MvxCommand(async () =>
            {
                await fr.StopReminding();
                // The badge is cleared only after StopReminding has completed, because the lambda
                // awaits it first.
                RFTRatingNotificationsCount(0);
            });

            MvxCommand rateCMD = new MvxCommand(() =>
                                                    {
                                                        ShowViewModelIfApplicable(() => ViewModels.NavigationHelper.ShowViewModel<FittingRatingParentViewModel>(), type);
                                                    });

            List<DialogButtonViewModel> btns = new List<DialogButtonViewModel>
            {
                DialogViewModelInitArguments.CreateDefaultButton(Strings.FPRNotificationButtonLabelRate, rateCMD),
                DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonNoThanks, noThanksCMD)
            };

            // Bolds the label of the first button, Rate, using the theme's Button2 style.
            FontStyle fs = SharedThemeManager.LightTheme.FontStyles.Button2;
            fs.Weight = "Bold";

            btns[0].Label.FontStyle = fs;

            DialogViewModel.ShowDialog(Strings.FPRTitle,
                Strings.FPRNotificationBody,
                btns, float.NaN, DialogPlacement.NotSet,
                completionHandler: popupCallback,
                orientation: GNOrientation.Vertical);
        }

        /// <summary>
        /// Same prompt as the final one plus a Later button, which defers the rating and leaves the
        /// badge as it is. Called from HandleNotification with a non-final type, Rate on a
        /// disconnected system also only defers.
        /// </summary>
        private static void ShowRFTRatingDialog(RosRemoteNotificationType type)
        {
            Action<DialogViewModel> popupCallback = dlg =>
            {
            };
            IFittingRatingRepository fr = Mvx.GetSingleton<IFittingRatingRepository>();
            MvxCommand lateCMD = new MvxCommand(async () => await fr.RemindAnotherTime());
            MvxCommand noThanksCMD = new MvxCommand(async () =>
            {
                await fr.StopReminding();
                RFTRatingNotificationsCount(0);
            });
            var rateCMD = new MvxCommand(() =>
            {
                ShowViewModelIfApplicable(() => ViewModels.NavigationHelper.ShowViewModel<FittingRatingParentViewModel>(), type);
            });

            List<DialogButtonViewModel> btns = new List<DialogButtonViewModel>
            {
                DialogViewModelInitArguments.CreateDefaultButton(Strings.FPRNotificationButtonLabelRate, rateCMD),
                DialogViewModelInitArguments.CreateDefaultButton(Strings.FPRNotificationButtonLabelLater, lateCMD),
                DialogViewModelInitArguments.CreateDefaultButton(Strings.ConsentPopupButtonNoThanks, noThanksCMD)
            };

            FontStyle fs = SharedThemeManager.LightTheme.FontStyles.Button2;
            fs.Weight = "Bold";

            btns[0].Label.FontStyle = fs;

            DialogViewModel.ShowDialog(Strings.FPRTitle,
                Strings.FPRNotificationBody,
                btns, float.NaN, DialogPlacement.NotSet,
                completionHandler: popupCallback,
                orientation: GNOrientation.Vertical);
        }

        /// <summary>
        /// Offers to start a firmware update. If an installation is already running, no dialog
        /// appears and the badge stays unchanged.
        /// </summary>
        private static void ShowNewRfuDialog()
        {
            if (InstallationStateMachine.HasRunningInstances)
            {
                return;
            }

            // Captured by both commands and read by the completion handler, which opens the update
            // launch page only if Install set it.
            bool installNow = false;

            Action<DialogViewModel> popupCallback = dlg =>
            {
                var bgm = Mvx.GetSingleton<BadgeManager>();
                // The RFU badge is set to 1 on completion, whichever button was pressed.
                bgm.SetCount(1, RfuPushCountKey);
                bgm.Save();

                if (installNow)
                {
                    ViewModels.NavigationHelper.ShowViewModel<RfuLaunchViewModel>();
                }
            };

            MvxCommand laterCMD = new MvxCommand(() =>
            {
                installNow = false;

                NotificationTracker.NotificationOpened(source: "Firmware", type: "InApp", decision: "Later");
            });

            MvxCommand installCMD = new MvxCommand(() =>
            {
                NotificationTracker.NotificationOpened(source: "Firmware", type: "InApp", decision: "Install");
                installNow = true;
            });

            List<DialogButtonViewModel> btns = new List<DialogButtonViewModel>
                                                   {
                                                       DialogViewModelInitArguments.CreateDefaultButton(Strings.ROSAlertButtonNewFittingLaterButton, laterCMD),
                                                       DialogViewModelInitArguments.CreateDefaultButton(Strings.ROSAlertButtonNewFittingAvailable, installCMD)
                                                   };

            FontStyle fs = SharedThemeManager.LightTheme.FontStyles.Button2;
            fs.Weight = "Bold";

            // The second button, Install, gets the bold label.
            btns[1].Label.FontStyle = fs;

            DialogViewModel.ShowDialog(Strings.RFUIntroSubtitle,
                                        Strings.RfuNotificationText,
                                        btns, float.NaN, DialogPlacement.NotSet,
                                        completionHandler: popupCallback);
        }

        /// <summary>
        /// Offers to open the updates page for a new fitting. It changes no badge; when called from
        /// HandleNotification, the RFT badge has already been raised.
        /// </summary>
        public static void ShowNewRftDialog()
        {
            // Set by the Install command and read in the completion handler, which opens the
            // updates page only when it is true.
            bool installNow = false;

            Action<DialogViewModel> popupCallback = dlg =>
            {
                if (installNow)
                {
                    ViewModels.NavigationHelper.ShowViewModel<Gandalf.ROS.UpdatesAndRequests.UpdatesAndRequestsViewModel>();
                }
            };

            MvxCommand laterCMD = new MvxCommand(() =>
            {
                installNow = false;

                NotificationTracker.NotificationOpened(source: "Fitting", type: "InApp", decision: "Later");
            }
            );

            MvxCommand installCMD = new MvxCommand(() =>
            {
                NotificationTracker.NotificationOpened(source: "Fitting", type: "InApp", decision: "Install");
                installNow = true;
            });

            List<DialogButtonViewModel> btns = new List<DialogButtonViewModel>
                                                   {
                                                       DialogViewModelInitArguments.CreateDefaultButton(Strings.ROSAlertButtonNewFittingLaterButton, laterCMD),
                                                       DialogViewModelInitArguments.CreateDefaultButton(Strings.ROSAlertButtonNewFittingAvailable, installCMD)
                                                   };

            FontStyle fs = SharedThemeManager.LightTheme.FontStyles.Button2;
            fs.Weight = "Bold";

            btns[1].Label.FontStyle = fs;

            DialogViewModel.ShowDialog(Strings.ROSAlertTitleNewFittingAvailable,
                Strings.ROSAlertMessageNewFittingAvailable,
                btns, float.NaN, DialogPlacement.NotSet,
                completionHandler: popupCallback);
        }

        /// <summary>
        /// Offers to view a request reply. On completion the RFT badge is set to 1, and if View now
        /// was pressed, the reply's details page opens for the same info.
        /// </summary>
        private static void ShowNewRsrDialog(RosRemoteNotificationInfo info)
        {
            bool viewNow = false;

            Action<DialogViewModel> popupCallback = dlg =>
            {
                var bgm = Mvx.GetSingleton<BadgeManager>();
                bgm.SetCount(1, RftPushCountKey);
                bgm.Save();

                if (viewNow)
                {
                    ShowRsrDetailsViewModel(info);
                }
            };

            MvxCommand laterCMD = new MvxCommand(() =>
            {
                viewNow = false;

                NotificationTracker.NotificationOpened(source: "RFTReply", type: "InApp", decision: "Later");
            }
            );

            MvxCommand installCMD = new MvxCommand(() =>
            {
                viewNow = true;

                // The View now choice is tracked under the decision name Install, like the other
                // dialogs.
                NotificationTracker.NotificationOpened(source: "RFTReply", type: "InApp", decision: "Install");
            });

            List<DialogButtonViewModel> btns = new List<DialogButtonViewModel>
                                                   {
                                                       DialogViewModelInitArguments.CreateDefaultButton(Strings.ROSAlertButtonNewFittingLaterButton, laterCMD),
                                                       DialogViewModelInitArguments.CreateDefaultButton(Strings.ROSAlertNewFittingRequestViewNowButton, installCMD)
                                                   };

            FontStyle fs = SharedThemeManager.LightTheme.FontStyles.Button2;
            fs.Weight = "Bold";

            btns[1].Label.FontStyle = fs;

            DialogViewModel.ShowDialog(Strings.ROSAlertNewFittingRequestTitle,
                Strings.ROSAlertNewFittingRequestBody,
                btns, float.NaN, DialogPlacement.NotSet,
                completionHandler: popupCallback);
        }

        /// <summary>
        /// Adds to the stored badge total and saves; for example, a total of 2 with the default
        /// increment becomes 3.
        /// </summary>
        internal static void IncrementRftNotificationCount(int increment = 1)
        {
            var bgm = Mvx.GetSingleton<BadgeManager>();
            string key = RftPushCountKey;
            int currentValue = bgm.GetTotal(key);
            bgm.SetCount(currentValue + increment, key);
            bgm.Save();
        }

        /// <summary>
        /// Same read, add and save as the RFT version, on the RFU key.
        /// </summary>
        internal static void IncrementRfuNotificationCount(int increment = 1)
        {
            var bgm = Mvx.GetSingleton<BadgeManager>();
            string key = RfuPushCountKey;
            int currentValue = bgm.GetTotal(key);
            bgm.SetCount(currentValue + increment, key);
            bgm.Save();
        }
        #region public-internals

        public static int RftOfflineCount
        {
            get
            {
                // The offline counts are read and written under the same keys that BadgeManager is
                // given. Whether the two share storage depends on BadgeManager. An unset count
                // reads as -1 from the settings, and counts as 0.
                return Math.Max(0, persistenceMgrLazy.Value.GetUserSettingAsInt(RftPushCountKey));
            }
            // Private: callers change the count only through the Increment and Reset methods
            // below, and every write flushes the settings.
            private set
            {
                persistenceMgrLazy.Value.SetUserSetting(RftPushCountKey, value);
                persistenceMgrLazy.Value.FlushUserSettings();
            }
        }

        /// <summary>
        /// Same storage pattern as RftOfflineCount, under the RFU key.
        /// </summary>
        public static int RfuOfflineCount
        {
            get
            {
                return Math.Max(0, persistenceMgrLazy.Value.GetUserSettingAsInt(RfuPushCountKey));
            }
            private set
            {
                persistenceMgrLazy.Value.SetUserSetting(RfuPushCountKey, value);
                persistenceMgrLazy.Value.FlushUserSettings();
            }
        }

        /// <summary>
        /// Same storage pattern, under the rating key.
        /// </summary>
        public static int RftRatingOfflineCount
        {
            get
            {
                return Math.Max(0, persistenceMgrLazy.Value.GetUserSettingAsInt(RftRatingPushCountKey));
            }
            private set
            {
                persistenceMgrLazy.Value.SetUserSetting(RftRatingPushCountKey, value);
                persistenceMgrLazy.Value.FlushUserSettings();
            }
        }

        /// <summary>
        /// Reads, adds and writes back. An unset count reads as 0, so the first increment stores 1.
        /// </summary>
        public static void IncrementRftOfflineCount(int increment = 1)
        {
            RftOfflineCount += increment;
        }

        /// <summary>
        /// Called for RFU pushes that arrive while the app is inactive.
        /// </summary>
        public static void IncrementRfuOfflineCount(int increment = 1)
        {
            RfuOfflineCount += increment;
        }

        /// <summary>
        /// Each background rating push adds one here, yet activation turns any positive count into
        /// a badge of 1.
        /// </summary>
        public static void IncrementRftRatingOfflineCount(int increment = 1)
        {
            RftRatingOfflineCount += increment;
        }

        /// <summary>
        /// Called by HandleAppActivated once the count has been added to the badge.
        /// </summary>
        public static void ResetRftOfflineCount()
        {
            RftOfflineCount = 0;
        }

        public static void ResetRfuOfflineCount()
        {
            RfuOfflineCount = 0;
        }

        public static void ResetRftRatingOfflineCount()
        {
            RftRatingOfflineCount = 0;
        }
        #endregion
    }
}
