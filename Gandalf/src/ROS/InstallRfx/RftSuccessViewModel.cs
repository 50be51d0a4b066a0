/*
 * Shows the success screen that ends an install or restore flow. Back navigation is hidden, and
 * the footer holds only a close button. The message depends on the flow's action: Apply gets the
 * install text, and any other action gets the restore text. When the close button is pressed after
 * a non-rollback action, the page checks whether notifications are enabled and asks the user to
 * turn them on if they are not.
 */
using Gandalf.Managers.NotificationPermission;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using Resources;
using System.Threading.Tasks;

namespace Gandalf.ROS.InstallRfx
{
    [NavigationFlow.NavigationFlow(true)]
    public class RftSuccessViewModel : RfxPageViewModel
    {
        /// <summary>
        /// Set from the init arguments. Until Init runs it holds the enum default, which decides
        /// whether the close button asks about notifications.
        /// </summary>
        private PageViewModelAction action;

        public RftSuccessViewModel()
        {
            HidesBackNavigation = true;

            // Remove all buttons
            Footer.ButtonList.Clear();

            var closeButton = CreateCloseButton(StartNavigationDialogAsync);
            Footer.AddButton(closeButton);
        }

        public override void Init(PageViewModelInitArguments args)
        {
            base.Init(args);
            action = args.InstallAction;
        }

        protected override async Task<ViewModels.Common.Pages.PageElementViewModel[]> CreateItemsAsync()
        {
            string message = Strings.RemoteOptimizationRFXInstallationMessageInstallSuccessful;
            // This reads the flow state, while the close button reads the action field taken from
            // the init arguments.
            if (StateData.Action != PageViewModelAction.Apply)
                message = Strings.RemoteOptimizationRFTRestoreMessageInstallSuccessful;

            // Layout from top to bottom: a 150-unit spacer, a centred check image in the success
            // colour, the bold title, and the message, separated by 10-unit spacers.
            return new ViewModels.Common.Pages.PageElementViewModel[]
            {
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 150f },
                ImagePageElementViewModel.CreateWithImage("con_middle_check_l", SharedThemeManager.LightTheme.Success, ViewContentMode.Center),
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 10f },
                MessagePageElementViewModel.CreateDefaultCenteredWithText(Strings.RemoteOptimizationRFXInstallationTitleInstallSuccessful).Bolded(),
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 10f },
                MessagePageElementViewModel.CreateDefaultCenteredWithText(message),
            };
        }

        private async void StartNavigationDialogAsync()
        {
            // Both rollback variants skip the notification prompt.
            if (action != PageViewModelAction.RollBack && action != PageViewModelAction.RollBackDispenser)
            {
                var notif = MvvmCross.Platform.Mvx.GetSingleton<INotificationPermissionManager>();
                var isOn = await notif.CheckNotificationSettingsStatus();
                if (isOn == false)
                {
                    await notif.ShowTurnOnNotificationsDialog();
                }
            }
        }
    }
}
