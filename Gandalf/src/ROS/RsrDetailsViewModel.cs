/*
 * Shows the answer to one remote support request: the professional's reply or a status text, the
 * received date and the questionnaire. Init must run first, since it stores the ids and the
 * RsrCache that CreateItemsAsync reads. CreateItemsAsync finds the request in the cache, gets its
 * details from demo data or the cloud, builds the page, marks the request as seen and appends the
 * questionnaire. A no-network error and any other error each produce exception items.
 */
using System.Linq;
using System.Threading.Tasks;
using Cloud;
using Common;
using Gandalf.Classes;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Resources;

namespace Gandalf.ROS
{
    public class RSRDetailsViewModel : ROSDetailsViewModel
    {
        string rsrId;
        string hiId;
        string btAddress;
        RsrCache rsrCache;

        public void Init(string rsrId, string hiId, string btAddress)
        {
            // Demo mode fills in fixed aid values before the null checks, so in demo mode only
            // rsrId can fail them.
            if (DemoModeHelper.IsInDemoMode)
            {
                btAddress = "234-234234-24-38";
                hiId = "33465-464356-435646";
            }
            

            if (btAddress == null) throw new System.ArgumentNullException(nameof(btAddress));
            if (hiId == null) throw new System.ArgumentNullException(nameof(hiId));
            if (rsrId == null) throw new System.ArgumentNullException(nameof(rsrId));

            rsrCache = ROSCacheHelper.RsrCache;
            this.rsrId = rsrId;
            this.hiId = hiId;
            this.btAddress = btAddress;
            WizardStatusViewModel.ShowView = false;
            WizardStatusViewModel.AddBackButton(this);
            
            // The page starts with no footer buttons; ShowCloseButton can add one later.
            Footer.ButtonList.Clear();
        }

        string GetMessage(RSRDetailsInfo details, RsrViewModel vm)
        {
            // When the professional's message is blank, Closed falls back to a generic no-comments
            // label and AutoClosed falls back to the request's auto-reply message. Any other
            // status shows its localized name.
            switch (details.Status)
            {
                case RSRStatus.Closed:
                    return string.IsNullOrWhiteSpace(details.DispenserMsg) ?
                        Strings.RosRsrClosedNoCommentsLabel : details.DispenserMsg;
                case RSRStatus.AutoClosed:
                    return string.IsNullOrWhiteSpace(details.DispenserMsg) ? vm.RsrData.AutoReplyMessage : details.DispenserMsg;
                default:
                    return details.Status.ToLocalizedString();
            }
        }

        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // This runs before the try block, so a failure here is not turned into exception
            // items.
            var cm = await global::Common.Singleton.Get<CloudManager>();

            try
            {
                RsrViewModel item = rsrCache.GetByRsrId(rsrId);

                if (item == null)
                {
                    return CreateExceptionItems("No RSR found matching id " + rsrId);
                }
                RSRDetailsInfo details;

                // Demo details pick the closed reply or the auto reply text based on the cached
                // status.
                if (DemoModeHelper.IsInDemoMode)
                    details = new RSRDetailsInfo
                    {
                        Date = item.RsrData.ReceivedDate,
                        DispenserMsg = item.RsrData.Status == RSRStatus.Closed ? Strings.ROSNewRSRResultPageLabelDemoClosedReply : Strings.ROSNewRSRResultPageLabelDemoAutoReply,
                        Status = item.RsrData.Status
                    };
                else
                {
                    // When the service is off, the footer is cleared and the cloud-unavailable
                    // page is shown. The request stays marked as new.
                    bool rosGlobalFlag = await cm.IsRemoteOptimizationServiceAvailableAsync();

                    if (!rosGlobalFlag)
                    {
                        Footer.ButtonList.Clear();
                        return RosStylingHelper.CreateCloudUnavailableElements().ToArray();
                    }
                    details = await cm.GetRSRDetailsAsync(rsrId, hiId, btAddress);
                    // The shown date comes from the cache and replaces the downloaded one.
                    details.Date = item.RsrData.ReceivedDate;
                }

                var receivedElement = new ReceivedPageElementViewModel(null,
                    RosStylingHelper.CreateFormattedDateString(details.Date), SharedThemeManager.LightTheme.Background);

                var result = new System.Collections.Generic.List<PageElementViewModel>
                {
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(""),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(Strings.ROSNewRSRHeaderAnswerToYourRequest),
                    MessagePageElementViewModel.CreateDefaultWithText(""),
                    MessagePageElementViewModel.CreateDefaultWithText(GetMessage(details, item)),
                    receivedElement
                };

                // This is reached only once details exist: the request is marked as seen, the
                // cache is saved and the notification count is recomputed.
                item.IsNew = false;
                rsrCache.Save();
                ROSCacheHelper.UpdateNotificationsCount();

                // When the first reply lacks a questionnaire, a second call with the extra true
                // argument fetches it. Here it is attached to the details only, not stored in the
                // cache.
                if (!DemoModeHelper.IsInDemoMode && (details.Questionnaire == null || details.Questionnaire.Questions == null))
                {
                    RSRDetailsInfo rsrDetails = await CloudManager.GetRSRDetailsAsync(rsrId, hiId, btAddress, true);
                    details.Questionnaire = rsrDetails.Questionnaire;
                }

                RosStylingHelper.AddQuestionnaireElements(details.Questionnaire, item.RsrData.ReceivedDate, result);

                return await Task.FromResult(result.ToArray());
            }
            catch (global::Common.NoNetworkException noNetwork)
            {
                // A missing network gets its own exception items; any other failure gets the
                // default ones.
                return CreateExceptionItems(noNetwork);
            }
            catch (System.Exception)
            {
                return CreateExceptionItems();
            }
        }

        public void ShowCloseButton()
        {
            // Appends a right-aligned cancel button to the current footer buttons.
            Footer.ButtonList.Add(CreateCancelButton(Alignment.Right)); 
        }
    }
}
