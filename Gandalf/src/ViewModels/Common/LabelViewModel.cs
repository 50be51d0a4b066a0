/*
 * Holds a label's text and font style for binding. Assigning a different FontStyle copies that
 * style's SelectedColor and TextColor into the selector's SelectedColor and NormalColor, so
 * changing the style also recolors the label.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class LabelViewModel : UISelectorViewModel
    {
        string _text;

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                SetProperty(ref _text, value);
            }
        }

        FontStyle _fontStyle;

        public FontStyle FontStyle
        {
            get
            {
                return _fontStyle;
            }
            set
            {
                // SetProperty returns false when the value is unchanged, so the selector colors
                // are copied only on a real change.
                if(SetProperty(ref _fontStyle, value))
                {
                    SelectedColor = _fontStyle.SelectedColor;
                    NormalColor = _fontStyle.TextColor;
                }

            }
        }

        public MvxCommand Click { get; set; }
}
}
