/*
 * Holds an error message together with its text colour, font style and visibility. The colour has
 * a private setter and is taken from the font style's NormalColor whenever FontStyle is assigned.
 * A new label starts with the light theme's brand colour at size 12 and is hidden.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class ErrorLabelViewModel : MvxViewModel
    {
        private string _errorText;
        private PelnoDor _errorTextColor;
        private bool _isVisible;
        private FontStyle _fontStyle;

        public string ErrorText
        {
            get{
                return _errorText;
            }
            set{
                _errorText = value;
                RaisePropertyChanged(() => ErrorText);
            }
        }

        public PelnoDor ErrorTextColor
        {
            get{
                return _errorTextColor;
            }
            // Private, so the only way to change the colour from outside is to assign a new
            // FontStyle.
            private set{
                _errorTextColor = value;
                RaisePropertyChanged(() => ErrorTextColor);
            }
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
                RaisePropertyChanged(() => IsVisible);
            }
        }

        public FontStyle FontStyle{
            get{
                return _fontStyle;
            }
            set{
                _fontStyle = value;
                // This assigns the backing field, not the property, so assigning FontStyle raises
                // no notification for either FontStyle or ErrorTextColor.
                _errorTextColor = _fontStyle.NormalColor;
            }
        }

        public ErrorLabelViewModel(){
            // The style goes through the FontStyle setter, so ErrorTextColor also starts as the
            // light theme's brand colour.
            FontStyle = new FontStyle{ NormalColor = Gandalf.SharedThemeManager.LightTheme.Brand, Size = 12 };
            IsVisible = false;
        }
    }
}
