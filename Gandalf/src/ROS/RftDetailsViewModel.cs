/*
 * Shows the details of one remote fine-tuning update: the professional's message, the received
 * date and, when a linked support request exists, its questionnaire. CreateItemsAsync finds the
 * item in RftCache by RftId and fills DetailsInfo from demo data, the cached copy or a cloud
 * download. It then builds the page elements, appends the linked request's questionnaire and sets
 * the footer. A failed download marks the item as a final report and offers a retry that runs
 * CreateItemsAsync again. For an item sent to the app, the continue button starts a new flow state
 * and opens the install guide.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cloud;
using Common;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.ROS.Common;
using Gandalf.ROS.InstallRfx;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using Resources;


namespace Gandalf.ROS
{
    public class RFTDetailsViewModel : ROSDetailsViewModel
    {
        volatile bool delayCreateItems;

        RFXDataInfo DetailsInfo { get; set; }

        /// <summary>
        /// Hides the wizard status bar but keeps its back button, and records navigation to the
        /// details view.
        /// </summary>
        public RFTDetailsViewModel()
        {
            WizardStatusViewModel.ShowView = false;
            WizardStatusViewModel.AddBackButton(this);
            NavigationTracker.Navigation("RemoteFittingsDetailsView");
        }

        private void ConfigureButtonsForDownloadError()
        {
            // Replaces whatever footer buttons exist with the retry button alone.
            Footer.ButtonList.Reload(CreateRetryButton());
        }

        private ToolbarButtonViewModel CreateRetryButton()
        {
            var command = new SimplePageButtonCommand
                (
                    async vm =>
                    {
                        // Loading items are shown first so the page is not blank while
                        // CreateItemsAsync awaits the download; its result then replaces them,
                        // whether that is details or exception items.
                        Items.Reload(CreateLoadingItems());
                        Items.Reload(await CreateItemsAsync());
                    },
                    vm => true
                );

            return CreateButton(command, CreateAlternateButtonLabel(Strings.RemoteOptimizationRFXInstallationRetryButtonText));
        }

        /// <summary>
        /// Demo mode never contacts the cloud: it marks the item as sent to the app, so
        /// DisplayButtons offers the continue button, then attaches fixed details and saves the
        /// cache.
        /// </summary>
        void CreateDemoModeData(HIUpdateItemViewModel vm)
        {
            vm.RFTStatus = RFTStatus.SentToApp;
            DetailsInfo = new RFXDataInfo
            {
                DispenserMsg = Strings.ROSNewRSRResultPageLabelDemoNewSettingsSentDispenserReply,
                ID = "Dummy RFT Details ID",
                Status = RSRStatus.AutoClosed
            };

            vm.DetailsInfo = DetailsInfo;

            RftCache.Save();
        }

        /// <summary>
        /// The professional's message is downloaded once and kept in the cache; a failed download
        /// shows the error with a retry button.
        /// </summary>
        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            HIUpdateItemViewModel vm = RftCache.GetByRftId(RftId);
            // A missing cache entry ends here with exception items and leaves the footer
            // unchanged.
            if (vm == null)
                return CreateExceptionItems("No RFT found matching id " + RftId);

            try
            {
                // Demo mode takes priority over cached details, and a cached DetailsInfo avoids a
                // second download.
                if (DemoModeHelper.IsInDemoMode)
                    CreateDemoModeData(vm);
                else if (vm.DetailsInfo == null)
                {
                    // Both hearing aid entries are passed. The result is stored on the cached item
                    // and saved, so later visits take the cached branch.
                    DetailsInfo = await CloudManager.GetRFTDataAsync(RftId, vm.RFXInfo.HiRight, vm.RFXInfo.HiLeft);
                    vm.DetailsInfo = DetailsInfo;
                    RftCache.Save();
                }
                else
                    DetailsInfo = vm.DetailsInfo;
            }
            catch (Exception ex)
            {
                // The status change comes before the error page is built, so the recomputed
                // notification count already sees the final report state.
                HandleDownloadException(vm);
                ConfigureButtonsForDownloadError();
                return CreateExceptionItems(ex);
            }

            var result = CreateRFTElements(vm);
            // DisplayLinkedRSR runs outside the try block, so an error while fetching the
            // questionnaire is not turned into exception items here.
            await DisplayLinkedRSR(vm, result);
            DisplayButtons(vm);
            return result.ToArray();
        }

        List<PageElementViewModel> CreateRFTElements(HIUpdateItemViewModel vm)
        {
            // Uses the item's own received date text, not a date from the downloaded details.
            var receivedElement = new ReceivedPageElementViewModel(null,
               vm.ReceivedDateText, SharedThemeManager.LightTheme.Background);

            // Empty-text elements space out the title and the message. DetailsInfo?. passes null
            // when no details were obtained.
            return new List<PageElementViewModel>
            {
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderWithText(Strings.ROSRftDetailsTitleNewHearingAidSettings),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                MessagePageElementViewModel.CreateDefaultWithText(DetailsInfo?.DispenserMsg),
                MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                receivedElement
            };
        }

        void DisplayButtons(HIUpdateItemViewModel vm)
        {
            MvxCommand<string> applyCommand = null;

            // Only an item in the SentToApp state gets a continue button; every other state ends
            // with an empty footer.
            if (vm.RFTStatus == RFTStatus.SentToApp)
            {
                applyCommand = new MvxCommand<string>(s =>
                {
                    PageViewModelInitArguments arguments = CreateInitArgs
                        (PageViewModelAction.Apply);

                    // Each press starts a fresh flow under a new Guid. The flow id goes into the
                    // init arguments so the install guide can reach this state, and LauncherParent
                    // links the flow back to this page.
                    StateData = StateDataManager.StartNew(Guid.NewGuid());
                    StateData.LauncherParent = this;
                    arguments.FlowId = StateData.Id;
                    // The install data is a snapshot taken when the button is pressed.
                    StateData.InstallData = RftInstallationData.Create(vm);

                    ShowViewModel<InstallGuideViewModel>(arguments);
                });
            }

            if (applyCommand != null)
            {
                var continueButton = ButtonViewModelFactory.CreateToolbarButton
                (
                    String.Empty,
                    Strings.ROSRftDetailsContinueButton,
                    applyCommand,
                    ColorStyles.Light,
                    Alignment.Center
                );

                // The label is rebuilt in the alternate style, keeping the text the factory set.
                continueButton.Label = CreateAlternateButtonLabel(continueButton.Label.Text);
                Footer.ButtonList.Reload(continueButton);
            }
            else
            {
                Footer.ButtonList.Clear();
            }
        }

        static void HandleDownloadException(HIUpdateItemViewModel vm)
        {
            // A failed download moves the item to FinalReport before the notification count is
            // recomputed.
            vm.RFTStatus = RFTStatus.FinalReport;
            ROSCacheHelper.UpdateNotificationsCount();
        }

        async Task DisplayLinkedRSR(HIUpdateItemViewModel vm, List<PageElementViewModel> result)
        {
            // The link goes through RFXInfo.RSRId; when no request matches, nothing is added.
            RsrViewModel rsr = RsrCache.FindLinkedRsr(vm.RFXInfo.RSRId);

            if (rsr != null)
            {
                // The questionnaire is downloaded only when it is missing and the app is not in
                // demo mode. It is then kept on the cached request, so later visits skip the call.
                if (!DemoModeHelper.IsInDemoMode && (rsr.Questionnaire == null || rsr.Questionnaire.Questions == null))
                {
                    // The left aid is preferred; the right one is used when the left is null.
                    var hi = (vm.RFXInfo.HiLeft ?? vm.RFXInfo.HiRight).ToHIDataModel();

                    RSRDetailsInfo rsrDetails = await CloudManager.GetRSRDetailsAsync(vm.RFXInfo.RSRId,
                        hi.HIID, hi.BTAddress, true);

                    rsr.Questionnaire = rsrDetails.Questionnaire;
                    RsrCache.Save();
                }

                // Questionnaire elements go after the update's own elements and are dated by the
                // request's received date.
                RosStylingHelper.AddQuestionnaireElements(rsr.Questionnaire, rsr.RsrData.ReceivedDate, result);
            }
        }

        /// <summary>
        /// Points the install flow at this RFT with the chosen install action.
        /// </summary>
        PageViewModelInitArguments CreateInitArgs(PageViewModelAction action)
        {
            return new PageViewModelInitArguments
            {
                RfxId = RftId,
                ItemType = HIUpdateItemType.RFT,
                InstallAction = action
            };
        }
    }
}
