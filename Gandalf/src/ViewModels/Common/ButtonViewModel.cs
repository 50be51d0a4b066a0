/*
 * Describes a button with an optional icon and label, a click command, a pressed colour and border
 * settings. It builds on UISelectorViewModel, which turns the selected and enabled state into a
 * current colour. SetupColors copies the theme's button style into the button's own state colours,
 * and into the icon and label when they exist. It then fixes the border to the theme divider with
 * width 1 and corner radius 3. None of the auto-properties declared here raise a change
 * notification themselves.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class ButtonViewModel : UISelectorViewModel
    {
        public bool UseTintColor
        {
            get;
            set;
        }

        public IconViewModel Icon
        {
            get;
            set;
        }

        public LabelViewModel Label
        {
            get;
            set;
        }

        public PelnoDor PressedColor
        {
            get;
            set;
        }

        public IMvxCommand Click
        {
            get;
            set;
        }

        public bool TrailingIconPosition
        {
            get;
            set;
        }

        internal override void SetupColors()
        {
            base.SetupColors();
            var theme = this.Theme;
            // Each of these colour setters in UISelectorViewModel recomputes CurrentColor, so
            // after these lines CurrentColor matches the button style for the current selected and
            // enabled state.
            this.NormalColor = theme.ButtonStyle.NormalColor;
            this.DisabledColor = theme.ButtonStyle.DisabledColor;
            this.SelectedColor = theme.ButtonStyle.SelectedColor;
            // PressedColor is stored only on the button; UISelectorViewModel's state colour logic
            // does not use it.
            this.PressedColor = theme.ButtonStyle.PressedColor;

            // If this.Icon is set, set colors accordingly, if not, let the icon handle it by setting a tint.
            if (this.Icon != null)
            {
                this.Icon.NormalColor = theme.ButtonStyle.NormalColor;
                this.Icon.DisabledColor = theme.ButtonStyle.DisabledColor;
                this.Icon.SelectedColor = theme.ButtonStyle.SelectedColor;
            }

            // Setup colors for label
            if (this.Label != null)
            {
                this.Label.NormalColor = theme.ButtonStyle.NormalColor;
                this.Label.DisabledColor = theme.ButtonStyle.DisabledColor;
                this.Label.SelectedColor = theme.ButtonStyle.SelectedColor;
            }

            // The border values are overwritten on every SetupColors call, so values set before
            // theming do not survive it; ShowBorder is left untouched.
            this.BorderColor = Theme.Divider;
            this.BorderWidth = 1.0F;
            this.BorderCornerRadius = 3.0F;

        }

        public bool ShowBorder { get; set; }

        public PelnoDor BorderColor { get; set; }

        public float BorderWidth { get; set; }

        public float BorderCornerRadius { get; set; }
    }
}
