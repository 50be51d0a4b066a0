/*
 * Bindable state for a toggle switch: background and selected colors, the on/off value, and
 * whether it is enabled.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common
{
    public class SwitchViewModel : MvvmCross.Core.ViewModels.MvxViewModel
    {
        private PelnoDor backgroundColor;
        private PelnoDor selectedColor;
        private bool selectedValue;
        private bool enabled;

        /// <summary>
        /// Only the selected color gets a default, the light theme brand color; BackgroundColor
        /// keeps the default value of PelnoDor until set.
        /// </summary>
        public SwitchViewModel()
        {
            SelectedColor = SharedThemeManager.LightTheme.Brand;
        }

        public PelnoDor BackgroundColor
        {
            get
            {
                return backgroundColor;
            }
            // Both color setters raise a change on every assignment, unlike SelectedValue and
            // Enabled, which notify only when the value differs.
            set
            {
                backgroundColor = value;
                RaisePropertyChanged("BackgroundColor");
            }
        }

        public PelnoDor SelectedColor
        {
            get
            {
                return selectedColor;
            }
            set
            {
                selectedColor = value;
                RaisePropertyChanged("SelectedColor");
            }
        }

        public bool SelectedValue
        {
            get
            {
                return selectedValue;
            }
            set
            {
                if(selectedValue != value) {
                    selectedValue = value;
                    RaisePropertyChanged("SelectedValue");
                }
            }
        }

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                if (enabled != value) {
                    enabled = value;
                    RaisePropertyChanged(() => Enabled);
                }
            }
        }
    }
}
