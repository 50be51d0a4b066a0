/*
 * Wraps one RFT or RFU record for display in an update list, deriving title, status text, icon,
 * item type and an open or closed state from the wrapped RFXInfo. The RFTStatus setter writes
 * through to that record and refreshes the status text, while IsNew hides the new flag for closed
 * items. Replace hands the details and the computed new flag over to a fresh instance, and the
 * details command navigates with the record's RFT id.
 */
using Gandalf.ViewModels.Common;
using System;
using System.Collections.Generic;
using Cloud;
using Gandalf.Classes;
using Gandalf.ROS.Common;
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Represents a RFT or RFU object in a list.
    /// </summary>
    public partial class HIUpdateItemViewModel : ROSUpdateListItemViewModelBase, ICacheItem, IReplacementHandler<HIUpdateItemViewModel>
    {
        /// <summary>
        /// Statuses that count as closed for RFT and RFU records. IsClosed, and through it IsNew,
        /// reads these, so both lists must be filled before either property is used.
        /// </summary>
        List<RFTStatus> closedRftStatusList;
        List<RFUStatus> closedRfuStatusList;
        private string statusText;

        protected override MvxCommand CreateShowDetailsCommand()
        {
            return new MvxCommand(() =>
            {
                ShowViewModel<RFTDetailsViewModel>(new { rftId = RFXInfo.RFTID });
            });
        }

        /// <summary>
        /// Also used when the cache is read back. Installed, deleted, failed and rejected items are
        /// closed.
        /// </summary>
        public HIUpdateItemViewModel()
        {
            closedRftStatusList = new List<RFTStatus> { RFTStatus.AcceptedAndAppliedByApp, RFTStatus.DeletedByDispenser, RFTStatus.Failed, RFTStatus.RejectedByApp, RFTStatus.FinalReport };
            closedRfuStatusList = new List<RFUStatus> { RFUStatus.AcceptedbyApp, RFUStatus.DeletedByAdmin, RFUStatus.Failed, RFUStatus.RejectedbyApp, RFUStatus.FailedBootloader, RFUStatus.CertificateError };
        }

        /// <summary>
        /// Chains to the parameterless constructor so the closed-status lists exist before any
        /// property reads them. A record whose type is neither RFT nor RFU leaves ItemType at its
        /// default and is never reported as closed.
        /// </summary>
        public HIUpdateItemViewModel(RFXInfo info) : this()
        {
            RFXInfo = info;
            TitleText = RFXInfo.GetLocalizedTitleText();
            UpdateStatusText(info);
            ReceivedDate = info.ReceivedDate;
            if(info.Type == RFXType.RFT)
                ItemType = HIUpdateItemType.RFT;
            else if(info.Type == RFXType.RFU)
                ItemType = HIUpdateItemType.RFU;
        }
        public RFXInfo RFXInfo
        {
            get; set;
        }
        public string IconName { get; set; }
        public PelnoDor IconColor { get; set; }
        public DateTimeOffset ReceivedDate { get; set; }
        public string TitleText { get; set; }
        public string StatusText
        {
            get { return statusText; }
            set
            {
                statusText = value;
                RaisePropertyChanged(nameof(StatusText));
            }
        }
        public HIUpdateItemType ItemType { get; set; }
        public string ReceivedDateText
        {
            get { return RosStylingHelper.CreateFormattedDateString(ReceivedDate); }
        }
        public bool IsNew
        {
            // Example: an RFT whose flag is set but whose status is Failed reads as not new. The
            // setter writes the raw flag, so reading back after setting true can still return
            // false.
            get { return RFXInfo.IsNew && !IsClosed; }
            set { RFXInfo.IsNew = value; }
        }
        public RFXDataInfo DetailsInfo { get; set; }

        public RFTStatus RFTStatus
        {
            get
            {
                return RFXInfo.RFTStatus;
            }
            set
            {
                RFXInfo.RFTStatus = value;
                RaisePropertyChanged(nameof(RFTStatus));
                UpdateStatusText(RFXInfo);
            }
        }

        [JsonIgnore]
        public bool IsClosed
        {
            get
            {
                if (RFXInfo.Type == RFXType.RFT)
                    return closedRftStatusList.Contains(RFXInfo.RFTStatus);
                else if (RFXInfo.Type == RFXType.RFU)
                    return closedRfuStatusList.Contains(RFXInfo.RFUStatus);
                return false;
            }
        }

        private void UpdateStatusText(RFXInfo info)
        {
            // Only the RFT branch sets IconName; any other type uses the RFU status and keeps
            // whatever icon was already set.
            if (info.Type == RFXType.RFT)
            {
                StatusText = info.RFTStatus.ToLocalizedString();
                IconName = "card_allaround_xs";
            }
            else
            {
                StatusText = info.RFUStatus.ToLocalizedString();
            }
        }


        public HIUpdateItemViewModel Replace(HIUpdateItemViewModel replacement)
        {
            if (replacement != null)
            {
                // IsNew here is the computed value, so a closed item passes false to the
                // replacement's flag even when its own stored flag was true. The replacement must
                // already hold an RFXInfo, because the IsNew setter writes into it.
                replacement.DetailsInfo = DetailsInfo;
                replacement.IsNew = IsNew;
            }
            return replacement;
        }
    }
}
