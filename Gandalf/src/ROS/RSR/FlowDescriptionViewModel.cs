/*
 * Page element that describes the request flow's steps with three help labels and five step
 * illustrations. The parameterless constructor supplies the default step help strings, and the
 * other constructor accepts caller texts. Each text is wrapped in a centered caption label. Icons
 * and colors come from the light theme through property initializers, which run before either
 * constructor body.
 */
using Gandalf.NavigationFlow;
using Resources;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS.RSR
{
    [NavigationFlow(true)]
    public class FlowDescriptionViewModel : PageElementViewModel
    {
        public FlowDescriptionViewModel()
            : this(Strings.ROSNewRsrLabelStep1Help, Strings.ROSNewRsrLabelStep2Help, Strings.ROSNewRsrLabelStep3Help)
        { }

        public FlowDescriptionViewModel(
            string helpText1, 
            string helpText2, 
            string helpText3)
        {
            this.HelpText1 = CreateHelpText(helpText1);
            this.HelpText2 = CreateHelpText(helpText2);
            this.HelpText3 = CreateHelpText(helpText3);
        }

        #region properties

        public PelnoDor GraphicsTintColor { get; set; } = SharedThemeManager.LightTheme.Brand;

        public LabelViewModel HelpText1 { get; set; }
        public LabelViewModel HelpText2 { get; set; }
        public LabelViewModel HelpText3 { get; set; }

        public IconViewModel Step1Icon { get; set; } = CreateStepIcon("ros_entry_illustration_1_m");
        public IconViewModel Step2Icon { get; set; } = CreateStepIcon("ros_entry_illustration_2_m");
        /// <summary>
        /// The image names skip number 3: steps 3 to 5 use illustrations 4 to 6.
        /// </summary>
        public IconViewModel Step3Icon { get; set; } = CreateStepIcon("ros_entry_illustration_4_m");
        public IconViewModel Step4Icon { get; set; } = CreateStepIcon("ros_entry_illustration_5_m");
        public IconViewModel Step5Icon { get; set; } = CreateStepIcon("ros_entry_illustration_6_m");

        public PelnoDor BackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background;

        #endregion

        #region private helpers
        
        /// <summary>
        /// Builds a new label for every text, so the three help labels share no instance.
        /// </summary>
        static private LabelViewModel CreateHelpText(string text)
        {
            var labelViewModel = new LabelViewModel
            {
                Text = text,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered
            };
            return labelViewModel;
        }
        
        /// <summary>
        /// Each call builds a new icon tinted with the theme's element color, not with
        /// GraphicsTintColor.
        /// </summary>
        static private IconViewModel CreateStepIcon(string imageName)
        {
            var icon = new IconViewModel
            {
                IconName = imageName,
                NormalColor = SharedThemeManager.LightTheme.Element
            };
            return icon;
        }
        #endregion
    }
}
