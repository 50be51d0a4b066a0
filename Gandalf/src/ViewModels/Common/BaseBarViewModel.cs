/*
 * Provides the common state of a bar, shared here by HeaderViewModel and FooterViewModel: a fill
 * colour, a border colour and a visibility flag. Each is set through SetProperty so a bound view
 * is notified. SetupColors copies both colours from the current theme's page style.
 */
namespace Gandalf.ViewModels.Common
{
    using MvvmCross.Core.ViewModels;
    using Gandalf.Classes;

    public class BaseBarViewModel : ThemedMvxViewModel
    {
        private PelnoDor _fillColor;
        private PelnoDor _borderColor;
        /// <summary>
        /// Bars are visible unless a caller hides them.
        /// </summary>
        private bool _showView = true;

        public PelnoDor FillColor
        {
            get
            {
                return _fillColor;
            }
            set
            {
                SetProperty(ref _fillColor, value);
            }
        }

        public PelnoDor BorderColor
        {
            get
            {
                return _borderColor;
            }
            set
            {
                SetProperty(ref _borderColor, value);
            }
        }
        public bool ShowView
        {
            get { return _showView; }
            set { SetProperty(ref _showView, value); }
        }

        /// <summary>
        /// Subclasses such as HeaderViewModel call this first and then style their own children, so
        /// the bar colours are in place before the buttons are restyled.
        /// </summary>
        internal override void SetupColors()
        {
            var theme = this.Theme;
            var pageStyle = theme.PageStyle;
            FillColor = pageStyle.FillColor;
            BorderColor = pageStyle.BorderColor;
        }
    }
}
