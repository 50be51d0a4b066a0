/*
 * Extends the label view model with a flag for showing an alert view and with an attached animated
 * alert model. Its color setup takes the centered caption font style, sets its alignment to Top,
 * and assigns it through FontStyle. That setter also copies the style's colors onto the label.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class AlertLabelViewModel : LabelViewModel
    {
        private bool _showAlertView;

        internal override void SetupColors()
        {
            base.SetupColors();

            var fontStyle = new FontStyle();
            fontStyle = Theme.FontStyles.CaptionCentered;
            fontStyle.HorizontalAlignment = Alignment.Top;
            FontStyle = fontStyle;
        }

        public bool ShowAlertView
        {
            get
            {
                return _showAlertView;
            }
            set
            {
                SetProperty(ref _showAlertView, value);
            }
        }

        AnimatedAlertViewModel animatedAlertViewModel;

        public AnimatedAlertViewModel AnimatedAlertViewModel
        {
            get
            {
                return animatedAlertViewModel;
            }
            set
            {
                SetProperty(ref animatedAlertViewModel, value);
            }
        }
    }
}
