/*
 * Volume variant of a paired mute slider. The top slider controls the right instrument, and the
 * bottom slider controls the left instrument when IsSplit is set and both otherwise. Each user
 * action runs inside DelayHearingUpdates: it calls the base handler, writes microphone volume or
 * mute, informs the owner's card model, hides the cards while dragging and shows them when done,
 * and logs the change to a tracker. A slider value from 0 to 1 is written as a byte from 1 to 255.
 */
using ReSound.XPlatform.Helpers;
using Gandalf.ViewModels;
using Common.Tracking;
using Gandalf.Utils;
using Gandalf.Managers.VolumeManager;
using Gandalf.ViewModels.Common;

namespace Gandalf.Home
{
    public class VolumeSliderPairViewModel : SliderPairViewModel
    {
        private HomeViewModel owner;

        /// <summary>
        /// Both sliders are styled before the owner is stored; ApplyStyle does not use the owner.
        /// </summary>
        public VolumeSliderPairViewModel(IVolumeManager volumeManager, HomeViewModel owner) : base(volumeManager) {
            ApplyStyle(TopSlider);
            ApplyStyle(BottomSlider);

            this.owner = owner;
        }


        internal override bool IsVolumeSlider {
            get { return true; }
        }

        /// <summary>
        /// Top mute affects only the right side.
        /// </summary>
        internal override void DoTopMuteUnMuteCommand(bool muted)
        {
            DelayHearingUpdates(() =>
            {
                base.DoTopMuteUnMuteCommand(muted);
                TopSlider.Muted = muted;

                SetMicrophoneMuteRight(muted);
                owner.CardModel.VolumeAdjustedByUser();
                MuteTracker.VolumeMuted("Right", muted,
                    owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                    (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                    owner.ProgramManager.IsInFavorite, "Volume", "SmartPhone");
            });
        }

        /// <summary>
        /// The old UI value is read before the write, so the tracker gets a before/after pair. The
        /// byte is 1 + value × 254, truncated: 0 gives 1, 0.5 gives 128, 1 gives 255 and 0.999
        /// gives 254.
        /// </summary>
        internal override void DoTopSliderChanged(float value)
        {
            DelayHearingUpdates(() =>
            {
                base.DoTopSliderChanged(value);
                int oldValue = VolumeMapper.FromVolumeToUi(GetMicrophoneVolumeRight());

                SetMicrophoneVolumeRight((byte)(1f + value * 254f));
                int newValue = VolumeMapper.FromSliderToUi(value);

                owner.CardModel.VolumeChangedByUser(VolumeMapper.FromSliderToUi(value).ToString(), false, true);
                owner.CardModel.VolumeAdjustedByUser();
                owner.CardsVisible = true;
                VolumeTracker.VolumeChanged("Right", oldValue, newValue,
                    owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                    (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                    "Volume", owner.ProgramManager.IsInFavorite, "SmartPhone");
            });
        }

        /// <summary>
        /// Called while dragging: the card model gets the live UI value, and the cards stay hidden
        /// until DoTopSliderChanged shows them again.
        /// </summary>
        internal override void DoTopSliderChanging(float value)
        {
            DelayHearingUpdates(() =>
            {
                base.DoTopSliderChanging(value);
                owner.CardModel.VolumeChangingByUser(VolumeMapper.FromSliderToUi(value).ToString(), false, true);
                owner.CardsVisible = false;
            });
        }

        /// <summary>
        /// Split mutes only the left side; unsplit mutes both, and the tracker labels the action
        /// accordingly.
        /// </summary>
        internal override void DoBottomMuteUnMuteCommand(bool muted)
        {
            DelayHearingUpdates(() =>
            {
                base.DoBottomMuteUnMuteCommand(muted);
                BottomSlider.Muted = muted;

                if (IsSplit)
                {
                    SetMicrophoneMuteLeft(muted);
                    MuteTracker.VolumeMuted("Left", muted,
                        owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                        (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                        owner.ProgramManager.IsInFavorite,
                        "Volume", "SmartPhone");
                }
                else
                {
                    SetMicrophoneMuteBoth(muted);
                    MuteTracker.VolumeMuted("Both", muted,
                        owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                        (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                        owner.ProgramManager.IsInFavorite,
                        "Volume", "SmartPhone");
                }

                owner.CardModel.VolumeAdjustedByUser();
            });
        }

        /// <summary>
        /// Passes IsSplit so that the card model can tell a left-only change from a change to both
        /// sides.
        /// </summary>
        internal override void DoBottomSliderChanging(float value)
        {
            DelayHearingUpdates(() =>
            {
                base.DoBottomSliderChanging(value);
                owner.CardModel.VolumeChangingByUser(VolumeMapper.FromSliderToUi(value).ToString(), IsSplit, false);
                owner.CardsVisible = false;
            });
        }

        /// <summary>
        /// Both branches read the old value from the left side, including when both sides are
        /// written.
        /// </summary>
        internal override void DoBottomSliderChanged(float value)
        {
            DelayHearingUpdates(() =>
            {
                base.DoBottomSliderChanged(value);
                int newValue = VolumeMapper.FromSliderToUi(value);

                if (IsSplit)
                {
                    int oldValue = VolumeMapper.FromVolumeToUi(GetMicrophoneVolumeLeft());
                    SetMicrophoneVolumeLeft((byte)(1f + value * 254f));
                    VolumeTracker.VolumeChanged("Left", oldValue, newValue,
                        owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                        (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                        "Volume",
                        owner.ProgramManager.IsInFavorite, "SmartPhone");
                }
                else
                {
                    int oldValue = VolumeMapper.FromVolumeToUi(GetMicrophoneVolumeLeft());
                    SetMicrophoneVolumeBoth((byte)(1f + value * 254f));
                    VolumeTracker.VolumeChanged("Both", oldValue, newValue,
                        owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                        (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                        "Volume",
                        owner.ProgramManager.IsInFavorite, "SmartPhone");
                }

                owner.CardModel.VolumeChangedByUser(VolumeMapper.FromSliderToUi(value).ToString(), IsSplit, false);
                owner.CardModel.VolumeAdjustedByUser();
                owner.CardsVisible = true;
            });
        }

        /// <summary>
        /// Acts only when IsSplit is false after the command. Unless both sliders are muted, both
        /// sides get the bottom slider's volume and are unmuted. Adding 1.5 rather than 1 makes the
        /// cast round to nearest: 0.7 gives 179 here but 178 in the slider handlers. With both
        /// muted, volume and mute stay as they are. The split state is tracked in every case.
        /// </summary>
        internal override void DoCollapseSplitCommand()
        {
            DelayHearingUpdates(() =>
            {
                if (!IsSplit)
                {
                    if (!TopSlider.Muted || !BottomSlider.Muted)
                    {
                        byte volume = (byte)(1.5f + BottomSlider.Slider.Value * 254f);
                        SetMicrophoneVolumeBoth(volume);
                        TopSlider.Muted = BottomSlider.Muted = false;
                    }

                    owner.CardModel.VolumeAdjustedByUser();
                }

                VolumeTracker.Split(IsSplit,
                    owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                    (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                    "N/A",
                    owner.ProgramManager.IsInFavorite, "SmartPhone");
            });
        }

        /// <summary>
        /// Sliders start disabled, with the muted icon shown and tinted, and an unmuted icon and
        /// tint ready for when they are unmuted.
        /// </summary>
        private void ApplyStyle(MuteSliderViewModel slider) {
            slider.Enabled = false;
            slider.MutedIconHidden = false;
            slider.MutedIcon = "icon_mute_outlined_s";
            slider.MutedTint = SharedThemeManager.DarkTheme.Element;
            slider.UnmutedIcon = "icon_mute_filled_s";
            slider.UnmuteTint = SharedThemeManager.DarkTheme.Brand;

            ApplyStyle(slider.Slider);
        }

        /// <summary>
        /// Track and disabled colors are the same, so a disabled slider differs only by its state.
        /// The default mark at 0.70 corresponds to byte 178 under the slider handlers' formula.
        /// </summary>
        private void ApplyStyle(SliderViewModel slider) {
            slider.BackgroundColor = SharedThemeManager.DarkTheme.SliderTrack;
            slider.DisabledColor = SharedThemeManager.DarkTheme.SliderTrack;

            slider.HighlightedColor = SharedThemeManager.DarkTheme.Brand;
            slider.ThumbColor = SharedThemeManager.DarkTheme.Brand;

            slider.Value = 0.2f;
            slider.DefaultValues = new float[] { 0.70f };
        }
    }
}
