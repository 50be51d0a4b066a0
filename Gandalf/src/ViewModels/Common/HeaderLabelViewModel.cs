/*
 * Label whose font switches to the theme's Title style each time its colors are set up.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class HeaderLabelViewModel : LabelViewModel
    {
        internal override void SetupColors()
        {
            base.SetupColors();

            this.FontStyle = Theme.FontStyles.Title;
        }
    }
}
