/*
 * Background view model whose color and image follow its color style.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class FrameBackground : ThemedMvxViewModel
    {
        private PelnoDor backgroundColor;
        private string backgroundImage;

        public FrameBackground() : this(ColorStyles.Dark) { }
        /// <summary>
        /// Setting ColorStyle here runs SetupColors only when the style differs from the initial
        /// Undefined, so Dark and Light fill in the background at construction.
        /// </summary>
        public FrameBackground(ColorStyles style)
        {
            this.ColorStyle = style;
        }

        public PelnoDor BackgroundColor
        {
            get { return backgroundColor; }
            set { SetProperty(ref backgroundColor, value); }
        }

        public string BackgroundImage
        {
            get { return backgroundImage; }
            internal set { SetProperty(ref backgroundImage, value); }
        }

        internal override void SetupColors()
        {
            base.SetupColors();

            // Light uses the theme background color with no image; every other style clears the
            // color and uses the named dark image.
            if (ColorStyle == ColorStyles.Light)
            {
                BackgroundColor = Theme.Background;
                BackgroundImage = ""; // default image for light background
            }
            else
            {
                BackgroundColor = PelnoDor.Empty;
                BackgroundImage = "back_black_iphone6";
            }
        }
    }
}
