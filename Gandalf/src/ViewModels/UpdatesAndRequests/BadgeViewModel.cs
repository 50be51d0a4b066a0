/*
 * Holds the state of a small badge (background color, icon, label, hidden flag) that a view binds
 * to. Static factories build the common styles: an alert-colored count badge, and a segment badge
 * whose colors depend on whether its segment is active. Every property setter raises a change
 * notification.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.UpdatesAndRequests
{
    public class BadgeViewModel : MvxViewModel
    {
        private PelnoDor backgroundColor;
        private string icon;
        private LabelViewModel text;
        private bool hidden;

        /// <summary>
        /// Theme colors and font are read once, when the class is first used.
        /// </summary>
        private static readonly PelnoDor InteractionBackgroundColor = SharedThemeManager.LightTheme.Alert;
        private static readonly FontStyle BadgeFontStyle = SharedThemeManager.LightTheme.FontStyles.Badge;
        private static readonly PelnoDor InteractionSegmentActiveBackgroundColor = SharedThemeManager.LightTheme.Background;
        private static readonly PelnoDor InteractionSegmentInactiveBackgroundColor = SharedThemeManager.LightTheme.BrandAlternate;

        public BadgeViewModel()
        {
            // Starts with an empty label in the badge font, so a bound view has a label before any
            // text is set.
            Text = new LabelViewModel{ Text = "", FontStyle = BadgeFontStyle };
        }

        public static BadgeViewModel CreateDefaultInteraction(int count)
        {
            // The count becomes its decimal text, so 3 shows as "3".
            return CreateDefaultInteraction(count.ToString());
        }

        public static BadgeViewModel CreateDefaultInteraction(string text)
        {
            // The object initializer runs after the constructor and replaces its default label.
            return new BadgeViewModel
            {
                BackgroundColor = InteractionBackgroundColor,
                Text = new LabelViewModel { Text = text, FontStyle = BadgeFontStyle }
            };
        }

        public static BadgeViewModel CreateDefaultSegmentInteraction(string text, bool active)
        {
            var fontStyle = BadgeFontStyle;
            // Text and background swap colors: active gives a Background-colored badge with
            // BrandAlternate text, inactive the reverse.
            fontStyle.TextColor = active ? InteractionSegmentInactiveBackgroundColor : InteractionSegmentActiveBackgroundColor;

            var badge = new BadgeViewModel
            {
                BackgroundColor = active ? InteractionSegmentActiveBackgroundColor : InteractionSegmentInactiveBackgroundColor,
                Text = new LabelViewModel { Text = text, FontStyle = fontStyle }
            };

            return badge;
        }

        public PelnoDor BackgroundColor
        {
            get { return backgroundColor; }
            // Notifies on every assignment, even when the value is unchanged.
            set { backgroundColor = value; RaisePropertyChanged(() => BackgroundColor); }
        }

        public string Icon
        {
            get { return icon; }
            set { icon = value; RaisePropertyChanged(() => Icon); }
        }

        public bool Hidden
        {
            get { return hidden; }
            set { hidden = value; RaisePropertyChanged(() => Hidden); }
        }

        public LabelViewModel Text
        {
            get { return text; }
            set { text = value; RaisePropertyChanged(() => Text); }
        }
    }
}
