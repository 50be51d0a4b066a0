/*
 * Builds footer view models that carry only the given color style; the private constructor leaves
 * only the static method.
 */
namespace Gandalf.ViewModels.Common.Factories
{
    public class FooterViewModelFactory : BaseBarViewModelFactory
    {
        private FooterViewModelFactory() { }

        public static FooterViewModel CreateFooter(ColorStyles footerColorStyle)
        {
            var result = new FooterViewModel();

            result.ColorStyle = footerColorStyle;
            return result;
        }

    }
}
