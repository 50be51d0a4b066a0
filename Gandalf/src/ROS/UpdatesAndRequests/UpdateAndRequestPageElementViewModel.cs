/*
 * Builds one card in the updates and requests list. Four public constructors cover four sources: a
 * remote fitting or update (RFXInfo), a locally stored request flow, a cached request, and a
 * rollback option. Each source goes through the private Init(timestamp, isNew), which creates the
 * three labels and the optional badge. After that each constructor fills in the texts, the icon
 * and the Action button. Every action command clears the new flag on the card, and where it has
 * one on the source model too, saves the matching ROSCacheHelper cache and then navigates. IsHot
 * switches the card and its button to the brand border. Unsent drafts also get a delete button
 * that needs two taps.
 */
using System;
using System.Linq;
using Cloud;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.UpdatesAndRequests;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ROS.UpdatesAndRequests {
    public class UpdateAndRequestPageElementViewModel : PageElementViewModel {
        private static readonly PelnoDor BrandColor = SharedThemeManager.LightTheme.Brand;
        private static readonly PelnoDor Element = SharedThemeManager.LightTheme.Element;
        /// <summary>
        /// Brand themes use the view-component background, and other themes use Tertiary.
        /// </summary>
        private static readonly PelnoDor backgroundColorDefault = SharedThemeManager.LightTheme.IsBrandTheme ? SharedThemeManager.LightTheme.ViewComponentBackground : SharedThemeManager.LightTheme.Tertiary;

        private PelnoDor backgroundColor = backgroundColorDefault;
        private PelnoDor borderColor = Element;
        private PelnoDor hotBorderColor = BrandColor;
        private float cornerRadius = 4;
        private float borderWidth = 1;

        private BadgeViewModel badge;
        private LabelViewModel title;
        private LabelViewModel statusText;
        private LabelViewModel timestampText;
        private IconViewModel icon;
        private DialogButtonViewModel action;

        private bool isHot;
        /// <summary>
        /// Init writes this field directly and adds the badge itself, so construction raises no
        /// IsNew change notification.
        /// </summary>
        private bool _isNew;


        private static readonly IFontStyles fontStyles = SharedThemeManager.LightTheme.FontStyles;
        private static readonly FontStyle CaptionHeaderLeft = fontStyles.CaptionHeaderLeft;
        private static readonly FontStyle BodyLeft = fontStyles.BodyLeft;
        private static readonly FontStyle Button1 = fontStyles.Button1;
        private static readonly FontStyle Button2 = fontStyles.Button2;
        private static readonly FontStyle BadgeFontStyle = fontStyles.Badge;

        // ReSharper disable once InconsistentNaming
        private RFXInfo rfxInfo;

        /// <summary>
        /// These RFT statuses get the Read action. SavedInCloud and SentToApp are not in the list,
        /// so a card never gets both the install and the read action.
        /// </summary>
        private static readonly RFTStatus[] RftReadStatusList = { RFTStatus.DownloadedByApp, RFTStatus.RFTRollbackReady, RFTStatus.AcceptedAndAppliedByApp, RFTStatus.RejectedByApp, RFTStatus.RFTRespondedByAudiologist };
        private UpdateAndRequestCardDeleteState cardDeleteState;
        private ButtonViewModel deleteButton;

        /// <summary>
        /// Every constructor except the RsrViewModel one with null data passes through this Init.
        /// Init creates the Title, StatusText and TimestampText labels that the constructors then
        /// fill.
        /// </summary>
        private UpdateAndRequestPageElementViewModel(DateTimeOffset timestamp, bool isNew) {
            this.Init(timestamp, isNew);
        }

        public UpdateAndRequestPageElementViewModel(RFXInfo info, bool isNew)
            : this(info.ReceivedDate, isNew) {
            this.rfxInfo = info;
            this.Title.Text = info.Description;
            this.StatusText.Text = GetStatusText(info);
            this.TimestampText.Text = GetTimestampText(info.ReceivedDate);
            this.Icon = this.GetStatusIcon(info);

            // Fitting updates can answer an earlier request. If the linked request is found in the
            // cache, its text replaces the fitting's own description.
            if (info.Type == RFXType.RFT) {
                RsrViewModel linkrsr = ROSCacheHelper.RsrCache.FindLinkedRsr(info.RSRId);

                if (linkrsr != null) {
                    this.Title.Text = linkrsr.RsrData.Description ?? linkrsr.RsrData.AutoReplyMessage;
                }

                // Only these two statuses are treated as pending installs. They make the card hot
                // and give it the install action.
                if (info.RFTStatus == RFTStatus.SavedInCloud || info.RFTStatus == RFTStatus.SentToApp) {
                    IsHot = true;
                    this.SetRftInstallAction(IsHot);
                }

                // When this branch runs, IsHot is still false, because the install statuses are
                // not in RftReadStatusList, so the read button is never styled as hot.
                if (RftReadStatusList.Contains(info.RFTStatus)) {
                    this.SetRftReadAction(IsHot);
                }
            }
        }

        public UpdateAndRequestPageElementViewModel(RsrFlow rsr) {
            // A failed flow takes the draft branch even when it has a response.
            if (rsr.Response != null && rsr.FlowState != RsrFlowState.Failed) {
                // If the rsr has a corresponding response then the rsr state might have been updated since last
                // local save. Therefore the respond must be used instead in order to ensure all states are correct
                // since the response states are always correct.
                // If you want to change the view model for this card with the updated states of the rsr then
                // please prioritize using a converter if possible.
                this.Init(rsr.Response);
            }
            else {
                this.Init(rsr.CreatedDate, rsr.FlowState == RsrFlowState.New);
                this.Title.Text = rsr.Title;
                this.StatusText.Text = "Not Sent";
                this.TimestampText.Text = GetTimestampText(rsr.CreatedDate);
                this.Icon = this.GetStatusIcon(RSRStatus.SendPending);
                // Retry reopens the summary page of the stored flow by passing the flow's Id as
                // FlowId.
                MvxCommand continueFlowCommand = new MvxCommand(() => this.ShowViewModel<RSR.SummaryPageViewModel>(new PageViewModelInitArguments { FlowId = rsr.Id }));

                this.Action = this.CreateAction(continueFlowCommand, "Retry", true);

                // Drafts start with the delete control shrunk. The first delete tap only expands
                // it.
                this.CardDeleteState = UpdateAndRequestCardDeleteState.Shrinked;

                var tempFontStyle = Button2;
                tempFontStyle.TextColor = SharedThemeManager.LightTheme.Alert;
                tempFontStyle.Weight = "Bold";
                this.DeleteButton = new ButtonViewModel
                                    {
                                        Click = new MvxCommand(
                                                               () => {
                                                                   // The delete control works in two taps. From
                                                                   // Shrinked, a tap expands it. From Expanded, a tap
                                                                   // removes the draft from the request cache, saves
                                                                   // the cache only if the removal succeeded, and takes
                                                                   // this card off its page when it has one. Hidden
                                                                   // ignores taps.
                                                                   switch (this.CardDeleteState) {
                                                                       case UpdateAndRequestCardDeleteState.Hidden:
                                                                           break;
                                                                       case UpdateAndRequestCardDeleteState.Shrinked:
                                                                           this.CardDeleteState = UpdateAndRequestCardDeleteState.Expanded;
                                                                           break;
                                                                       case UpdateAndRequestCardDeleteState.Expanded:
                                                                           if (ROSCacheHelper.RsrRequestCache.Items.Remove(rsr)) {
                                                                               ROSCacheHelper.RsrRequestCache.Save();
                                                                           }

                                                                           if (this.Page != null) {
                                                                               this.Page.RemoveChild(this);
                                                                           }
                                                                           break;
                                                                       default:
                                                                           throw new ArgumentOutOfRangeException();
                                                                   }
                                                               }),
                                        Label = new LabelViewModel
                                                {
                                                    FontStyle = tempFontStyle,
                                                    Text = Strings.RosRsrDraftDeleteButtonText
                                                },
                                        Icon = new IconViewModel
                                               {
                                                   IconName = "icon_delete_s",
                                                   NormalColor = SharedThemeManager.LightTheme.Alert,
                                                   SelectedColor = SharedThemeManager.LightTheme.Alert
                                               },
                                        NormalColor = SharedThemeManager.LightTheme.Alert,
                                        PressedColor = SharedThemeManager.LightTheme.Alert,
                                        SelectedColor = SharedThemeManager.LightTheme.Alert,
                                        DisabledColor = SharedThemeManager.LightTheme.Alert,
                                        DisabledSelectedColor = SharedThemeManager.LightTheme.Alert
                                    };
            }
        }

        /// <summary>
        /// Builds a card from a cached RSR. A cached RSR without data gives an empty card.
        /// </summary>
        public UpdateAndRequestPageElementViewModel(RsrViewModel rsrVM) {
            // If RsrData is null, the constructor returns before Init, so the labels, icon and
            // action all stay null.
            RSRResponseInfo rsrData = rsrVM.RsrData;

            if (rsrData == null) {
                return;
            }

            this.Init(rsrData);

            // Init has already set the badge from rsrData.IsNew and the icon from the status.
            // Here, a new and closed cached request gets a badge and the received-mail icon in any
            // case.
            if ((rsrVM.IsNew) && (rsrData.Status == RSRStatus.Closed)) {
                this.Badge = this.CreateBadge("!");
                this.Icon = new IconViewModel {
                                                  IconName = "ros_mailreceive_s",
                                                  NormalColor = Element
                                              };
            }
        }

        /// <summary>
        /// Rollback options are never new, so they have no badge, and they are always hot.
        /// </summary>
        public UpdateAndRequestPageElementViewModel(RFXPackageInfo rollbackInfo, string rftId, RfxFlowManager flowMgr, IMvxViewModel launcher) : this(rollbackInfo.CreationTime, false) {
            PageViewModelAction action;
            switch (rollbackInfo.DataType) {
                case RfxPackageInfoType.RFTDispenser:
                    this.Title.Text = Strings.ROSRollbackDispenserOptionTitleLabel;
                    action = PageViewModelAction.RollBackDispenser;
                    break;
                case RfxPackageInfoType.RFTRestore:
                    this.Title.Text = Strings.ROSRollbackPreviousOptionTitleLabel;
                    action = PageViewModelAction.RollBack;
                    break;
                default:
                    // Any other data type throws, so the action is always set for the types that
                    // reach the code below.
                    throw new ArgumentOutOfRangeException("Roll back info must be of type RFTDispenser or RFTRestore");
            }

            this.TimestampText.Text = GetTimestampText(rollbackInfo.CreationTime);
            this.Icon = null;

            this.IsHot = true;
            // Each tap starts a new flow under a fresh Guid. It fills the flow state with the
            // launcher, the RFT id, the rollback action and install data built from the cached
            // RFT. It then opens InstallGuideViewModel with the same ids and the new FlowId, which
            // that page copies back into its state before navigating.
            MvxCommand command = new MvxCommand(() => {
                                                  RfxFlowStateData flowState = flowMgr.StartNew(Guid.NewGuid());
                                                  flowState.LauncherParent = launcher;
                                                  flowState.ItemType = HIUpdateItemType.RFT;
                                                  flowState.RfxId = rftId;
                                                  flowState.Action = action;

                                                  HIUpdateItemViewModel rft = ROSCacheHelper.RftCache.GetByRftId(rftId);
                                                  flowState.InstallData = RftInstallationData.Create(rft);

                                                  var data = new PageViewModelInitArguments { RfxId = rftId, ItemType = HIUpdateItemType.RFT, InstallAction = action, FlowId = flowState.Id };
                                                  this.ShowViewModel<InstallRfx.InstallGuideViewModel>(data);
                                              });
            string txt = Strings.ROSRollbackChooseButtonLabel;
            this.Action = this.CreateAction(command, txt, this.IsHot);
        }

        private void Init(DateTimeOffset timestamp, bool isNew) {
            this.Timestamp = timestamp;

            this.Title = new LabelViewModel {
                                                FontStyle = CaptionHeaderLeft
                                            };

            this.StatusText = new LabelViewModel {
                                                     FontStyle = BodyLeft
                                                 };

            this.TimestampText = new LabelViewModel {
                                                        FontStyle = BodyLeft
                                                    };

            this._isNew = isNew;

            if (isNew) {
                this.Badge = this.CreateBadge("!");
            }
        }

        /// <summary>
        /// Cached and answered requests share this path. Their title falls back to the auto-reply
        /// message when the description is null, and their read action is never hot.
        /// </summary>
        private void Init(RSRResponseInfo rsrData) {
            this.Init(rsrData.ReceivedDate, rsrData.IsNew);

            this.Title.Text = rsrData.Description ?? rsrData.AutoReplyMessage;
            this.StatusText.Text = rsrData.Status.ToLocalizedString();
            this.TimestampText.Text = GetTimestampText(rsrData.ReceivedDate);
            this.Icon = this.GetStatusIcon(rsrData.Status);
            this.SetRsrReadAction(false, rsrData.Id, rsrData.HiId, rsrData.BTAddress, rsrData);
        }

        /// <summary>
        /// RSR and any unrecognised type give a null status text.
        /// </summary>
        private static string GetStatusText(RFXInfo info) {
            switch (info.Type) {
                case RFXType.RFT:
                    return info.RFTStatus.ToLocalizedString();
                case RFXType.RFU:
                    return info.RFUStatus.ToLocalizedString();
                case RFXType.RSR:
                default:
                    return null;
            }
        }

        private static string GetTimestampText(DateTimeOffset timestamp) {
            return RosStylingHelper.CreateFormattedDateString(timestamp);
        }

        /// <summary>
        /// Every type other than RFT, including RSR, gets the RFU icon.
        /// </summary>
        private IconViewModel GetStatusIcon(RFXInfo info) {
            switch (info.Type) {
                case RFXType.RFT:
                    return this.GetRftStatusIcon(info.RFTStatus);
                case RFXType.RFU:
                default:
                    return GetRfuStatusIcon(info.RFUStatus);
            }
        }

        /// <summary>
        /// Statuses that are not listed keep the ros_update_s icon. The Closed icon reads IsNew, so
        /// this must be called after Init has set the flag.
        /// </summary>
        private IconViewModel GetStatusIcon(RSRStatus status) {
            string dynamicIcon = "ros_update_s";
            switch (status) {
                case RSRStatus.SendPending:
                case RSRStatus.Sent:
                    dynamicIcon = "ros_mailsend_s";
                    break;
                case RSRStatus.Closed:
                    dynamicIcon = IsNew ? "ros_mail_s" : "ros_readmail_s";
                    break;
                case RSRStatus.AutoReplySendPending:
                    dynamicIcon = "ros_mailtime_s";
                    break;
            }

            return new IconViewModel {
                                         IconName = dynamicIcon,
                                         NormalColor = Element
                                     };
        }

        private IconViewModel GetRftStatusIcon(RFTStatus status) {
            string icon;
            switch (status) {
                case RFTStatus.SavedInCloud:
                case RFTStatus.SentToApp:
                    icon = "menu_hearingaidupdate_s";
                    break;
                case RFTStatus.RFTRollbackReady:
                case RFTStatus.AcceptedAndAppliedByApp:
                case RFTStatus.RejectedByApp:
                    icon = "ros_readmail_s";
                    break;
                case RFTStatus.RFTRespondedByAudiologist:
                    // Responded fittings show the unread icon while the card is new, and the read
                    // icon once it is not.
                    icon = IsNew ? "ros_mail_s" : "ros_readmail_s";
                    break;
                // This catches Failed and DownloadedByApp, among others.
                default:
                    icon = "menu_hearingaidupdate_s";
                    break;
            }
            return new IconViewModel {
                                         IconName = icon,
                                         NormalColor = Element
                                     };
        }

        private static IconViewModel GetRfuStatusIcon(RFUStatus rFUStatus) {
            return new IconViewModel {
                                         IconName = "ros_update_s",
                                         NormalColor = Element
                                     };
        }

        /// <summary>
        /// ShowBadge depends on Badge, so its change is raised here as well.
        /// </summary>
        public BadgeViewModel Badge {
            get { return this.badge; }

            set {
                this.badge = value;
                this.RaisePropertyChanged("Badge");
                this.RaisePropertyChanged("ShowBadge");
            }
        }

        public LabelViewModel Title {
            get { return this.title; }

            set {
                this.title = value;
                this.RaisePropertyChanged("Title");
            }
        }

        public LabelViewModel StatusText {
            get { return this.statusText; }

            set {
                this.statusText = value;
                this.RaisePropertyChanged("StatusText");
            }
        }

        public LabelViewModel TimestampText {
            get { return this.timestampText; }

            set {
                this.timestampText = value;
                this.RaisePropertyChanged("TimestampText");
            }
        }

        public IconViewModel Icon {
            get { return this.icon; }

            set {
                this.icon = value;
                this.RaisePropertyChanged("Icon");
            }
        }

        public DialogButtonViewModel Action {
            get { return this.action; }

            set {
                this.action = value;
                this.RaisePropertyChanged("Action");
            }
        }

        /// <summary>
        /// The IsHot setter raises the change for this derived value.
        /// </summary>
        public PelnoDor ActiveBorderColor {
            get {
                return this.IsHot ? this.HotBorderColor : this.BorderColor;
            }
        }

        public PelnoDor BorderColor {
            get {
                return this.borderColor;
            }
            set {
                this.borderColor = value;
                this.RaisePropertyChanged("BorderColor");
            }
        }

        public PelnoDor HotBorderColor {
            get {
                return this.hotBorderColor;
            }
            set {
                this.hotBorderColor = value;
                this.RaisePropertyChanged("HotBorderColor");
            }
        }

        public float CornerRadius {
            get {
                return this.cornerRadius;
            }
            set {
                this.cornerRadius = value;
                this.RaisePropertyChanged("CornerRadius");
            }
        }

        public float BorderWidth {
            get {
                return this.borderWidth;
            }
            set {
                this.borderWidth = value;
                this.RaisePropertyChanged("BorderWidth");
            }
        }

        public PelnoDor BackgroundColor {
            get {
                return this.backgroundColor;
            }
            set {
                this.backgroundColor = value;
                this.RaisePropertyChanged("BackgroundColor");
            }
        }

        public bool IsHot {
            get { return this.isHot; }

            // The setter is private and is called only by the constructors, so hot status is fixed
            // once the card is built.
            private set {
                this.isHot = value;
                this.RaisePropertyChanged("IsHot");
                this.RaisePropertyChanged("ActiveBorderColor");
            }
        }

        public bool IsNew {
            get { return this._isNew; }

            // Clearing the flag also drops the badge, and setting it recreates a "!" badge. The
            // action commands use this to remove the badge when the card is opened.
            private set {
                this._isNew = value;
                this.RaisePropertyChanged("IsNew");
                this.Badge = value ? this.CreateBadge("!") : null;
            }
        }

        public bool ShowBadge {
            get { return this.Badge != null; }
        }

        /// <summary>
        /// Set by Init from the received, created or creation time of the source item.
        /// </summary>
        internal DateTimeOffset Timestamp { get; private set; }

        public UpdateAndRequestCardDeleteState CardDeleteState {
            get { return cardDeleteState; }
            set {
                this.SetProperty(ref this.cardDeleteState, value);
            }
        }

        public ButtonViewModel DeleteButton {
            get { return this.deleteButton; }
            set {
                this.SetProperty(ref this.deleteButton, value);
            }
        }

        /// <summary>
        /// A hot button takes HotBorderColor and the Button2 font. Other buttons take BorderColor
        /// and Button1. The colour and width are copied when the button is built, so later changes
        /// to the card's border properties do not reach it.
        /// </summary>
        private DialogButtonViewModel CreateAction(MvxCommand cmd, string txt, bool hot = false) {
            return new DialogButtonViewModel {
                Click = cmd,
                BorderColor = hot ? this.HotBorderColor : this.BorderColor,
                BorderWidth = this.BorderWidth,
                Label = new LabelViewModel {
                    FontStyle = hot ? Button2 : Button1,
                    Text = txt
                },
            };
        }


        private BadgeViewModel CreateBadge(string txt) {
            return new BadgeViewModel {
                BackgroundColor = SharedThemeManager.LightTheme.Alert,
                Text = new LabelViewModel { Text = txt, FontStyle = BadgeFontStyle }
            };
        }

        /// <summary>
        /// The chained assignment clears the new flag on both the card and rfxInfo. The RFT cache
        /// is saved so the read state persists, and then the details page opens for this RFT id.
        /// This command matches SetRftReadAction apart from the button label.
        /// </summary>
        private void SetRftInstallAction(bool isHot) {
            MvxCommand command = new MvxCommand(() => {
                                                  this.IsNew = this.rfxInfo.IsNew = false;
                                                  ROSCacheHelper.RftCache.Save();
                                                  this.ShowViewModel<RFTDetailsViewModel>(new { rftId = this.rfxInfo.RFTID });
                                              });
            string txt = Strings.ROSGeneralInstallActionButtonTitle;
            this.Action = this.CreateAction(command, txt, isHot);
        }

        private void SetRftReadAction(bool isHot) {
            MvxCommand command = new MvxCommand(() => {
                                                  this.IsNew = this.rfxInfo.IsNew = false;
                                                  ROSCacheHelper.RftCache.Save();
                                                  this.ShowViewModel<RFTDetailsViewModel>(new { rftId = this.rfxInfo.RFTID });
                                              });
            string txt = Strings.ROSGeneralReadActionButtonTitle;
            this.Action = this.CreateAction(command, txt, isHot);
        }

        /// <summary>
        /// The request cache is saved even when rsrData is null. The request, instrument and
        /// Bluetooth ids are passed on to the details page.
        /// </summary>
        private void SetRsrReadAction(bool isHot, string rsrId, string hiId, string btAddress, RSRResponseInfo rsrData) {
            MvxCommand command = new MvxCommand(() => {
                                                  if (rsrData != null) {
                                                      rsrData.IsNew = false;
                                                  }

                                                  this.IsNew = false;
                                                  ROSCacheHelper.RsrCache.Save();
                                                  this.ShowViewModel<RSRDetailsViewModel>(new { rsrId, hiId, btAddress });
                                              });
            string txt = Strings.ROSGeneralReadActionButtonTitle;
            this.Action = this.CreateAction(command, txt, isHot);
        }
    }

}
