using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class ThemedMvxViewModel : MvxViewModel
    {
        /// <summary>
        /// Starts as Undefined so the first assignment of any real style counts as a change and
        /// runs SetupColors.
        /// </summary>
        ColorStyles _colorStyle = ColorStyles.Undefined; 

        /// <summary>
        /// Gets or sets the color style of this ViewModel, which should be used to render the corresponding View accordingly.
        /// </summary>
        public ColorStyles ColorStyle 
        {
            get => _colorStyle;
            set
            {
                // SetupColors runs only when the style really changes; assigning the same style
                // again does not reapply colors.
                var changed = SetProperty(ref _colorStyle, value);

                if (changed)
                    this.SetupColors();
            }
        }

        /// <summary>
        /// Should be called every time the ColorStyle is changed, so the ViewModel could re-adjust its colors, setC References accordingly..
        /// </summary>
        internal virtual void SetupColors() { }

        /// <summary>
        /// Resolved on each read, so it follows the current ColorStyle.
        /// </summary>
        internal IAppTheme Theme => SharedThemeManager.GetTheme(this.ColorStyle);
    }
}
