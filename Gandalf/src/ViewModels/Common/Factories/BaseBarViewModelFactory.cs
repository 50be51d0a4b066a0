/*
 * Base for bar factories: SetupColors copies the fill and border colors from the page style of the
 * theme matching the given color style onto a bar.
 */
namespace Gandalf.ViewModels.Common.Factories
{
    public class BaseBarViewModelFactory
    {
        protected BaseBarViewModelFactory() { }

        protected virtual void SetupColors(BaseBarViewModel header, ColorStyles headerColorStyle)
        {
            var headerTheme = SharedThemeManager.GetTheme(headerColorStyle);
            var headerPageStyle = headerTheme.PageStyle;

            header.FillColor = headerPageStyle.FillColor;
            header.BorderColor = headerPageStyle.BorderColor;
        }
    }
}
