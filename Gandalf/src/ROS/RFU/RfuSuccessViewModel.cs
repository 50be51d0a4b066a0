/*
 * Shows the final success page of an RFU installation, with back navigation hidden and a single
 * close button. Items are built asynchronously because the message depends on the hearing model.
 * It counts the paired hearing instruments of the current hearing system and picks the text for
 * several instruments or for a single one.
 */
using Common;
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ROS.RFU.States;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Model;
using Resources;
using System;
using System.Threading.Tasks;

namespace Gandalf.ROS.RFU
{
    public class RfuSuccessViewModel : AbstractRfuPageViewModel
    {
        public RfuSuccessViewModel()
        {
            HidesBackNavigation = true;
            // Clearing the footer before adding close leaves close as its only button, whatever
            // was added to it before.
            Footer.ButtonList.Clear();
            var closeButton = CreateCloseButton();
            Footer.AddButton(closeButton);
        }

        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            var hm = await Singleton.Get<IHearingModel>();
            var hiCnt = hm.CurrentHearingSystem.GetPairedHearingInstruments().Count;

            // Only a count above one selects the plural text. With 2 instruments the general
            // message is shown; with 1 or 0 the single-instrument message is shown.
            var message = (hiCnt > 1) ? Resources.Strings.RemoteOptimizationRFUInstallationMessageInstallSuccessful : Resources.Strings.RemoteOptimizationRFUInstallationMessageInstallSuccessfulSingle;

            return new PageElementViewModel[]
            {
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 150 },
                ImagePageElementViewModel.CreateWithImage("con_middle_check_l", SharedThemeManager.LightTheme.Success, ViewContentMode.Center),
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 10 },
                MessagePageElementViewModel.CreateDefaultCenteredWithText(Resources.Strings.RemoteOptimizationRFXInstallationTitleInstallSuccessful),
                new DividerPageElementViewModel { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 10 },
                MessagePageElementViewModel.CreateDefaultCenteredWithText(message),
            };
        }
    }
}
