/*
 * Holds the bindable state of a step indicator: title and value labels, step count, default and
 * selected step, stroke and fill colors, and visibility. The constructor sets both labels and both
 * colors to light-theme values. Each setter goes through SetProperty, which stores the value and
 * raises PropertyChanged only when it differs from the current one.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class StepIndicator : MvvmCross.Core.ViewModels.MvxViewModel
    {
        private int steps;
        private int defaultStep;
        private int selectedStep;
        private LabelViewModel title;
        private LabelViewModel valueTitle;
        private PelnoDor strokeColor;
        private PelnoDor fillColor;
        private bool visible;

        /// <summary>
        /// Both labels share the contrast color and the centered smart-button font; fill uses the
        /// theme element color and stroke the divider color.
        /// </summary>
        public StepIndicator()
        {
            Title = new LabelViewModel {
                NormalColor = SharedThemeManager.LightTheme.ElementContrast,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter
            };

            ValueTitle = new LabelViewModel
            {
                NormalColor = SharedThemeManager.LightTheme.ElementContrast,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter
            };

            FillColor = SharedThemeManager.LightTheme.Element;
            StrokeColor = SharedThemeManager.LightTheme.Divider;
        }

        public LabelViewModel Title
        {
            get
            {
                return title;
            }
            set
            {
                if (SetProperty(ref title, value))
                {
                }
            }
        }

        public LabelViewModel ValueTitle
        {
            get
            {
                return valueTitle;
            }
            set
            {
                if (SetProperty(ref valueTitle, value))
                {
                }
            }
        }

        /// <summary>
        /// Visible starts false until a caller sets it.
        /// </summary>
        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                if (SetProperty(ref visible, value))
                {
                }
            }
        }

        /// <summary>
        /// Step values are stored as given; nothing here ties SelectedStep or DefaultStep to the
        /// range of Steps, so callers keep them consistent.
        /// </summary>
        public int Steps
        {
            get
            {
                return steps;
            }
            set
            {
                if (SetProperty(ref steps, value))
                {
                }
            }
        }
		public int DefaultStep
		{
			get
			{
				return defaultStep;
			}
			set
			{
				if (SetProperty(ref defaultStep, value))
				{
				}
			}
		}
        public int SelectedStep
        {
            get
            {
                return selectedStep;
            }
            set
            {
                if (SetProperty(ref selectedStep, value))
                {
                }
            }
        }

        /// <summary>
        /// Colors set after construction replace the light-theme defaults and notify the view.
        /// </summary>
        public PelnoDor StrokeColor
        {
            get
            {
                return strokeColor;
            }
            set
            {
                if (SetProperty(ref strokeColor, value))
                {
                }
            }
        }

        public PelnoDor FillColor
        {
            get
            {
                return fillColor;
            }
            set
            {
                if (SetProperty(ref fillColor, value))
                {
                }
            }
        }
    }
}
