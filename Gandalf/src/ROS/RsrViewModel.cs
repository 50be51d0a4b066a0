/*
 * Builds a list item for one RSR response: the constructors create a title, a subtitle of
 * localized status and date, and an icon, while the details command opens the RSR details screen
 * for that response. The view model properties are marked JsonIgnore, so Newtonsoft serialization
 * keeps only the data properties and IsNew. Replace carries state from the old item into a newly
 * built one.
 */
using Common;
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using System;
using Cloud;
using Gandalf.ROS.Common;
using Newtonsoft.Json;

namespace Gandalf.ROS
{
    public class RsrViewModel : ROSUpdateListItemViewModelBase, ICacheItem, IReplacementHandler<RsrViewModel>
    {
        #region Private Readonly Fields
        private const string DebugPrefix = "#### RsrViewModel: ";
        private const string DefaultTitle = "";
        private const string DefaultIconName = "icon_close_m";

        /// <summary>
        /// These colors are read from the light theme once and shared by every instance. The icon
        /// uses the brand color when selected and the element color otherwise.
        /// </summary>
        private static PelnoDor activeColor = SharedThemeManager.LightTheme.Brand;
        private static PelnoDor inActiveColor = SharedThemeManager.LightTheme.Element;
        private static PelnoDor tintColor = SharedThemeManager.LightTheme.Element;

        #endregion Private Readonly Fields

        #region Public Properties

        /// <summary>
        /// IsNew is not JSON-ignored, so it is stored and restored along with the cached data.
        /// </summary>
        public bool IsNew { get; set; }

        /// <summary>
        /// Carries the IsNew flag over to the replacement. The flag is also raised when the status
        /// has just changed to Active.
        /// </summary>
        public RsrViewModel Replace(RsrViewModel replacement)
        {
            // A null replacement is returned unchanged, and nothing is copied.
            if (replacement != null)
            {
                replacement.IsNew = IsNew;
                // Example: if the old status is Closed and the new one is Active, IsNew becomes
                // true. If both are Active, the copied flag stays. If the old RsrData is null and
                // the new status is Active, the null status counts as different, so IsNew is set.
                if (replacement.RsrData?.Status != RsrData?.Status && replacement.RsrData?.Status == RSRStatus.Active)
                {
                    replacement.IsNew = true;
                }
            }
            return replacement;
        }

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// This instance has no RsrData, so IsClosed reports true and the title is empty.
        /// </summary>
        public RsrViewModel() : this(DefaultTitle, DateTimeOffset.Now, RSRStatus.Active, DefaultIconName, null)
        {
        }

        /// <summary>
        /// rsrData must not be null, because its fields are read before the body runs.
        /// </summary>
        public RsrViewModel(Cloud.RSRResponseInfo rsrData)
            : this(DefaultTitle, rsrData.ReceivedDate, rsrData.Status, DefaultIconName, null)
        {
            // This is assigned after the chained constructor has run, so that constructor never
            // sees RsrData.
            RsrData = rsrData;
        }

        public RsrViewModel(string title, DateTimeOffset timeStamp, RSRStatus status, string iconName, ButtonViewModel actionViewModel = null)
        {
            TitleViewModel = new LabelViewModel { Text = title, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft };
            // The date uses the current culture's short date format.
            SubtitleViewModel = new LabelViewModel { Text = $"{status.ToLocalizedString()} • {timeStamp.ToString("d")}", FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonLeft };
            IconViewModel = new IconViewModel { IconName = iconName, SelectedColor = activeColor, NormalColor = tintColor };
            ActionViewModel = actionViewModel;
        }
        #endregion Constructors

        #region Properties

        public RSRResponseInfo RsrData { get; set; }

        [JsonIgnore]
        public Gandalf.ViewModels.Common.LabelViewModel TitleViewModel
        {
            get; private set;
        }

        [JsonIgnore]
        public Gandalf.ViewModels.Common.LabelViewModel SubtitleViewModel
        {
            get; private set;
        }

        /// <summary>
        /// Not JSON-ignored, so it is cached together with RsrData.
        /// </summary>
        public ReSound.XPlatform.CloudCommonData.Models.RSRQuestionnaireInfo Questionnaire { get; set; }

        [JsonIgnore]
        public Gandalf.ViewModels.Common.IconViewModel IconViewModel
        {
            get; private set;
        }

        [JsonIgnore]
        public Gandalf.ViewModels.Common.ButtonViewModel ActionViewModel
        {
            get; private set;
        }

        [JsonIgnore]
        public bool IsClosed
        {
            // A view model without data counts as closed.
            get { return RsrData == null || RsrData.Status == Cloud.RSRStatus.Closed; }
        }

        #endregion Properties

        #region Protected Methods

        protected override MvxCommand CreateShowDetailsCommand()
        {
            // Needs RsrData; on the default-constructed instance this would throw when executed.
            return new MvxCommand(() => ShowViewModel<RSRDetailsViewModel>(new { rsrId = RsrData.Id, hiId = RsrData.HiId, btAddress = RsrData.BTAddress }));
        }

        #endregion Protected Methods
    }
}
