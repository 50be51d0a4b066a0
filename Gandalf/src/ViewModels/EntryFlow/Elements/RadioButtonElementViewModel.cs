/*
 * Holds the three-state value of a radio button and the icon that shows it. Each change of State
 * builds a new icon model from the state, so the view rebinds to a fresh instance instead of an
 * icon edited in place.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public class RadioButtonElementViewModel : MvxViewModel
    {
        public enum RadioButtonState
        {
            Undefined,
            Selected,
            Unselected
        }

        private static readonly string RadioButtonUndefinedImageName = "icon_radiobutton_s";
        private static readonly string RadioButtonSelectedImageName = "icon_dot_check_selected_s";
        private static readonly string RadioButtonDeselectedImageName = "icon_dot_denei_selected_m";

        private RadioButtonState state;
        private IconViewModel radioButtonImageModel;

        public RadioButtonElementViewModel()
        {
            // The constructor fills the fields directly with the same icon the Undefined case
            // produces, so no notifications are raised during construction.
            state = RadioButtonState.Undefined;
            radioButtonImageModel = new IconViewModel 
            {
                IconName = RadioButtonUndefinedImageName,
                NormalColor = SharedThemeManager.LightTheme.Brand,
                IsIndeterminate = true
            };
        }

        public RadioButtonState State
        {
            get
            {
                return state;
            }
            set
            {
                if (value != state)
                {
                    state = value;
                    RaisePropertyChanged(() => State);
                    // State is raised before the icon is replaced, so a handler for State still
                    // sees the old icon.
                    RadioButtonImageModel = IconViewModelFromState(state);
                }
            }
        }

        public IconViewModel RadioButtonImageModel
        {
            get
            {
                return radioButtonImageModel;
            }
            private set
            {
                // IconViewModel does not overload !=, so this is a reference comparison, and a
                // freshly built icon always differs and always raises the change.
                if (value != radioButtonImageModel)
                {
                    radioButtonImageModel = value;
                    RaisePropertyChanged(() => RadioButtonImageModel);
                }
            }
        }

        IconViewModel IconViewModelFromState(RadioButtonState state)
        {
            // Default to undefined case
            switch(state)
            {
                // Only the Undefined icon is indeterminate. Selected uses the Success color, and
                // the other states use the Brand color.
                case RadioButtonState.Undefined:
                    return new IconViewModel 
                    {
                        IconName = RadioButtonUndefinedImageName,
                        NormalColor = SharedThemeManager.LightTheme.Brand,
                        IsIndeterminate = true
                    };

                case RadioButtonState.Selected:
                    return new IconViewModel 
                    {
                        IconName = RadioButtonSelectedImageName,
                        NormalColor = SharedThemeManager.LightTheme.Success
                    };

                case RadioButtonState.Unselected:
                    return new IconViewModel 
                    {
                        IconName = RadioButtonDeselectedImageName,
                        NormalColor = SharedThemeManager.LightTheme.Brand
                    };

                // Reached only by values outside the three named states; it uses the undefined
                // image without setting IsIndeterminate.
                default:
                    return new IconViewModel
                    { 
                        IconName = RadioButtonUndefinedImageName,
                        NormalColor = SharedThemeManager.LightTheme.Brand
                    };
            }
        }
    }

}
