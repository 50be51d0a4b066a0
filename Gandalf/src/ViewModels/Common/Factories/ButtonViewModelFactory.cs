/*
 * Builds button view models with an icon, a title label, a click command and a color style, each
 * enabled from the start.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common.Factories
{
    public static class ButtonViewModelFactory
    {

        /// <summary>
        /// Toolbar buttons apply the same alignment to the whole button and to its icon; Default is
        /// used when none is given.
        /// </summary>
        public static ToolbarButtonViewModel CreateToolbarButton(string iconName, string title, IMvxCommand clickCommand, ColorStyles buttonColorStyle, Alignment alignment = Alignment.Default)
        {
            var button = CreateButton<ToolbarButtonViewModel>(iconName, title, clickCommand, buttonColorStyle);
            button.HorizontalAlignment = alignment;
            button.IconHorizontalAlignment = alignment;
            return button;
        }

        public static ButtonViewModel CreateButton(string iconName, string title, IMvxCommand clickCommand, ColorStyles buttonColorStyle)
        {
            var button = CreateButton<ButtonViewModel>(iconName, title, clickCommand, buttonColorStyle);
            return button;
        }

        /// <summary>
        /// Shared builder for both public methods; T needs a parameterless constructor. The label
        /// font is always the light theme's Button1 style, whatever buttonColorStyle is.
        /// </summary>
        private static T CreateButton<T>(string iconName, string title, IMvxCommand clickCommand, ColorStyles buttonColorStyle) where T : ButtonViewModel, new()
        {
            var button = new T
            {
                Icon = new IconViewModel { IconName = iconName },
                Label = new LabelViewModel { Text = title, FontStyle = SharedThemeManager.LightTheme.FontStyles.Button1 },
                Enabled = true,
                Click = clickCommand,
                ColorStyle = buttonColorStyle
            };

            return button;
        }
    }
}
