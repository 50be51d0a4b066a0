/*
 * Shows three step indicators, one each for the noise, speech-focus and wind sound enhancer
 * features of a saved favorite. The constructor loads the feature descriptions once and builds
 * each indicator with one step per value of its feature. ReflectFromFavorite must then be called
 * to place each indicator on the favorite's stored value and on the program's default value.
 * Indicators whose feature or values cannot be matched in the favorite's program are hidden, and
 * ContainsSoundEnhancerFeatures tells the view whether any of the three remain visible.
 */
using System;
using System.Linq;
using System.Text;
using Gandalf.Helpers;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.FineTuning;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using Resources;

namespace Gandalf.ViewModels.Favorites
{
    public class SoundEnhancerSliderViewModel : MvxViewModel
    {
        #region VARIABLES

        /// <summary>
        /// Set only by ReflectFromFavorite, so it is false until that call.
        /// </summary>
        private bool containsSoundEnhancerFeatures;

        public bool ContainsSoundEnhancerFeatures
        {
            get 
            {
                return containsSoundEnhancerFeatures; 
            }
            set
            {
                if (SetProperty(ref containsSoundEnhancerFeatures, value))
                {
                }
            }
        }

        /// <summary>
        /// Each indicator is paired with the feature description it was built from, so
        /// ReflectFromFavorite can map the favorite's stored value key to a step.
        /// </summary>
        private StepIndicator noiseSlider;
        private SEFeatureDAO noise;

        private StepIndicator speechSlider;
        private SEFeatureDAO speech;

        private StepIndicator windSlider;
        private SEFeatureDAO wind;
        #endregion

        #region PROPERTIES

        public StepIndicator NoiseSlider
        {
            get { return noiseSlider; }
            private set { SetProperty(ref noiseSlider, value); }
        }

        public StepIndicator SpeechSlider
        {
            get { return speechSlider; }
            private set { SetProperty(ref speechSlider, value); }
        }

        public StepIndicator WindSlider
        {
            get { return windSlider; }
            private set { SetProperty(ref windSlider, value); }
        }

        #endregion

        public SoundEnhancerSliderViewModel(IHearingModel hearingModel)
        {
            //load the settings
            var features = SEViewModel.LoadFeatures(hearingModel);

            // Single throws unless exactly one loaded feature carries each name, so all three
            // features must exist in the loaded settings. The fields are passed by ref, so the
            // private setters and their change notifications are bypassed.
            noise = CreateFeatureIndicator(ref noiseSlider, features.Features.Single(e => e.FeatureName == "Pnr.Mode"));
            speech = CreateFeatureIndicator(ref speechSlider, features.Features.Single(e => e.FeatureName == "Speech.Focus"));
            wind = CreateFeatureIndicator(ref windSlider, features.Features.Single(e => e.FeatureName == "WindNoiseReduction"));
        }

        private SEFeatureDAO CreateFeatureIndicator(ref StepIndicator indicator, SEFeatureDAO dao)
        {
            indicator = new StepIndicator();
            indicator.Title.Text = Strings.ResourceManager.GetString(dao.FeatureNameKey);
            // The step count equals the number of values; for example, a feature with four values
            // gives steps 0 to 3.
            indicator.Steps = dao.Values.Count;
            return dao;
        }

        /// <summary>
        /// Reflect all settings from a favorite
        /// </summary>
        internal void ReflectFromFavorite(Favorite favorite)
        {
            // The hearing model is resolved from the container here rather than kept from the
            // constructor argument.
            var hearingModel = Mvx.GetSingleton<IHearingModel>();

            var hearingSystem = hearingModel.CurrentHearingSystem;
            var hearingInstrument = hearingSystem.GetHearingInstrumentWithBestAvailableState();
            // The favorite's stored program index selects the program whose features and defaults
            // are compared.
            var baseProgram = hearingInstrument.GetProgramForIndex((ProgramIndex)favorite.ProgramIndex);

            UpdateIndicatorWithFavorite(noiseSlider, noise, favorite.NoiseValue, baseProgram);
            UpdateIndicatorWithFavorite(speechSlider, speech, favorite.SpeechValue, baseProgram);
            UpdateIndicatorWithFavorite(windSlider, wind, favorite.WindValue, baseProgram);

            // For example, if only the speech indicator matched, the flag is true; if all three
            // were hidden, it is false.
            ContainsSoundEnhancerFeatures = noiseSlider.Visible || speechSlider.Visible || windSlider.Visible;

        }

        private void UpdateIndicatorWithFavorite(StepIndicator indicator, SEFeatureDAO feature, string selectedValue, IProgram baseProgram)
        {
            // A null descriptor means the program does not offer this feature, so the indicator is
            // hidden.
            var favoriteFeature = baseProgram.GetFeatureDescriptorForFeatureWithName(feature.FeatureName);
            if (favoriteFeature != null)
            {
                string basicValue = baseProgram.GetDefaultFeatureValueNameForFeatureWithName(feature.FeatureName);

                var selectedValueDAO = feature.Values.FirstOrDefault(e => e.ValueKeys.Contains(selectedValue));
                var basicValueDAO = feature.Values.FirstOrDefault(e => e.ValueKeys.Contains(basicValue));

                // If a key matches no value, the DAO stays null and the slider is hidden.
                if (selectedValueDAO != null && basicValueDAO != null)
                {
                    // Steps are positions in feature.Values, matched to the first entry whose
                    // ValueKeys contains the key. If the stored key is in the third entry and the
                    // default key in the first, SelectedStep is 2 and DefaultStep is 0.
                    indicator.SelectedStep = feature.Values.IndexOf(selectedValueDAO);
                    indicator.DefaultStep = feature.Values.IndexOf(basicValueDAO);
                    indicator.Visible = true;
                    indicator.ValueTitle.Text = Strings.ResourceManager.GetString(selectedValueDAO.DisplayNameKey);
                }
                else
                {
                    indicator.Visible = false;
                }
            }
            else
            {
                indicator.Visible = false;
            }
        }
    }
}
