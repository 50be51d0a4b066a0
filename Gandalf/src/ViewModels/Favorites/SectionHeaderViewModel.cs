/*
 * Builds the header row of an expandable section in the favorites list. The constructor fills each
 * visual part with light-theme styling, and the expansion state comes from the inherited IsExpand
 * flag. The title carries two text sizes and two colors, one pair for the expanded state and one
 * for the shrunk state. ToggleExpandCommand is not created here, so it stays null until the owner
 * assigns one.
 */
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.Favorites
{
    public class SectionHeaderViewModel : SectionElementViewModel
    {
        /// <summary>
        /// Initializes a new instance of the SectionHeaderViewModel.
        /// </summary>
        public SectionHeaderViewModel()
        {
            //init default values
            Title = new ExpandLabelViewModel() 
            { 
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionHeaderLeft,
                NormalColor = SharedThemeManager.LightTheme.Element,
                ExpandTextSize = SharedThemeManager.LightTheme.FontStyles.CaptionHeaderLeft.Size,
                ShrinkTextSize = SharedThemeManager.LightTheme.FontStyles.SmartButtonLeft.Size,
                ExpandTextColor = SharedThemeManager.LightTheme.Element,
                ShrinkTextColor = SharedThemeManager.LightTheme.ElementDialog
            };

            // Only a color is set, so the icon has no name until the owner sets IconName.
            Icon = new IconViewModel()
            {
                NormalColor = SharedThemeManager.LightTheme.Element,
            };

            // The arrow's icon name is fixed here, unlike Icon above.
            ExpandIcon = new IconViewModel()
            {
                IconName = "icon_arrow_down_m",
                NormalColor = SharedThemeManager.LightTheme.Element,
            };

            CollapsedBorderBackground = new BorderBackgroundViewModel()
            {
                FillColor = SharedThemeManager.LightTheme.Background3,
                BorderColor = SharedThemeManager.LightTheme.Divider
            };

            // The error icon uses the brand color; whether it animates is driven separately
            // through DoAnimateErrorIcon.
            ErrorIcon = new IconViewModel()
            {
                IconName = "icon_alert_outline_s",
                NormalColor = SharedThemeManager.LightTheme.Brand,
            };
        }

        /// <summary>
        /// Gets or sets the section title.
        /// </summary>
        /// <value>The section title.</value>
        public ExpandLabelViewModel Title { get; set; }

        public IconViewModel Icon { get; set; }

        public IconViewModel ErrorIcon { get; set; }

        public IconViewModel ExpandIcon { get; set; }

        public System.Windows.Input.ICommand ToggleExpandCommand { get; set; }

        public BorderBackgroundViewModel CollapsedBorderBackground { get; set; }

        private bool _doAnimateErrorIcon;
        /// <summary>
        /// Gets or sets whether we need to animate the error icon.
        /// </summary>
        /// <value>A flag to indicate whether we need to animate the error icon.</value>
        public bool DoAnimateErrorIcon
        {
            get { return this._doAnimateErrorIcon; }
            // Raises the notification on every assignment, even when the value is unchanged,
            // unlike the SetProperty-based setters.
            set { this._doAnimateErrorIcon = value; this.RaisePropertyChanged("DoAnimateErrorIcon"); }
        }
    }
}
