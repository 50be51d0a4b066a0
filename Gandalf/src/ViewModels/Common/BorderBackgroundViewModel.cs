/*
 * Holds the fill and border colours of a bordered background. Each setter raises a change
 * notification on every assignment, even when the value is the same.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class BorderBackgroundViewModel : MvxViewModel
    {
        private PelnoDor _fillColor;
        private PelnoDor _borderColor;

        public PelnoDor FillColor
        {
            get
            {
                return this._fillColor;
            }
            set
            {
                this._fillColor = value;
                // This uses RaisePropertyChanged directly instead of SetProperty, so assigning an
                // equal colour still notifies the view.
                RaisePropertyChanged(() => FillColor);
            }
        }

        public PelnoDor BorderColor
        {
            get
            {
                return this._borderColor;
            }
            set
            {
                this._borderColor = value;
                RaisePropertyChanged(() => BorderColor);
            }
        }


    }
}
