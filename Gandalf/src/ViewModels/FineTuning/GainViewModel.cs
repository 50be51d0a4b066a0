/*
 * Drives the bass, middle and treble gain sliders used in fine tuning. GainViewModel owns three
 * GainSliderViewModel instances and shows them through BassMiddleTrebleSliders, where it inserts
 * or removes the middle slider at index 1 depending on whether the assigned GainInfo supports it.
 * Assigning ModelGainInfo pushes its view values into the sliders. Releasing a slider snaps it to
 * one of thirteen positions, updates its number label and calls GainViewModel.SliderChanged. That
 * method reports the old and new gains to SoundEnhancerTracker, writes all slider positions into
 * the GainInfo and hands it to the owning FineTuningViewModel, so ModelGainInfo must be assigned
 * before any slider is released.
 */
using MvvmCross.Core.ViewModels;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.Home;
using Gandalf.ViewModels.Common;
using Model;
using System;
using System.Collections.ObjectModel;

namespace Gandalf.ViewModels.FineTuning
{
    /// <summary>
    /// Wraps one slider with its title and a label that shows the gain as a whole number from 6
    /// down to -6, and reports each release to the owning GainViewModel.
    /// </summary>
    public class GainSliderViewModel : MvxViewModel
    {
        private GainViewModel owner;
        private bool volumeTextVisible;

        public GainSliderViewModel(GainViewModel owner)
        {
            this.owner = owner;

            // The slider is built with no preset marks (empty DefaultValues), so the thirteen gain
            // positions come only from the snapping in SliderChanged.
            Slider = new SliderViewModel
            {
                DefaultValues = new float[0],
                BackgroundColor = SharedThemeManager.DarkTheme.Brand,
                BackgroundEndColor = SharedThemeManager.DarkTheme.SliderTrack,
                HighlightedColor = SharedThemeManager.DarkTheme.SliderTrack,
                ThumbColor = SharedThemeManager.DarkTheme.Background3,
                DisabledColor = SharedThemeManager.DarkTheme.SliderTrack,
                SlideChanging = new MvxCommand<float>(SliderChanging),
                SlideChanged = new MvxCommand<float>(SliderChanged)
            };
            Title = new LabelViewModel { FontStyle = SharedThemeManager.DarkTheme.FontStyles.BodyLeft };
            // The initial "0" matches what ConvertGainToString gives for the middle position 0.5.
            VolumeText = new LabelViewModel
            {
                FontStyle = SharedThemeManager.DarkTheme.FontStyles.CardTitle2ActiveCenter,
                Text = "0"
            };
        }

        public LabelViewModel Title { get; private set; }

        public SliderViewModel Slider { get; private set; }

        public LabelViewModel VolumeText { get; private set; }

        public bool VolumeTextVisible
        {
            get
            {
                return this.volumeTextVisible;
            }
            set
            {
                SetProperty(ref this.volumeTextVisible, value, "VolumeTextVisible");
            }
        }

        /// <summary>
        /// Runs while the thumb is being dragged and only refreshes the label, so the value is not
        /// snapped and the owner is not told until release.
        /// </summary>
        private void SliderChanging(float value)
        {
            VolumeText.Text = ConvertGainToString(value);
        }

        /// <summary>
        /// On release the value is snapped down to k/12 with k = floor(13 * value), which splits
        /// the 0..1 range into thirteen equal bands. For example, 0.5 gives k = 6 and stays 0.5,
        /// and 0.95 gives k = 12 and becomes 1. Values of 1 or above are pinned to 1, and the owner
        /// is notified only after snapping.
        /// </summary>
        private void SliderChanged(float value)
        {
            VolumeText.Text = ConvertGainToString(value);
            if (value < 1)
            {
                Slider.ForceSetValue((float)Math.Floor(13 * value) / 12f);
            }
            else
            {
                Slider.ForceSetValue(1);
            }
            owner.SliderChanged();
        }

        /// <summary>
        /// Maps a position to 6 - floor(13 * value), so 0 shows 6, 0.5 shows 0, and anything from
        /// 12/13 upward, including 1 and above, shows -6. This agrees with the snapping: for k
        /// below 12, floor(13k/12) = k, and k = 12 is exactly 1, which takes the fixed -6 branch.
        /// </summary>
        public static string ConvertGainToString(float value)
        {
            if (value < 1)
            {
                return (-((int)Math.Floor(13 * value) - 6)).ToString();
            }
            return (-6).ToString();
        }
    }

    public class GainViewModel : MvxViewModel
    {
        #region Models
        /// <summary>
        /// Holds the sliders in display order: three entries, or two when the middle band is
        /// unsupported and UpdateGainInfo has taken the middle slider out of index 1.
        /// </summary>
        ObservableCollection<GainSliderViewModel> gainSliders = new ObservableCollection<GainSliderViewModel>();
        internal FineTuningViewModel owner;
        public FontStyle LevelFontStyle { get; set; } = SharedThemeManager.DarkTheme.FontStyles.CardTitle2ActiveCenter;
        private GainSliderViewModel bassSlider;
        private GainSliderViewModel middleSlider;
        private GainSliderViewModel trebleSlider;
        private bool enabled = true;
        private bool satifyInProgressVisible;
        private GainInfo modelGainInfo;

        public ObservableCollection<GainSliderViewModel> BassMiddleTrebleSliders { get { return this.gainSliders; } }

        public GainSliderViewModel BassSlider
        {
            get { return this.bassSlider; }
            set
            {
                if (value != this.bassSlider)
                {
                    this.bassSlider = value;
                    RaisePropertyChanged(() => BassSlider);
                }
            }
        }
        public GainSliderViewModel MiddleSlider
        {
            get { return this.middleSlider; }
            set
            {
                if (value != this.middleSlider)
                {
                    this.middleSlider = value;
                    RaisePropertyChanged(() => MiddleSlider);
                }
            }
        }
        public GainSliderViewModel TrebleSlider
        {
            get { return this.trebleSlider; }
            set
            {
                if (value != this.trebleSlider)
                {
                    this.trebleSlider = value;
                    RaisePropertyChanged(() => TrebleSlider);
                }
            }
        }

        public bool SatifyInProgressVisible
        {
            get
            {
                return this.satifyInProgressVisible;
            }
            set
            {
                SetProperty(ref this.satifyInProgressVisible, value, "SatifyInProgressVisible");
            }
        }
        public LabelViewModel SatisfyLabelModel { get; private set; }

        public bool Enabled
        {
            get { return this.enabled; }
            set
            {
                // The change is passed on only when the value actually changes, and only to
                // sliders currently in BassMiddleTrebleSliders. A middle slider taken out of the
                // collection keeps the Enabled value it had.
                if (SetProperty(ref this.enabled, value, "Enabled"))
                {
                    foreach (var slider in BassMiddleTrebleSliders)
                        slider.Slider.Enabled = value;
                }
            }
        }

        public GainInfo ModelGainInfo
        {
            get { return modelGainInfo; }
            set
            {
                // Slider positions and the presence of the middle slider are refreshed only when
                // the new GainInfo differs from the stored one.
                if (SetProperty(ref modelGainInfo, value, "ModelGainInfo"))
                {
                    UpdateGainInfo();
                }
            }
        }

        /// <summary>
        /// Expects modelGainInfo to be non-null. The middle slider's value is set even when that
        /// slider is about to be removed. The Count checks make the insert and remove run only
        /// once: with the middle band supported and two entries, the middle slider goes back to
        /// index 1 between bass and treble; without it and with three entries, index 1 (the middle
        /// slider) is removed.
        /// </summary>
        private void UpdateGainInfo()
        {
            BassSlider.Slider.Value = modelGainInfo.GetBassViewValue();
            MiddleSlider.Slider.Value = modelGainInfo.GetMiddleViewValue();
            TrebleSlider.Slider.Value = modelGainInfo.GetTrebleViewValue();

            if (modelGainInfo.MiddleSupported && BassMiddleTrebleSliders.Count == 2)
            {
                BassMiddleTrebleSliders.Insert(1, MiddleSlider);
            }
            if (!modelGainInfo.MiddleSupported && BassMiddleTrebleSliders.Count == 3)
            {
                BassMiddleTrebleSliders.RemoveAt(1);
            }
        }

        #endregion

        public GainViewModel(FineTuningViewModel owner)
        {
            this.owner = owner;

            // All three slider view models exist from the start, so UpdateGainInfo can always set
            // MiddleSlider even when it is not displayed.
            BassSlider = new GainSliderViewModel(this);
            MiddleSlider = new GainSliderViewModel(this);
            TrebleSlider = new GainSliderViewModel(this);

            gainSliders.Add(BassSlider);
            gainSliders.Add(MiddleSlider);
            gainSliders.Add(TrebleSlider);

            SatisfyLabelModel = new LabelViewModel
            {
                Text = Resources.Strings.FineTuneInformationSatisfy,
                FontStyle = SharedThemeManager.DarkTheme.FontStyles.CaptionCentered,
                NormalColor = SharedThemeManager.DarkTheme.ElementContrast
            };

            BassSlider.Title.Text = Resources.Strings.FineTuneGainLabelBass;
            MiddleSlider.Title.Text = Resources.Strings.FineTuneGainLabelMiddle;
            TrebleSlider.Title.Text = Resources.Strings.FineTuneGainLabelTreble;
        }

        /// <summary>
        /// Called by whichever slider was released, yet it reads all three slider positions, not
        /// just the one that moved.
        /// </summary>
        internal void SliderChanged()
        {
            // The tracker receives each band's stored value and the value its slider now maps to
            // through ToInt, each divided by 4, plus the selected program index, environment ID
            // and favorite state. The stored values are read here, before SetValuesFromUI
            // overwrites them.
            GainInfo currentModelGainInfo = modelGainInfo;

            // Track GAIN change
            SoundEnhancerTracker.GainChange(currentModelGainInfo.Bass / 4, currentModelGainInfo.ToInt(this.BassSlider.Slider.Value) / 4,
                    currentModelGainInfo.Middle / 4, currentModelGainInfo.ToInt(this.MiddleSlider.Slider.Value) / 4,
                    currentModelGainInfo.Treble / 4, currentModelGainInfo.ToInt(this.TrebleSlider.Slider.Value) / 4,
                    (uint)owner.ProgramManager.GetCurrentSelectedProgramIndex(), owner.ProgramManager.GetCurrentSelectedEnvironmentID(), owner.ProgramManager.IsInFavorite, "SmartPhone");


            currentModelGainInfo.SetValuesFromUI(BassSlider.Slider.Value, MiddleSlider.Slider.Value, TrebleSlider.Slider.Value);

            // Writing into the local and passing it to the owner does not go through the
            // ModelGainInfo setter, so UpdateGainInfo is not triggered by a slider release.
            owner.SetGainInfo(currentModelGainInfo);
        }
    }
}
