/*
 * Turns the two sliders' mute and volume events into device volume and mute writes for the
 * streaming device, then reports to the home card model and the trackers. Each override calls its
 * base method first and then acts. A drag runs in two steps: the Changing handlers only show the
 * provisional value on the cards and hide them, and the Changed handlers write the device, report
 * the final value and show the cards again. IsSplit decides whether the bottom slider targets the
 * left side or both sides. The top slider always targets the right side.
 */
using System;
using Common.Tracking;
using Gandalf.Managers.VolumeManager;
using Gandalf.Utils;
using Gandalf.ViewModels;
using Model;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.Home
{
    /// <summary>
    /// Slider pair for the streaming device. The top slider always drives the right side. The
    /// bottom slider drives the left side when split, or both sides when not split.
    /// </summary>
    public class DeviceSliderPairViewModel : SliderPairViewModel
    {
        /// <summary>
        /// Maps slider 0..1 onto device volume 1..255. For example, 0.5 gives 1 + 127 = 128. The
        /// cast truncates, and 0 is never produced.
        /// </summary>
        private const int VolumeOffset = 1;
        /// <summary>
        /// At a slider value of 1.0 the mapping gives 1 + 254 = 255, the largest byte value.
        /// </summary>
        private const int VolumeSpan = 254;
        /// <summary>
        /// Resolved once as a singleton in the constructor. Every card update, CardsVisible toggle
        /// and program lookup for tracking goes through it.
        /// </summary>
        private readonly HomeViewModel owner;

        public DeviceSliderPairViewModel(IVolumeManager volumeManager)
            : base(volumeManager)
        {
            // HomeViewModel must already be registered as a singleton when this pair is
            // constructed.
            owner = Mvx.GetSingleton<HomeViewModel>();
            // TopSlider and BottomSlider are read from the base class, so styling runs after the
            // base constructor. Both sliders get the same look.
            ApplyStyle(TopSlider);
            ApplyStyle(BottomSlider);
        }

        #region Styling

        internal override bool IsVolumeSlider => false;

        /// <summary>
        /// Sets the mute icons and tints on the wrapper, then styles the inner slider through the
        /// other overload.
        /// </summary>
        private void ApplyStyle(MuteSliderViewModel slider)
        {
            slider.MutedIconHidden = false;
            slider.MutedIcon = "icon_mute_outlined_s";
            slider.MutedTint = SharedThemeManager.DarkTheme.Element;
            slider.UnmutedIcon = "icon_mute_filled_s";
            slider.UnmuteTint = SharedThemeManager.DarkTheme.SliderStreamer;
            ApplyStyle(slider.Slider);
        }

        private void ApplyStyle(SliderViewModel slider)
        {
            slider.BackgroundColor = SharedThemeManager.DarkTheme.SliderTrack;
            slider.DisabledColor = SharedThemeManager.DarkTheme.SliderTrack;
            slider.HighlightedColor = SharedThemeManager.DarkTheme.SliderStreamer;
            slider.ThumbColor = SharedThemeManager.DarkTheme.SliderStreamer;
            // Only the UI value is set here. This method writes nothing to the device.
            slider.Value = 0.5f;
            // These are the default marker positions on the slider. The initial value is
            // mid-range.
            slider.DefaultValues = new float[] { 0.3f };
        }

        #endregion

        #region MuteUnmute

        /// <summary>
        /// Order: base handling, then the slider's own Muted flag, then the right-side device
        /// write, then the card notification. The top slider never touches the left side.
        /// </summary>
        internal override void DoTopMuteUnMuteCommand(bool muted)
        {
            base.DoTopMuteUnMuteCommand(muted);
            TopSlider.Muted = muted;

            SetDeviceMuteRight(muted);

            owner.CardModel.VolumeAdjustedByUser();
            // The tracking call casts a nullable program index to int, which throws if no program
            // is selected.
            MuteTracker.VolumeMuted("Right", muted,
                                    owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                                    (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
								    owner.ProgramManager.IsInFavorite,
                                    owner.ProgramManager.GetCurrentSelectedProgram().DeviceType.ToString(),
                                    "SmartPhone");
        }

        #endregion

        #region VolumeChanges

        /// <summary>
        /// Worked values: 0.0 gives 1, 0.5 gives 1 + 127 = 128, and 1.0 gives 255.
        /// </summary>
        private static byte ConvertFromFloatToVolume(float value)
        {
            return (byte)(VolumeOffset + value * VolumeSpan);
        }

        /// <summary>
        /// Writes to the right side whatever IsSplit is. Unlike the bottom handler, it passes fixed
        /// false and true flags to VolumeChangedByUser.
        /// </summary>
        internal override void DoTopSliderChanged(float value)
        {
            base.DoTopSliderChanged(value);

            // The previous value is read before the write so the tracker logs the change.
            var previous = VolumeMapper.FromVolumeToUi(GetDeviceVolumeRight());
            SetDeviceVolumeRight(ConvertFromFloatToVolume(value));
            int current = VolumeMapper.FromSliderToUi(value);
            owner.CardModel.VolumeChangedByUser(current.ToString(), false, true);
            owner.CardModel.VolumeAdjustedByUser();
            // Cards are hidden while the user drags and shown again once the change is committed.
            owner.CardsVisible = true;

            // The nullable program index is cast to uint here, so this throws when no program is
            // selected. GetCurrentSelectedProgram() is also dereferenced without a check.
            VolumeTracker.VolumeChanged("Right", previous, current, (uint)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                                    (int)owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                                    owner.ProgramManager.GetCurrentSelectedProgram().DeviceType.ToString(),
                                    owner.ProgramManager.IsInFavorite,
                                    "SmartPhone");
        }

        /// <summary>
        /// Reports the provisional UI value and hides the cards. No device write happens until
        /// DoTopSliderChanged runs.
        /// </summary>
        internal override void DoTopSliderChanging(float value)
        {
            base.DoTopSliderChanging(value);
            var current = VolumeMapper.FromSliderToUi(value);
            owner.CardModel.VolumeChangingByUser(current.ToString(), false, true);
            owner.CardsVisible = false;
        }

        /// <summary>
        /// The tracked side label ("Left" or "Both") follows the same IsSplit branch as the device
        /// write. The card notification at the end runs in both cases.
        /// </summary>
        internal override void DoBottomMuteUnMuteCommand(bool muted)
        {
            base.DoBottomMuteUnMuteCommand(muted);
            BottomSlider.Muted = muted;

            if (IsSplit)
            {
                SetDeviceMuteLeft(muted);
                MuteTracker.VolumeMuted("Left", muted,
                                        owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                                        (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                                        owner.ProgramManager.IsInFavorite,
                                        owner.ProgramManager.GetCurrentSelectedProgram().DeviceType.ToString(),
                                        "SmartPhone");
            }
            else
            {
                SetDeviceMuteBoth(muted);
                MuteTracker.VolumeMuted("Both", muted,
                                        owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                                        (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                                        owner.ProgramManager.IsInFavorite,
                                        owner.ProgramManager.GetCurrentSelectedProgram().DeviceType.ToString(),
                                        "SmartPhone");

            }

            owner.CardModel.VolumeAdjustedByUser();
        }

        /// <summary>
        /// Passes IsSplit through to the card so it can tell a left-only change from a shared one.
        /// </summary>
        internal override void DoBottomSliderChanging(float value)
        {
            base.DoBottomSliderChanging(value);
            var current = VolumeMapper.FromSliderToUi(value);
            owner.CardModel.VolumeChangingByUser(current.ToString(), IsSplit, false);
            owner.CardsVisible = false;
        }

        /// <summary>
        /// The UI value is computed once before the branch and used for both the tracker and the
        /// card. The previous value is read before the write in each branch.
        /// </summary>
        internal override void DoBottomSliderChanged(float value)
        {
            base.DoBottomSliderChanged(value);
            var current = VolumeMapper.FromSliderToUi(value);

            if (IsSplit)
            {
                var previous = VolumeMapper.FromVolumeToUi(GetDeviceVolumeLeft());
                // Uses the same 1 + value*254 mapping as ConvertFromFloatToVolume.
                SetDeviceVolumeLeft((byte)(VolumeOffset + value * VolumeSpan));
                VolumeTracker.VolumeChanged("Left", previous, current, (uint)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                                        (int)owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                                        owner.ProgramManager.GetCurrentSelectedProgram().DeviceType.ToString(),
                                        owner.ProgramManager.IsInFavorite,
                                        "SmartPhone");
            }
            else
            {
                // In unsplit mode the left volume stands in for the previous shared volume.
                var previous = VolumeMapper.FromVolumeToUi(GetDeviceVolumeLeft());
                SetDeviceVolumeBoth((byte)(VolumeOffset + value * VolumeSpan));
                VolumeTracker.VolumeChanged("Both", previous, current, (uint)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                                        (int)owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                                        owner.ProgramManager.GetCurrentSelectedProgram().DeviceType.ToString(),
                                        owner.ProgramManager.IsInFavorite,
                                        "SmartPhone");

            }

            owner.CardModel.VolumeChangedByUser(current.ToString(), IsSplit, false);
            owner.CardModel.VolumeAdjustedByUser();
            owner.CardsVisible = true;
        }

        #endregion

        #region CollapseAndExpand

        /// <summary>
        /// Runs after IsSplit has toggled. When the sliders collapse, both sides take the bottom
        /// slider's level and are unmuted, unless both were muted, in which case the mute is kept.
        /// </summary>
        internal override void DoCollapseSplitCommand()
        {
            if (!IsSplit)
            {
                // Runs unless both sliders are muted. Example: top muted, bottom unmuted at 0.5.
                // The condition is true, both sides get device volume 128, and both Muted flags
                // are cleared.
                if (!TopSlider.Muted || !BottomSlider.Muted)
                {
                    SetDeviceVolumeBoth((byte)(VolumeOffset + BottomSlider.Slider.Value * VolumeSpan));
                    TopSlider.Muted = BottomSlider.Muted = false;
                }

                // Notifies the card after a collapse even when both sides stayed muted and no
                // volume was written.
                owner.CardModel.VolumeAdjustedByUser();
            }

            // Logged on both collapse and expand. The nullable index cast throws if no program is
            // selected.
            VolumeTracker.Split(IsSplit, owner.ProgramManager.GetCurrentSelectedEnvironmentID(),
                                (int)owner.ProgramManager.GetCurrentSelectedProgramIndex(),
                                owner.ProgramManager.GetCurrentSelectedProgram().DeviceType.ToString(),
                                owner.ProgramManager.IsInFavorite,
                                "SmartPhone");
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// The streaming device can be shown or hidden per program, so visibility is refreshed
        /// after the base handling.
        /// </summary>
        internal override void ProgramSelectionChanged(object source, EventArgs args)
        {
            base.ProgramSelectionChanged(source, args);
            RefelectDeviceVisibility();
        }

        /// <summary>
        /// Visibility is refreshed first, then AdjustVolumes is forced so the sliders resync with
        /// the new mix-in state.
        /// </summary>
        internal override void MixInStateChanged(IHearingInstrument instrument)
        {
            base.MixInStateChanged(instrument);
            RefelectDeviceVisibility();
            AdjustVolumes(force: true);
        }

        private void RefelectDeviceVisibility()
        {
            // The mixed-in visibility from the hearing system is pushed straight to the home
            // screen's DeviceVisible flag.
            owner.DeviceVisible = HearingSystem.GetDeviceVisibility(forMixedIn: true);
        }

        #endregion
    }
}
