/*
 * Connects three sound-enhancer sliders (noise, speech and wind) to an owning
 * SoundEnhancerViewModel. Each slider is paired with a value-mapping object. That object builds
 * the slider's step positions, supplies its device value and default, and snaps a released value
 * to the closest step before the matching owner command receives it. The constructor does not set
 * owner, so it must be assigned before any member that reads it is used. PrepareSliders configures
 * only sliders whose descriptor exists on the owner, then CheckVisibility hides sliders according
 * to the owner's hide and not-allowed flags.
 */
using MvvmCross.Core.ViewModels;
using Gandalf.Classes;
using Gandalf.ViewModels.FineTuning;
using Model;
using System;

namespace Gandalf.ViewModels.FineTuning
{
    public class SoundEnhancerSliderViewModel : MvxViewModel
    {
        #region Models
        private AdvancedFeatureSliderViewModel noiseSlider;
        private AdvancedFeatureSliderViewModel speechSlider;
        private AdvancedFeatureSliderViewModel windSlider;

        public AdvancedFeatureSliderViewModel NoiseSlider
        {
            get
            {
                return noiseSlider;
            }
            set
            {
                if(noiseSlider != value)
                {
                    noiseSlider = value;
                    RaisePropertyChanged(() => NoiseSlider);
                }
            }
        }

        public AdvancedFeatureSliderViewModel SpeechSlider
        {
            get
            {
                return speechSlider;
            }
            private set
            {
                if(value != speechSlider)
                {
                    speechSlider = value;
                    RaisePropertyChanged(() => SpeechSlider);
                }
            }
        }

        public AdvancedFeatureSliderViewModel WindSlider
        {
            get
            {
                return windSlider;
            }
            private set
            {
                if(value != windSlider)
                {
                    windSlider = value;
                    RaisePropertyChanged(() => WindSlider);
                }
            }
        }
        #endregion

        #region Flags
        /// <summary>
        /// Read from the owner on every access; no change notification is raised here when the
        /// owner's value changes.
        /// </summary>
        public bool ResetSoundEnhancerAllowed
        {
            get
            {
                return owner.ResetSoundEnhancerAllowed;
            }
        }
        #endregion

        /// <summary>
        /// Assigned from outside after construction. Cleanup, the flag accessors, PrepareSliders,
        /// CheckVisibility, ResetSoundEnhancer and every Changed handler dereference it, while the
        /// constructor, ApplyColorsOnSlider and the Changing handlers do not.
        /// </summary>
        internal SoundEnhancerViewModel owner;

        /// <summary>
        /// PrepareSliders and the matching Changed handler use the same mapper instance, which
        /// builds the step array and later snaps released values.
        /// </summary>
        internal Classes.NoiseSliderAdvancedFeaturesValueMapping noiseMapper;
        internal Classes.SpeechSliderAdvancedFeaturesValueMapping speechMapper;
        internal Classes.WindSliderAdvancedFeaturesValueMapping windMapper;

        /// <summary>
        /// Sliders get their theme colors and drag commands here but no steps, values or titles;
        /// those come from PrepareSliders once owner and its descriptors are available.
        /// </summary>
        public SoundEnhancerSliderViewModel()
        {
            noiseMapper = new Classes.NoiseSliderAdvancedFeaturesValueMapping();
            speechMapper = new Classes.SpeechSliderAdvancedFeaturesValueMapping();
            windMapper = new Classes.WindSliderAdvancedFeaturesValueMapping();

            NoiseSlider = new AdvancedFeatureSliderViewModel();
            SpeechSlider = new AdvancedFeatureSliderViewModel();
            WindSlider = new AdvancedFeatureSliderViewModel();

            ApplyColorsOnSlider(NoiseSlider);
            ApplyColorsOnSlider(SpeechSlider);
            ApplyColorsOnSlider(WindSlider);

            NoiseSlider.AdvFeatureSlider.SlideChanging = new MvxCommand<float>(DoNoiseSliderChanging);
            NoiseSlider.AdvFeatureSlider.SlideChanged = new MvxCommand<float>(DoNoiseSliderChanged);
            SpeechSlider.AdvFeatureSlider.SlideChanging = new MvxCommand<float>(DoSpeechSliderChanging);
            SpeechSlider.AdvFeatureSlider.SlideChanged = new MvxCommand<float>(DoSpeechSliderChanged);
            WindSlider.AdvFeatureSlider.SlideChanging = new MvxCommand<float>(DoWindSliderChanging);
            WindSlider.AdvFeatureSlider.SlideChanged = new MvxCommand<float>(DoWindSliderChanged);
        }

        public void Cleanup()
        {
            owner.Cleanup();
        }

        /// <summary>
        /// Sets only the four colors from the current theme; values, steps and commands are left as
        /// they are.
        /// </summary>
        public void ApplyColorsOnSlider(AdvancedFeatureSliderViewModel sliderModel)
        {
            sliderModel.AdvFeatureSlider.BackgroundColor = SharedThemeManager.Theme.SliderTrack;
            sliderModel.AdvFeatureSlider.HighlightedColor = SharedThemeManager.Theme.Background3;
            sliderModel.AdvFeatureSlider.DisabledColor = SharedThemeManager.Theme.Brand;
            sliderModel.AdvFeatureSlider.ThumbColor = SharedThemeManager.Theme.Background3;
        }

        #region OnSoundEnhancerSliderSlider Events
        /// <summary>
        /// The Changing handlers are empty, so dragging neither snaps the value nor reaches the
        /// owner. They are virtual, so a subclass can react during a drag.
        /// </summary>
        internal virtual void DoNoiseSliderChanging(float value)
        {
        }

        /// <summary>
        /// On release the mapper picks the closest step and the slider is moved to it. Only then is
        /// the owner command executed, with the snapped value rather than the raw one.
        /// </summary>
        internal virtual void DoNoiseSliderChanged(float value)
        {
            float calcValue = noiseMapper.CalculatedClosestStep(value);

            NoiseSlider.AdvFeatureSlider.Value = calcValue;
            owner.OnNoiseSliderChangedCommand.Execute(calcValue);
        }

        internal virtual void DoSpeechSliderChanging(float value)
        {
        }

        /// <summary>
        /// Same release sequence as the noise slider, using speechMapper and
        /// OnSpeechFocusSliderChangedCommand.
        /// </summary>
        internal virtual void DoSpeechSliderChanged(float value)
        {
            float calcValue = speechMapper.CalculatedClosestStep(value);

            SpeechSlider.AdvFeatureSlider.Value = calcValue;
            owner.OnSpeechFocusSliderChangedCommand.Execute(calcValue);
        }

        internal virtual void DoWindSliderChanging(float value)
        {
        }

        /// <summary>
        /// Same release sequence, using windMapper and OnWindSliderChangedCommand.
        /// </summary>
        internal virtual void DoWindSliderChanged(float value)
        {
            float calcValue = windMapper.CalculatedClosestStep(value);

            WindSlider.AdvFeatureSlider.Value = calcValue;
            owner.OnWindSliderChangedCommand.Execute(calcValue);
        }
        #endregion

        /// <summary>
        /// The noise slider gets the steps the mapper derives from SoundEnhancerNoiseMaximumValue
        /// truncated to int, while speech and wind each use CalculateSteps(3). In every branch
        /// Steps is set to the length of the array actually produced. A null descriptor leaves that
        /// slider with its constructor defaults, but CheckVisibility still runs for all three.
        /// </summary>
        public void PrepareSliders()
        {
            if (owner.PNRDescriptor != null)
            {
                float[] steps = noiseMapper.CalculateSteps((int)noiseMapper.SoundEnhancerNoiseMaximumValue);
                NoiseSlider.AdvFeatureSlider.DefaultValues = steps;
                NoiseSlider.AdvFeatureSlider.Value = noiseMapper.SliderValueFromDevice(true);
                NoiseSlider.AdvFeatureSlider.DefaultValue = noiseMapper.SliderDefaultValueFromDevice(true);
                NoiseSlider.Title = Resources.Strings.FineTuneSoundEnhancerSliderTitleNoise;
                NoiseSlider.Steps = steps.Length;
            }

            if (owner.SpeechFocusDescriptor != null)
            {
                float[] steps = speechMapper.CalculateSteps(3);
                SpeechSlider.AdvFeatureSlider.DefaultValues = steps;
                SpeechSlider.AdvFeatureSlider.Value = speechMapper.SliderValueFromDevice(true);
                SpeechSlider.AdvFeatureSlider.DefaultValue = speechMapper.SliderDefaultValueFromDevice(true);
                SpeechSlider.Title = Resources.Strings.FineTuneSoundEnhancerSliderTitleSpeech;
                SpeechSlider.Steps = steps.Length;
            }

            if (owner.WindNoiseDescriptor != null)
            {
                float[] steps = windMapper.CalculateSteps(3);
                WindSlider.AdvFeatureSlider.DefaultValues = steps;
                WindSlider.AdvFeatureSlider.Value = windMapper.SliderValueFromDevice(true);
                WindSlider.AdvFeatureSlider.DefaultValue = windMapper.SliderDefaultValueFromDevice(true);
                WindSlider.Title = Resources.Strings.FineTuneSoundEnhancerSliderTitleWind;
                WindSlider.Steps = steps.Length;
            }

            CheckVisibility();
        }

        /// <summary>
        /// Each slider's Hidden is recomputed on every call from its hide or not-allowed flag,
        /// regardless of whether its descriptor exists, so a flag turning false shows the slider
        /// again.
        /// </summary>
        public void CheckVisibility()
        {
            if (owner.HideSoundEnhancerPNRSlider || owner.ModifySoundEnhancerPNRNotAllowed)
                NoiseSlider.Hidden = true;
            else
                NoiseSlider.Hidden = false;

            if (owner.HideSoundEnhancerSpeechFocusSlider || owner.ModifySoundEnhancerSpeechFocusNotAllowed)
                SpeechSlider.Hidden = true;
            else
                SpeechSlider.Hidden = false;

            if (owner.HideSoundEnhancerWindNoiseSlider || owner.ModifySoundEnhancerWindNoiseReductionNotAllowed)
                WindSlider.Hidden = true;
            else
                WindSlider.Hidden = false;
        }

        public bool ShouldSoundEnhancerBeShown()
        {
            return owner.ShouldSoundEnhancerBeShown;
        }

        /// <summary>
        /// The reset runs entirely through the owner's command; this call does not change any
        /// slider values here.
        /// </summary>
        public void ResetSoundEnhancer()
        {
            owner.OnResetSoundEnhancerCommand.Execute();
        }
    }
}
