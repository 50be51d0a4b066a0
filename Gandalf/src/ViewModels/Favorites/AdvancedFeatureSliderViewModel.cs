/*
 * Restyles the inherited fine-tuning slider for the favorites screen. The constructor calls
 * SetupSlider once, which sets light-theme colors on the inherited AdvFeatureSlider and creates
 * light-theme labels for the title and the feature value. SelectedStep adds a step index that
 * notifies on change, kept alongside the base class state.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.FineTuning;

namespace Gandalf.ViewModels.Favorites
{
    /// <summary>
    /// Advanced feature slider view model
    /// </summary>
    public class AdvancedFeatureSliderViewModel : FineTuning.AdvancedFeatureSliderViewModel
    {
        /// <summary>
        /// Backing field of SelectedStep; it starts at 0 until a value is assigned.
        /// </summary>
        int selectedStep;
        public AdvancedFeatureSliderViewModel()
        {
            // Do the setup to have the StepIndicator look right
            SetupSlider();
        }

        private void SetupSlider()
        {
            AdvFeatureSlider.ThumbColor = SharedThemeManager.LightTheme.Element;
            AdvFeatureSlider.BackgroundColor = SharedThemeManager.LightTheme.Divider;
            AdvFeatureSlider.HighlightedColor = SharedThemeManager.LightTheme.Element;
            AdvFeatureSlider.StrokeColor = SharedThemeManager.LightTheme.Element;
            AdvFeatureSlider.ShadowColor = PelnoDor.Empty;
            FeatureValue = new LabelViewModel() 
            { 
                FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter 
            };
            TitleLabel = new LabelViewModel() 
            { 
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft 
            };
        }
        public LabelViewModel TitleLabel { get; set; }
        public LabelViewModel FeatureValue { get; set; }
        public int SelectedStep
        {
            get
            {
                return selectedStep;
            }
            set
            {
                // SetProperty raises PropertyChanged only when the new value differs from the
                // stored one, so assigning the same step again notifies nothing.
                SetProperty(ref selectedStep, value);
            }
        }
    }
}
