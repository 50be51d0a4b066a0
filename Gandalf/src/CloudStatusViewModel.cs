/*
 * Exposes bindable status texts for a cloud RSR response. CreateFromRsrResponse maps the response
 * status to a localized string and copies the auto-reply message into DetailText, leaving
 * TitleText and FromText null. Every setter is internal and raises a property change only when the
 * new value differs from the stored one.
 */
using Cloud;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;

namespace Gandalf
{
    public class CloudStatusViewModel : MvxViewModel
    {
        private string statusText;
        private string titleText;
        private string detailText;
        private string fromText;

        public CloudStatusViewModel()
        {
        }


        /// <summary>
        /// Closed, Failed and Sent each get their own string; any other status value, including
        /// ones added to the enum later, falls to the undefined text.
        /// </summary>
        public static CloudStatusViewModel CreateFromRsrResponse(RSRResponseInfo info)
        {
            string statusText;
            switch (info.Status)
            {
                case RSRStatus.Closed:
                    statusText = Strings.CloudStatusClosed;
                    break;
                case RSRStatus.Failed:
                    statusText = Strings.CloudStatusFailed;
                    break;
                case RSRStatus.Sent:
                    statusText = Strings.CloudStatusSent;
                    break;
                default:
                    statusText = Strings.CloudStatusUndefined;
                    break;
            }
            return new CloudStatusViewModel()
            {
                StatusText = statusText,
                DetailText = info.AutoReplyMessage,
            };
        }

        public string StatusText
        {
            get { return this.statusText; }
            internal set
            {
                // String equality compares by value, so assigning identical text raises no
                // notification and causes no binding refresh.
                if (value == this.statusText) return;
                this.statusText = value;
                RaisePropertyChanged(() => StatusText);
            }
        }
        public string TitleText
        {
            get { return this.titleText; }
            internal set
            {
                if (value == this.titleText) return;
                this.titleText = value;
                RaisePropertyChanged(() => TitleText);
            }
        }
        public string DetailText
        {
            get { return this.detailText; }
            internal set
            {
                if (value == this.detailText) return;
                this.detailText = value;
                RaisePropertyChanged(() => DetailText);
            }
        }
        public string FromText
        {
            get { return this.fromText; }
            internal set
            {
                if (value == this.fromText) return;
                this.fromText = value;
                RaisePropertyChanged(() => FromText);
            }
        }
    }
}
