/*
 * Provides a page element with a centered caption, a centered message, a tinted icon and a
 * bordered install button. Caption, Text, Icon and InstallButton are change-notifying properties
 * set through SetProperty, so a bound view updates whenever one of them is replaced. The
 * constructor builds the labels and the icon from its optional arguments. The install button is
 * created for each instance by a static factory when the field is initialized.
 */
using Common;
using Model;
using Resources;
using System.Net.Http;
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ROS.RFU.States;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Plugin.Geolocator;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ROS.RFU
{
    public class RfuDetailsHeaderViewModel : PageElementViewModel
    {
        private const string DefaultIconName = "menu_firmupdate_s";
        private LabelViewModel captionModel;
        private LabelViewModel textModel;
        private IconViewModel iconModel;
        /// <summary>
        /// This initializer runs before the constructor body, so every new instance starts with its
        /// own install button.
        /// </summary>
        private ButtonViewModel installButton = CreateInstallButton();

        /// <summary>
        /// All arguments are optional. A caller that passes nothing gets labels built from null
        /// text and the default icon name.
        /// </summary>
        public RfuDetailsHeaderViewModel(string caption = null, string text = null, string imageName = DefaultIconName)
        {
            Caption = CreateCaptionHeader(caption);
            Text = CreateMessageLabel(text);
            Icon = RosStylingHelper.CreateTintedIcon(imageName);
        }

        private LabelViewModel CreateMessageLabel(string text) => RosStylingHelper.CreateMessageLabel(text).CenterAligned();
        private LabelViewModel CreateCaptionHeader(string caption) => RosStylingHelper.CreateMessageLabel(caption).CenterAligned().Weighted("");

        public LabelViewModel Caption
        {
            get { return captionModel; }
            set { SetProperty(ref captionModel, value); }
        }

        public LabelViewModel Text
        {
            get { return textModel; }
            set { SetProperty(ref textModel, value); }
        }

        public IconViewModel Icon
        {
            get { return iconModel; }
            set { SetProperty(ref iconModel, value); }
        }
        
        public ButtonViewModel InstallButton
        {
            get { return installButton; }
            set { SetProperty(ref installButton, value); }
        }

        /// <summary>
        /// The border is styled after the object initializer: brand color, width 1, corner radius
        /// 4, and ShowBorder turned on.
        /// </summary>
        private static ButtonViewModel CreateInstallButton()
        {
            var button = new ButtonViewModel
            {
                Label = new LabelViewModel
                {
                    FontStyle = CreateButtonFont(),
                    Text = Resources.Strings.RemoteOptimizationRFUUpdateButtonInstall,
                }
            };

            button.BorderColor = SharedThemeManager.LightTheme.Brand;
            button.BorderWidth = 1;
            button.BorderCornerRadius = 4;
            button.ShowBorder = true;

            return button;
        }

        /// <summary>
        /// Takes the theme's centered active smart-button font and makes it bold, brand-colored to
        /// match the border, and normal-cased.
        /// </summary>
        private static FontStyle CreateButtonFont() 
            => SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter.Bolded().Colored(SharedThemeManager.LightTheme.Brand).NormalCased();
    }
}
