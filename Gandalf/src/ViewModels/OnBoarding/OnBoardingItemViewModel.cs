/*
 * Holds one onboarding page's title, body, image and video name, each exposed as a bindable
 * property that raises change notification, plus three colours taken from the shared light and
 * dark themes.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.OnBoarding
{
    public class OnBoardingItemViewModel : MvxViewModel
    {
        /// <summary>
        /// These backing fields are public, and assigning them directly skips the change
        /// notification the matching properties raise.
        /// </summary>
        public LabelViewModel title;
        public LabelViewModel body;
        public IconViewModel helpImage;
        public string helpVideo;
        /// <summary>
        /// Colour defaults are read from the theme managers when each instance is constructed and
        /// can be overwritten afterwards.
        /// </summary>
        public PelnoDor TextBoxBackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background2;
        public PelnoDor InnerViewBackgroundColor { get; set; } = SharedThemeManager.LightTheme.ElementDialog;
        public PelnoDor InnerViewBorderColor { get; set; } = SharedThemeManager.DarkTheme.Divider;

        public OnBoardingItemViewModel()
        {
        }

        public LabelViewModel Title
        {
            get
            {
                return title;
            }
            set
            {
                // Notification is raised only when the value differs, so reassigning the current
                // value is silent.
                if (value != title)
                {
                    title = value;
                    RaisePropertyChanged(() => Title);
                }
            }
        }
        public LabelViewModel Body
        {
            get
            {
                return body;
            }
            set
            {
                if (value != body)
                {
                    body = value;
                    RaisePropertyChanged(() => Body);
                }
            }
        }

        public IconViewModel HelpImage
        {
            get
            {
                return helpImage;
            }
            set
            {
                if (value != helpImage)
                {
                    helpImage = value;
                    RaisePropertyChanged(() => HelpImage);
                }
            }
        }

        public string HelpVideo
        {
            get
            {
                return helpVideo;
            }
            set
            {
                // Strings compare by value here, so an equal name passed again raises nothing.
                if (value != helpVideo)
                {
                    helpVideo = value;
                    RaisePropertyChanged(() => HelpVideo);
                }
            }
        }
    }
}
