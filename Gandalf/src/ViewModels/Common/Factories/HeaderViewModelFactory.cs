/*
 * Builds header view models with a title and color style, optionally with Cancel and Save buttons.
 */
namespace Gandalf.ViewModels.Common.Factories
{
    public class HeaderViewModelFactory : BaseBarViewModelFactory
    {
        private HeaderViewModelFactory() { }

        /// <summary>
        /// AddButton returns the header, so the calls chain: Cancel goes on the left and Save on
        /// the right, both with localized labels.
        /// </summary>
        public static HeaderViewModel CreateSaveHeader(string title, ColorStyles headerColorStyle, MvvmCross.Core.ViewModels.IMvxCommand saveCommand, MvvmCross.Core.ViewModels.IMvxCommand cancelCommand)
        {
            return CreateHeader(title, headerColorStyle)
                .AddButton(Resources.Strings.SystemSaveHeaderLabelCancel, cancelCommand, Alignment.Left)
                .AddButton(Resources.Strings.SystemSaveHeaderLabelSave, saveCommand, Alignment.Right);
        }

        public static HeaderViewModel CreateHeader(string title, ColorStyles headerColorStyle)
        {
            var result = new HeaderViewModel();

            // Sets the text on the header's existing Title label rather than replacing the label.
            result.Title.Text = title;
            result.ColorStyle = headerColorStyle;
            return result;
        }

        private static FontStyle GetFontStyle(ColorStyles headerColorStyle)
        {
            var theme = SharedThemeManager.GetTheme(headerColorStyle);
            return theme.FontStyles.Title;
        }
    }
}
