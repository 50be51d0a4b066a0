/*
 * Builds the favourite summary of bass, middle and treble gain from a stored favourite. The
 * constructor creates three sliders and seeds them from the favourite's left gain info, or the
 * right one when left is null. It fills the Gains list, including middle only when the hearing
 * instrument reports support, and then themes each slider. The level properties turn each slider's
 * 0..1 value into a "dB" label. Each read also stores that label in the matching Db label
 * property.
 */
using Gandalf.Home;
using Gandalf.Utils;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.FineTuning;
using Model;
using System.Collections.ObjectModel;
using Resources;

namespace Gandalf.ViewModels.Favorites
{
    public class GainViewModel : Gandalf.ViewModels.FineTuning.GainViewModel
    {
        public LabelViewModel TitleLabel { get; set; }

        public LabelViewModel TrebleDbLabel { get; set; }

        public LabelViewModel MidDbLabel { get; set; }

        public LabelViewModel BassDbLabel { get; set; }

        /// <summary>
        /// Backing list for Gains; SetProperty in the setter raises the change notification when
        /// the whole collection is replaced.
        /// </summary>
        public ObservableCollection<GainInfoViewModel> gains = new ObservableCollection<GainInfoViewModel>();

        public ObservableCollection<GainInfoViewModel> Gains
        {
            get { return gains; }
            set { SetProperty(ref gains, value); }
        }

        public PelnoDor CenterLineColor
        {
            get
            {
                return SharedThemeManager.LightTheme.Divider;
            }
        }

        /// <summary>
        /// Field initializer, so the light-theme font styles are read before the constructor body
        /// runs and the label getters below can use them.
        /// </summary>
        private IFontStyles LightFontStyles = SharedThemeManager.LightTheme.FontStyles;


        /// <summary>
        /// Each read builds a fresh LabelViewModel, so repeated bindings get separate instances
        /// with the same text and style.
        /// </summary>
        public LabelViewModel TrebleLabel
        {
            get { return new LabelViewModel { Text = Resources.Strings.FavoriteDetailsSummaryGainLabelTreble, FontStyle = LightFontStyles.SmartButtonActiveCenter }; }
        }

        public LabelViewModel MiddleLabel
        {
            get { return new LabelViewModel { Text = Resources.Strings.FavoriteDetailsSummaryGainLabelMiddle, FontStyle = LightFontStyles.SmartButtonActiveCenter }; }
        }

        public LabelViewModel BassLabel
        {
            get { return new LabelViewModel { Text = Resources.Strings.FavoriteDetailsSummaryGainLabelBass, FontStyle = LightFontStyles.SmartButtonActiveCenter }; }
        }

        public LabelViewModel BassSliderLevel
        {
            get
            {
                // Assigning inside the getter means BassDbLabel always holds the label from the
                // latest read of BassSliderLevel.
                return BassDbLabel = new LabelViewModel { Text = GetGainValueAsInt(BassSlider.Slider.Value), FontStyle = LightFontStyles.SmartButtonActiveCenter };
            }
        }

        public LabelViewModel MidSliderLevel
        {
            get
            {
                return MidDbLabel = new LabelViewModel { Text = GetGainValueAsInt(MiddleSlider.Slider.Value), FontStyle = LightFontStyles.SmartButtonActiveCenter };
            }
        }

        public LabelViewModel TrebleSliderLevel
        {
            get
            {
                return TrebleDbLabel = new LabelViewModel { Text = GetGainValueAsInt(TrebleSlider.Slider.Value), FontStyle = LightFontStyles.SmartButtonActiveCenter };
            }
        }

        public GainViewModel(Favorite favorite, IHearingSystem system)
            : base(null)
        {
            // Uses the light theme regardless of any current theme, like the rest of this summary.
            TitleLabel = new LabelViewModel
            {
                Text = Resources.Strings.FavoriteDetailsSummaryGainSectionHeader,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter
            };
            // Must run before the ApplyColorsOnSlider calls, because UpdateGainInfo creates the
            // three slider objects those calls style.
            UpdateGainInfo(favorite, system);
            ApplyColorsOnSlider(BassSlider);
            ApplyColorsOnSlider(MiddleSlider);
            ApplyColorsOnSlider(TrebleSlider);
        }

        private void UpdateGainInfo(Favorite favorite, IHearingSystem system)
        {
            // Each slider is recreated with this view model as its constructor argument, replacing
            // any slider the base class held.
            BassSlider = new GainSliderViewModel(this);
            MiddleSlider = new GainSliderViewModel(this);
            TrebleSlider = new GainSliderViewModel(this);

            // The left ear's settings take priority; the right ear's gain info is used only when
            // the favourite has none for the left.
            GainInfo gainInfo = favorite.GainInfoLeft ?? favorite.GainInfoRight;
            BassSlider.Slider.Value = gainInfo.GetBassViewValue();
            MiddleSlider.Slider.Value = gainInfo.GetMiddleViewValue();
            TrebleSlider.Slider.Value = gainInfo.GetTrebleViewValue();
            // Middle support comes from the instrument in the best available state, not from the
            // favourite's stored gain info.
            BuildGains(gainInfo, system.GetHearingInstrumentWithBestAvailableState().GainInfo.MiddleSupported);
        }

        /// <summary>
        /// Appends in bass, middle, treble order without clearing Gains first, so a second call
        /// would add duplicate entries.
        /// </summary>
        private void BuildGains(GainInfo modelGainInfo, bool middleSupported)
        {
            Gains.Add(new GainInfoViewModel(Strings.FavoriteDetailsSummaryGainLabelBass, modelGainInfo.GetBassViewValue()));

            if (middleSupported)
            {
                Gains.Add(new GainInfoViewModel(Strings.FavoriteDetailsSummaryGainLabelMiddle, modelGainInfo.GetMiddleViewValue()));
            }

            Gains.Add(new GainInfoViewModel(Strings.FavoriteDetailsSummaryGainLabelTreble, modelGainInfo.GetTrebleViewValue()));
        }

        private void ApplyColorsOnSlider(GainSliderViewModel sliderModel)
        {
            // Unwraps the gain slider so the shared colour code works on its inner
            // SliderViewModel.
            ApplyColorsOnSlider(sliderModel.Slider);
        }

        private void ApplyColorsOnSlider(SliderViewModel sliderModel)
        {
            sliderModel.BackgroundColor = SharedThemeManager.LightTheme.Element;
            sliderModel.BackgroundEndColor = SharedThemeManager.LightTheme.Element;
            sliderModel.HighlightedColor = SharedThemeManager.LightTheme.Divider;
            sliderModel.ThumbColor = SharedThemeManager.LightTheme.Element;
            sliderModel.DisabledColor = SharedThemeManager.LightTheme.Element;
            sliderModel.StrokeColor = SharedThemeManager.LightTheme.Element;
            // An empty shadow colour gives the summary sliders a flat look alongside the Element
            // and Divider colours above.
            sliderModel.ShadowColor = PelnoDor.Empty;
        }

        private string GetGainValueAsInt(float value)
        {
            // Maps slider 0..1 to +6..-6 dB: 0 gives "6 dB", 0.5 gives "0 dB", 1 gives "-6 dB".
            // Math.Round rounds half to even, so 0.125 → 12 × 0.125 = 1.5 → 2 → "4 dB".
            int gain = 6 - (int)System.Math.Round(12 * value);
            return gain + " dB";
        }

    }
}
