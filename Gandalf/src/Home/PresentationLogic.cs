/*
 * Drives a pair of volume sliders for a left and a right hearing instrument, showing either one
 * combined value or one value per side. Hearing-system events reach the overrides at the end of
 * the class, and these call AdjustVolumes. AdjustVolumes picks a path by how many instruments are
 * in use, then fills slider values, mute state, labels, visibility and default markers from
 * program and favorite data. When the two sides disagree, ScheduleVolumeDifferent debounces a
 * forced pass that may switch the pair into split mode. Subclasses choose microphone or device
 * volume through IsVolumeSlider and get slider gestures through the virtual Do* hooks.
 */
using Gandalf.Managers;
using Plugin.Connectivity.Abstractions;
using Plugin.DeviceInfo.Abstractions;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Model;
using Gandalf;
using MvvmCross.Core.ViewModels;
using System.Net.Http;
using MvvmCross.Platform;
using Persistence;
using MvvmCross.Platform.Platform;
using MvvmCross.Localization;
using Common;

namespace Gandalf.Home
{
    /// <summary>
    /// Where both sides are shown separately, the bottom slider takes the first instrument argument
    /// of UpdateCommonSliderFromOneInstrument and the top slider the second. The split flag decides
    /// between one combined value and one value per side.
    /// </summary>
    public abstract class SliderPairViewModel : HIConnectedViewModel
    {
        private MuteSliderViewModel topSlider;
        private MuteSliderViewModel bottomSlider;
        private bool splitIconVisible;
        private string splitIcon;
        private string collapseIcon;
        private PelnoDor splitTint;
        private PelnoDor collapseTint;
        private bool splitCollapsEnabled;

        /// <summary>
        /// Debounce state for ScheduleVolumeDifferent: the flag marks a wait loop in progress, and
        /// the time is the deadline that loop waits for. Later calls only move the deadline.
        /// </summary>
        private bool willInvokeAdjustVolume;
        private DateTime shouldInvokeAdjustVolumeAt = new DateTime();
        public IMvxCommand CollapseSplitCommand
        {
            get { return collapseSplitCommand; }
            set
            {
                if (collapseSplitCommand != value)
                {
                    collapseSplitCommand = value;
                    RaisePropertyChanged(() => CollapseSplitCommand);
                }
            }
        }

        public MuteSliderViewModel TopSlider
        {
            get { return topSlider; }
            set { if (topSlider != value) { topSlider = value; RaisePropertyChanged(() => TopSlider); } }
        }

        public MuteSliderViewModel BottomSlider
        {
            get { return bottomSlider; }
            private set { if (value != bottomSlider) { bottomSlider = value; RaisePropertyChanged(() => BottomSlider); } }

        }

        private bool split;
        private IMvxCommand collapseSplitCommand;

        public bool SplitIconVisible
        {
            get { return splitIconVisible; }
            set { if (splitIconVisible != value) { splitIconVisible = value; RaisePropertyChanged(() => SplitIconVisible); } }
        }
        public string SplitIcon
        {
            get { return splitIcon; }
            set { if (splitIcon != value) { splitIcon = value; RaisePropertyChanged(() => SplitIcon); } }
        }
        public string CollapseIcon
        {
            get { return collapseIcon; }
            set { if (collapseIcon != value) { collapseIcon = value; RaisePropertyChanged(() => CollapseIcon); } }
        }
        public PelnoDor SplitTint
        {
            get { return splitTint; }
            set { if (splitTint != value) { splitTint = value; RaisePropertyChanged(() => SplitTint); } }
        }
        public PelnoDor CollapseTint
        {
            get { return collapseTint; }
            set { if (collapseTint != value) { collapseTint = value; RaisePropertyChanged(() => CollapseTint); } }
        }

        public bool SplitCollapsEnabled
        {
            get { return splitCollapsEnabled; }
            set { if (splitCollapsEnabled != value) { splitCollapsEnabled = value; RaisePropertyChanged(() => SplitCollapsEnabled); } }
        }

        public bool IsSplit
        {
            get { return split; }
            set { if (split != value) { split = value; RaisePropertyChanged(() => IsSplit); } }
        }

        /// <summary>
        /// Gates whether the two-instrument pass writes slider values and mute state. It starts
        /// true, and UpdateCommonSliderFromOneInstrument sets it true again.
        /// </summary>
        private bool enabled = true;
        public bool Enabled
        {
            get { return enabled; }
            set { if (enabled!= value) { enabled = value; RaisePropertyChanged(()=>Enabled); } }
        }


        /// <summary>
        /// True makes every path read microphone volumes, defaults and favorites. False reads
        /// device volumes and makes enabling depend on a connected device.
        /// </summary>
        internal abstract bool IsVolumeSlider { get; }

        /// <summary>
        /// Sliders are created and their commands bound here, so the Do* hooks below receive every
        /// mute toggle and slide from these two slider instances.
        /// </summary>
        public SliderPairViewModel(Managers.VolumeManager.IVolumeManager volumeManager)
            : base(volumeManager)
        {
            CollapseIcon = "icon_split1_s";
            SplitIcon = "icon_split2_s";

            CollapseTint = SplitTint = SharedThemeManager.DarkTheme.Element;
            SplitIconVisible = true;
            SplitCollapsEnabled = true;

            TopSlider = new MuteSliderViewModel();
            BottomSlider = new MuteSliderViewModel();

            TopSlider.MuteUnmuteCommand = new MvxCommand<bool>(DoTopMuteUnMuteCommand);
            TopSlider.Slider.SlideChanging = new MvxCommand<float>(DoTopSliderChanging);
            TopSlider.Slider.SlideChanged = new MvxCommand<float>(DoTopSliderChanged);

            BottomSlider.MuteUnmuteCommand = new MvxCommand<bool>(DoBottomMuteUnMuteCommand);
            BottomSlider.Slider.SlideChanging = new MvxCommand<float>(DoBottomSliderChanging);
            BottomSlider.Slider.SlideChanged = new MvxCommand<float>(DoBottomSliderChanged);

            // The command argument becomes the new split state. Volumes are recomputed before the
            // subclass hook runs, so the hook sees sliders already filled for the new mode.
            CollapseSplitCommand = new MvxCommand<bool>((b) =>
                {
                    IsSplit = b;
                    AdjustVolumes();
                    DoCollapseSplitCommand();
                });
        }

        internal virtual void DoCollapseSplitCommand()
        {
        }

        internal virtual void DoTopMuteUnMuteCommand(bool muted)
        {
        }

        internal virtual void DoTopSliderChanging(float value)
        {
        }

        /// <summary>
        /// Stores the released position so the model matches the view. An override that skips base
        /// leaves Value unchanged.
        /// </summary>
        internal virtual void DoTopSliderChanged(float value)
        {
            TopSlider.Slider.Value = value;
        }

        internal virtual void DoBottomMuteUnMuteCommand(bool muted)
        {
        }

        internal virtual void DoBottomSliderChanging(float value)
        {
        }

        internal virtual void DoBottomSliderChanged(float value)
        {
            BottomSlider.Slider.Value = value;
        }

        /// <summary>
        /// Entry point for every refresh. force is passed on as forceSplit, which lets the
        /// two-instrument path turn split mode on. Within this class, only the debounced pass in
        /// ScheduleVolumeDifferent passes true.
        /// </summary>
        public void AdjustVolumes(bool force = false)
        {
            IHearingInstrument lHi = HearingSystem.HILeft;
            IHearingInstrument rHi = HearingSystem.HIRight;

            if (lHi.IsInUse && rHi.IsInUse)
            {
                // With two instruments the split icon stays available; whether split mode is
                // entered is decided inside the two-instrument update.
                SplitIconVisible = true;
                UpdateVolumeUsingTwoInstruments(lHi, rHi, force);
            }
            else if (lHi.IsInUse)
            {
                // A single instrument has nothing to split, so split mode is cleared before the
                // one-instrument update reads it, and the icon is hidden afterwards.
                IsSplit = false;
                UpdateVolumeUsingOneInstrument(lHi);
                SplitIconVisible = false;
            }
            else if (rHi.IsInUse)
            {
                IsSplit = false;
                UpdateVolumeUsingOneInstrument(rHi);
                SplitIconVisible = false;

            }
            else if (TopSlider != null && BottomSlider != null)
            {
                // No instrument in use: both sliders are disabled but keep their last values,
                // labels and split state.
                TopSlider.Enabled = false;
                BottomSlider.Enabled = false;
            }
        }

        /// <summary>
        /// In split mode it hands off to per-side filling. Otherwise, with both sides connected and
        /// not charging, both sliders show one combined value: the lower of the two program
        /// volumes. A difference in volume or mute either splits at once when forceSplit is set or
        /// schedules a later forced pass.
        /// </summary>
        void UpdateVolumeUsingTwoInstruments(IHearingInstrument lHi, IHearingInstrument rHi, bool forceSplit = false)
        {
            if (lHi.State == HearingInstrumentState.Connected && rHi.State == HearingInstrumentState.Connected)
            {
                // The |= can only turn split on, never off, and only when forceSplit is true. For
                // example, same program but microphone volumes 120 and 140 with forceSplit set
                // gives IsSplit true; the same state on an ordinary refresh leaves IsSplit as it
                // was.
                IsSplit |= (this.ProgramManager.IsInTwoDifferentProgramsOrMixIns(!IsVolumeSlider) || lHi.MicrophoneVolume != rHi.MicrophoneVolume) && forceSplit;
            }

            // Right letter on top and left letter on the bottom, matching the top-right,
            // bottom-left assignment in UpdateCommonSliderFromOneInstrument.
            TopSlider.LabelRight = Resources.Strings.ProgramItemTopRightLetter;
            BottomSlider.LabelRight = Resources.Strings.ProgramItemTopLeftLetter;

            if (IsSplit)
            {
                // Passing both instruments makes the bottom slider follow the left side and the
                // top slider the right side.
                UpdateCommonSliderFromOneInstrument(lHi, rHi);
            }
            else
            {
                TopSlider.Visible = true;
                BottomSlider.Visible = true;

                if (lHi.State == HearingInstrumentState.Connected
                    && lHi.BatteryChargerState != HIBatteryChargerState.Charging
                    && rHi.State == HearingInstrumentState.Connected
                    && rHi.BatteryChargerState != HIBatteryChargerState.Charging
                )
                {
                    // Both selected indices must fall inside the available program list before it
                    // is indexed. If they do not, the sliders keep their previous state.
                    if (this.ProgramManager.AvailableIndexLeft >= 0
                        && this.ProgramManager.AvailableIndexLeft < this.ProgramManager.AvailableProgramDefinitions.Count
                        && this.ProgramManager.AvailableIndexRight >= 0
                        && this.ProgramManager.AvailableIndexRight < this.ProgramManager.AvailableProgramDefinitions.Count)
                    {
                        var leftProgram = lHi.GetProgramForIndex((ProgramIndex)this.ProgramManager.AvailableProgramDefinitions[this.ProgramManager.AvailableIndexLeft].Index);
                        var rightProgram = rHi.GetProgramForIndex((ProgramIndex)this.ProgramManager.AvailableProgramDefinitions[this.ProgramManager.AvailableIndexRight].Index);

                        // Uses the last known volume stored for each side's program; an undefined
                        // value falls back to the instrument default just below.
                        var lVolume = IsVolumeSlider ? leftProgram.LastKnownMicrophoneVolume : leftProgram.LastKnownDeviceVolume;
                        var rVolume = IsVolumeSlider ? rightProgram.LastKnownMicrophoneVolume : rightProgram.LastKnownDeviceVolume;

                        if (lVolume.IsUndefined())
                        {
                            lVolume = IsVolumeSlider ? lHi.DefaultMicrophoneVolume : lHi.DefaultDeviceVolume;
                        }

                        if (rVolume.IsUndefined())
                        {
                            rVolume = IsVolumeSlider ? rHi.DefaultMicrophoneVolume : rHi.DefaultDeviceVolume;
                        }

                        // A null bottom slider ends the pass here, before any label or enabled
                        // flag is touched.
                        if (BottomSlider == null) return;

                        // Split/collapse is offered only when both sides run the same program
                        // index.
                        SplitCollapsEnabled = leftProgram.Index == rightProgram.Index;
                        // Microphone sliders are always enabled here. Device sliders are enabled
                        // when either side has a device mix-in with its device connected. Both
                        // sliders get the same flag because they show one combined value.
                        BottomSlider.Enabled = (!IsVolumeSlider && ((leftProgram.HasDeviceMixIn(lHi) && lHi.IsDeviceConnected) || (rightProgram.HasDeviceMixIn(rHi) && rHi.IsDeviceConnected))) || IsVolumeSlider;
                        TopSlider.Enabled = (!IsVolumeSlider && ((leftProgram.HasDeviceMixIn(lHi) && lHi.IsDeviceConnected) || (rightProgram.HasDeviceMixIn(rHi) && rHi.IsDeviceConnected))) || IsVolumeSlider;

                        if (IsVolumeSlider)
                        {
                            // The surroundings label needs TSG off on both programs and at least
                            // one side with a device mix-in or a mix-in state other than NoMixIn.
                            if (!leftProgram.TSGEnabled
                                && !rightProgram.TSGEnabled
                                && (!(!leftProgram.HasDeviceMixIn(lHi) && !rightProgram.HasDeviceMixIn(rHi) && lHi.MixInState == HIMixInState.NoMixIn) || rHi.MixInState != HIMixInState.NoMixIn))
                            {
                                TopSlider.LabelLeft = Resources.Strings.HomeSliderLabelSurroundingsVolume;
                                BottomSlider.LabelLeft = Resources.Strings.HomeSliderLabelSurroundingsVolume;
                            }
                            else
                            {
                                // A single space stands for an empty label throughout this class.
                                TopSlider.LabelLeft = " ";
                                BottomSlider.LabelLeft = " ";
                            }
                        }
                        else
                        {
                            // The device label comes from the left program only. A streaming
                            // program is named by its accessory type, with unlisted types giving a
                            // blank; any other program uses its own name.
                            string note = " ";

                            if(leftProgram.IsStreamingProgram == true)
                            {
                                switch (leftProgram.AccessoryType)
                                {
                                    case ProgramAccessoryType.SASType1:
                                        note = Resources.Strings.HomeSliderStreamer1Gen;
                                        break;
                                    case ProgramAccessoryType.SASType2:
                                        note = Resources.Strings.HomeSliderStreamer2Gen;
                                        break;
                                    case ProgramAccessoryType.SpouseMicType2:
                                        note = Resources.Strings.HomeSliderMic2Gen;
                                        break;
                                    case ProgramAccessoryType.SpouseMicProType2:
                                        note = Resources.Strings.HomeSliderMic3Gen;
                                        break;
                                    case ProgramAccessoryType.SpouseMicType1:
                                        note = Resources.Strings.HomeSliderMic1Gen;
                                        break;
                                    case ProgramAccessoryType.SpouseMicMicroType2:
                                        note = Resources.Strings.HomeSliderMic1Gen;
                                        break;
                                    default:
                                        note = " ";
                                        break;                                         
                                }
                                
                            }
                            else
                            {
                                note = leftProgram.Name;
                            }

                            // TSG on either side blanks the label even when a note was found.
                            if (!leftProgram.TSGEnabled && !rightProgram.TSGEnabled)
                            {
                                TopSlider.LabelLeft = note;
                                BottomSlider.LabelLeft = note;
                            }
                            else
                            {
                                TopSlider.LabelLeft = " ";
                                BottomSlider.LabelLeft = " ";
                            }
                        }

                        TopSlider.LabelsVisible = true;
                        BottomSlider.LabelsVisible = true;

                        if (IsSplit)
                        {
                            TopSlider.VisibleLeftLabel = false;
                            BottomSlider.VisibleLeftLabel = true;
                            TopSlider.VisibleRightLabel = true;
                            BottomSlider.VisibleRightLabel = true;
                        }
                        else
                        {
                            // Unsplit: the shared left-side label is shown on the bottom slider
                            // only; right labels keep their earlier visibility.
                            TopSlider.VisibleLeftLabel = false;
                            BottomSlider.VisibleLeftLabel = true;
                        }

                        // Undefined volumes were already replaced by defaults, so this return
                        // happens only when a default is undefined too. Values and mute state are
                        // then left untouched.
                        if (rVolume.IsUndefined() || lVolume.IsUndefined())
                        {
                            return;
                        }

                        // Left program information wins. The right one is used only when the left
                        // is null, and with both null there is no favorite.
                        Favorite fav = this.ProgramManager.AvailableProgramInformationLeft == null ? this.ProgramManager.AvailableProgramInformationRight?.Favorite : this.ProgramManager.AvailableProgramInformationLeft.Favorite;
                        float defaultVol;
                        if (fav != null)
                        {
                            Volume favVolLeft = IsVolumeSlider ? fav.MicrophoneVolumeLeft : fav.DeviceVolumeLeft;
                            Volume favVolRight = IsVolumeSlider ? fav.MicrophoneVolumeRight : fav.DeviceVolumeRight;
                            // A favorite gives a default marker only when both sides are equal and
                            // unmuted; for example, both at 128 give 127/254 = 0.5. Any difference
                            // or mute gives -1, the same value ConvertVolumeToFloat returns for
                            // volume 0.
                            float favVolumeF = ConvertVolumeToFloat(favVolRight.CurrentVolume);
                            float guessVolumeF = ConvertVolumeToFloat(favVolLeft.CurrentVolume);
                            if (Math.Abs(favVolumeF - guessVolumeF) < float.Epsilon)
                            {
                                if (favVolLeft.Muted == favVolRight.Muted && !favVolLeft.Muted)
                                {
                                    defaultVol = guessVolumeF;
                                }
                                else
                                {
                                    defaultVol = -1;
                                }
                            }
                            else
                            {
                                defaultVol = -1;
                            }
                        }
                        else
                        {
                            // Default startup value
                            defaultVol = ConvertVolumeToFloat((IsVolumeSlider ? rHi.DefaultMicrophoneVolume : rHi.DefaultDeviceVolume).CurrentVolume);
                        }

                        // A fresh array is assigned on every pass. SliderViewModel.DefaultValues
                        // compares by reference, so this always raises a change notification.
                        TopSlider.Slider.DefaultValues = BottomSlider.Slider.DefaultValues = new[] { defaultVol };

                        // With Enabled false, values and mute stay as they were, while defaults
                        // and labels above are still updated.
                        if (Enabled)
                        {
                            // The combined value is the lower volume. For example, left 140 and
                            // right 100 put (100-1)/254 ≈ 0.39 on both sliders.
                            var minVolume = Math.Min(lVolume.CurrentVolume, rVolume.CurrentVolume);

                            BottomSlider.Slider.Value = TopSlider.Slider.Value = ConvertVolumeToFloat(minVolume);

                            if (lVolume.Muted == rVolume.Muted)
                            {
                                TopSlider.Muted = BottomSlider.Muted = rVolume.Muted;

                                // Same mute but different volumes. With forceSplit, IsSplit is set
                                // and the method recurses without force, which then takes the
                                // split branch. Without it, a forced pass is scheduled unless both
                                // sides are muted.
                                if (lVolume.CurrentVolume != rVolume.CurrentVolume)
                                {
                                    if (forceSplit)
                                    {
                                        IsSplit = true;
                                        UpdateVolumeUsingTwoInstruments(lHi, rHi);
                                    }
                                    else
                                    {
                                        if (!(lVolume.Muted && rVolume.Muted))
                                        {
                                            ScheduleVolumeDifferent();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Mute states differ: the same choice as above, but the unforced
                                // path also shows the pair unmuted until the scheduled pass runs.
                                if (forceSplit)
                                {
                                    IsSplit = true;
                                    UpdateVolumeUsingTwoInstruments(lHi, rHi);
                                }
                                else
                                {
                                    ScheduleVolumeDifferent();
                                    TopSlider.Muted = BottomSlider.Muted = false;
                                }
                            }
                        }
                    }
                }
                else if (lHi.State == HearingInstrumentState.Connected && lHi.BatteryChargerState == HIBatteryChargerState.NotCharging)
                {
                    // Only one side is usable, so both sliders mirror it. This test requires
                    // NotCharging, while the two-instrument test above only excludes Charging.
                    UpdateCommonSliderFromOneInstrument(lHi, lHi);
                }
                else if (rHi.State == HearingInstrumentState.Connected && rHi.BatteryChargerState == HIBatteryChargerState.NotCharging)
                {
                    UpdateCommonSliderFromOneInstrument(rHi, rHi);
                }
                else
                {
                    // Neither side passed the tests above. Arguments are passed as (right, left),
                    // so here the bottom slider follows the right instrument and the top the left.
                    UpdateCommonSliderFromOneInstrument(rHi, lHi);
                }
            }
        }

        /// <summary>
        /// Debounces forced refreshes. Each call moves the deadline to 3 s from now, and only a
        /// call made while no loop is waiting starts one. The loop re-reads the deadline after each
        /// delay, so calls at 0 s and 2 s give a single AdjustVolumes(true) at about 5 s.
        /// </summary>
        async void ScheduleVolumeDifferent()
        {
            shouldInvokeAdjustVolumeAt = DateTime.Now.Add(TimeSpan.FromSeconds(3));

            if (!willInvokeAdjustVolume)
            {
                willInvokeAdjustVolume = true;
                while (true)
                {
                    var ms = shouldInvokeAdjustVolumeAt.Subtract(DateTime.Now).TotalMilliseconds;

                    // Exits once the deadline has passed. The cast to int truncates, so a delay
                    // can end a fraction early and take one more short lap.
                    if (ms <= 0) break;
                    await Task.Delay((int)ms);
                }

                // The flag is cleared before the forced pass, so a call made during that pass
                // starts a new loop.
                willInvokeAdjustVolume = false;
                AdjustVolumes(true);
            }
        }

        /// <summary>
        /// Prefers the program that ProgramManager lists for this side. With no information for
        /// that index it falls back to the instrument's own selection. If the instrument marks the
        /// program unavailable, ProgramManager supplies it instead.
        /// </summary>
        public IProgram GetSelectedProgram(IHearingInstrument hi)
        {
            int programIndex = hi.Side == HearingInstrumentSide.Left ? this.ProgramManager.AvailableIndexLeft : this.ProgramManager.AvailableIndexRight;
            Gandalf.ProgramInformation pi = this.ProgramManager.GetProgramInformationForIndex(programIndex);

            if (pi == null)
            {
                return hi.GetSelectedProgram();
            }

            var description = hi.GetProgramForIndex((ProgramIndex)pi.Index);
            return description.IsAvailable ? description : this.ProgramManager.GetProgramFromHI((ProgramIndex)pi.Index);
        }

        /// <summary>
        /// Microphone slider: the microphone label when a device mix-in or a mix-in state is
        /// present, else blank. Device slider: the program name, blank under TSG. A streaming
        /// program is renamed by accessory type after the TSG check, so its accessory label shows
        /// even with TSG on.
        /// </summary>
        string GetSliderName(IHearingInstrument hi)
        {
            IProgram program = GetSelectedProgram(hi);

            if (IsVolumeSlider)
            {
                return (program.HasDeviceMixIn(hi) || hi.MixInState != HIMixInState.NoMixIn) ? Resources.Strings.HomeSliderLabelMicrophoneVolume : " ";
            }
            else
            {
                string name = program.TSGEnabled ? " " : program.Name;

                if (program.IsStreamingProgram == true)
                {
                    switch (program.AccessoryType)
                    {
                        case ProgramAccessoryType.SASType1:
                            name = Resources.Strings.HomeSliderStreamer1Gen;
                            break;
                        case ProgramAccessoryType.SASType2:
                            name = Resources.Strings.HomeSliderStreamer2Gen;
                            break;
                        case ProgramAccessoryType.SpouseMicType2:
                            name = Resources.Strings.HomeSliderMic2Gen;
                            break;
                        case ProgramAccessoryType.SpouseMicProType2:
                            name = Resources.Strings.HomeSliderMic3Gen;
                            break;
                        case ProgramAccessoryType.SpouseMicType1:
                            name = Resources.Strings.HomeSliderMic1Gen;
                            break;
                        case ProgramAccessoryType.SpouseMicMicroType2:
                            name = Resources.Strings.HomeSliderMic1Gen;
                            break;
                        default:
                            name = " ";
                            break;
                    }

                }

                return name;
            }
        }

        /// <summary>
        /// Fills each slider from its own instrument: bottom from the first argument, top from the
        /// second. Passing the same instrument twice mirrors one side onto both. Also settles
        /// visibility, split-icon state and labels.
        /// </summary>
        void UpdateCommonSliderFromOneInstrument(IHearingInstrument lHi, IHearingInstrument rHi)
        {
            MuteSliderViewModel sliderLeft = BottomSlider;
            MuteSliderViewModel sliderRight = TopSlider;

            // A slider is enabled when its instrument is connected and not charging, and, for
            // device sliders, when a device is connected.
            sliderLeft.Enabled = (lHi.State == HearingInstrumentState.Connected && (IsVolumeSlider == true || lHi.IsDeviceConnected == true) && lHi.BatteryChargerState != HIBatteryChargerState.Charging);
            sliderRight.Enabled = (rHi.State == HearingInstrumentState.Connected && (IsVolumeSlider == true || rHi.IsDeviceConnected == true) && (rHi.BatteryChargerState != HIBatteryChargerState.Charging));

            Volume volumeLeft = IsVolumeSlider ? lHi.MicrophoneVolume : lHi.DeviceVolume;
            Volume volumeRight = IsVolumeSlider ? rHi.MicrophoneVolume : rHi.DeviceVolume;

            bool hideLeft = false;
            // A side is shown for microphone sliders, or when its selected program has a device
            // mix-in. Otherwise it is marked for hiding, and its value, mute and default are left
            // untouched.
            if (IsVolumeSlider || GetSelectedProgram(lHi).HasDeviceMixIn(lHi))
            {
                Favorite fav = this.ProgramManager.AvailableProgramInformationLeft?.Favorite;
                float defaultVol;
                if (fav != null)
                {
                    var favVolume = IsVolumeSlider ? fav.MicrophoneVolumeLeft : fav.DeviceVolumeLeft;
                    // A muted favorite gives the -1 default marker.
                    defaultVol = favVolume.Muted ? -1 : ConvertVolumeToFloat(favVolume.CurrentVolume);
                }
                else
                {
                    defaultVol = ConvertVolumeToFloat((IsVolumeSlider ? lHi.DefaultMicrophoneVolume : lHi.DefaultDeviceVolume).CurrentVolume);
                }

                sliderLeft.Visible = true;
                // The left pass sets one default array on both sliders. The right pass below
                // replaces the top slider's array when that side is shown.
                sliderLeft.Slider.DefaultValues = sliderRight.Slider.DefaultValues = new[] { defaultVol };
                sliderLeft.Slider.Value = ConvertVolumeToFloat(volumeLeft.CurrentVolume);
                sliderLeft.Muted = volumeLeft.Muted;
            }
            else
            {
                hideLeft = true;
            }

            bool hideRight = false;
            if (IsVolumeSlider || GetSelectedProgram(rHi).HasDeviceMixIn(rHi))
            {
                Favorite fav = this.ProgramManager.AvailableProgramInformationRight?.Favorite;
                float defaultVol;
                if (fav != null)
                {
                    var favVolume = IsVolumeSlider ? fav.MicrophoneVolumeRight : fav.DeviceVolumeRight;
                    defaultVol = favVolume.Muted ? -1 : ConvertVolumeToFloat(favVolume.CurrentVolume);
                }
                else
                {
                    defaultVol = ConvertVolumeToFloat((IsVolumeSlider ? rHi.DefaultMicrophoneVolume : rHi.DefaultDeviceVolume).CurrentVolume);
                }

                sliderRight.Visible = true;
                sliderRight.Slider.DefaultValues = new[] { defaultVol };
                sliderRight.Slider.Value = ConvertVolumeToFloat(volumeRight.CurrentVolume);
                sliderRight.Muted = volumeRight.Muted;
            }
            else
            {
                hideRight = true;
            }

            // Hiding applies only when exactly one side is hidden. If both are, both keep their
            // earlier visibility.
            if (hideLeft != hideRight)
            {
                sliderLeft.Visible &= !hideLeft;
                sliderRight.Visible &= !hideRight;
            }

            // Turning Enabled on lets later two-instrument passes write slider values again.
            Enabled = true;

            // Different programs or mix-ins turn split/collapse off, and each slider is labelled
            // for its own side.
            if(this.ProgramManager.IsInTwoDifferentProgramsOrMixIns(!IsVolumeSlider))
            {
                SplitIconVisible = false;
                SplitCollapsEnabled = false;
                if (IsVolumeSlider)
                {
                    sliderRight.LabelLeft = rHi.MixInState == HIMixInState.NoMixIn ? GetSelectedProgram(rHi).Name : Resources.Strings.HomeSliderLabelSurroundingsVolume;
                    sliderLeft.LabelLeft = lHi.MixInState == HIMixInState.NoMixIn ? GetSelectedProgram(lHi).Name : Resources.Strings.HomeSliderLabelSurroundingsVolume;
                }
                else
                {
                    sliderRight.LabelLeft = GetSliderName(rHi);
                    sliderLeft.LabelLeft = GetSliderName(lHi);
                }
            }
            else
            {
                SplitIconVisible = true;
                // Split/collapse is offered only when both sides share the same visibility.
                SplitCollapsEnabled = (hideLeft == hideRight);
                if (IsSplit)
                {
                    if (IsVolumeSlider)
                    {
                        sliderRight.LabelLeft = rHi.MixInState == HIMixInState.NoMixIn ? GetSliderName(rHi) : Resources.Strings.HomeSliderLabelSurroundingsVolume;
                        sliderLeft.LabelLeft = !(lHi.MixInState != HIMixInState.NoMixIn && rHi.MixInState == HIMixInState.NoMixIn) ? " " : Resources.Strings.HomeSliderLabelSurroundingsVolume;
                    }
                    else
                    {
                        sliderRight.LabelLeft = GetSliderName(rHi);
                        sliderLeft.LabelLeft = " ";
                    }
                }
                else
                {
                    // Unsplit shows one label, on the bottom slider. When that label is blank and
                    // the left side has a mix-in, the surroundings label goes on the top slider
                    // instead.
                    sliderRight.LabelLeft = " ";
                    sliderLeft.LabelLeft = GetSelectedProgram(rHi).TSGEnabled ? " " : GetSliderName(rHi);
                    if (sliderLeft.LabelLeft == " " && lHi.MixInState != HIMixInState.NoMixIn)
                    {
                        sliderRight.LabelLeft = Resources.Strings.HomeSliderLabelSurroundingsVolume;
                    }
                }
            }
        }

        /// <summary>
        /// AdjustVolumes clears IsSplit before calling this, so the &amp;= leaves
        /// SplitCollapsEnabled false on that path.
        /// </summary>
        void UpdateVolumeUsingOneInstrument(IHearingInstrument hi)
        {
            UpdateCommonSliderFromOneInstrument(hi, hi);
            SplitCollapsEnabled &= IsSplit;
        }

        /// <summary>
        /// Maps instrument volume steps to the slider range 0..1: 0 gives -1, 1 gives 0, 128 gives
        /// 0.5 and 255 gives 1. Values above 255 are clamped to 1, and negative values to 0.
        /// </summary>
        float ConvertVolumeToFloat(int volume)
        {
            return volume == 0 ? -1 : Math.Max(0, Math.Min(1, (volume - 1) / (float)254));
        }

        /// <summary>
        /// A selection change made in the app refreshes at once and also schedules the forced pass
        /// that may split the pair.
        /// </summary>
        internal override void ProgramSelectionChanged(object source, EventArgs args)
        {
            base.ProgramSelectionChanged(source, args);
            AdjustVolumes();
            ScheduleVolumeDifferent();
        }

        /// <summary>
        /// A program change reported by the instrument only schedules the forced pass, with no
        /// immediate refresh.
        /// </summary>
        internal override void SelectedProgramChangedFromHI(IHearingInstrument hearingInstrument)
        {
            base.SelectedProgramChangedFromHI(hearingInstrument);
            ScheduleVolumeDifferent();
        }

        /// <summary>
        /// Connection, charging, microphone volume and program-list changes each trigger an
        /// unforced refresh.
        /// </summary>
        internal override void ConnectivityChanged(IHearingInstrument hearingInstrument)
        {
            base.ConnectivityChanged(hearingInstrument);
            AdjustVolumes();
        }

        internal override void BatteryChargingStateChanged(IHearingInstrument instrument)
        {
            base.BatteryChargingStateChanged(instrument);
            AdjustVolumes();
        }

        internal override void MicrophoneVolumeChanged(IHearingInstrument hearingInstrument)
        {
            base.MicrophoneVolumeChanged(hearingInstrument);

            AdjustVolumes();
        }

        internal override void AvailableProgramCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.AvailableProgramCollectionChanged(sender, e);

            AdjustVolumes();
        }
    }

    static class IProgramExtensions
    {
        /// <summary>
        /// True only when the program carries a device and the instrument reports NoMixIn.
        /// </summary>
        public static bool HasDeviceMixIn(this IProgram program, IHearingInstrument hi)
        {
            return program.HasDevice && hi.MixInState == HIMixInState.NoMixIn;
        }

        /// <summary>
        /// For device sliders in a binaural system, with both sides connected and running the same
        /// program, a difference in mix-in state counts as different, and so does a TSG difference
        /// when tsgCheck is set. Every other case reduces to whether the sides run different
        /// programs. Callers here pass !IsVolumeSlider, so microphone sliders only compare
        /// programs.
        /// </summary>
        internal static bool IsInTwoDifferentProgramsOrMixIns(this IProgramManager programManager, bool deviceSlider, bool tsgCheck = true)
        {
            if(deviceSlider == true)
            {
                // Needs IHearingModel registered as an Mvx singleton.
                var hearingModel = Mvx.GetSingleton<IHearingModel>();
                var hearingSystem = hearingModel.CurrentHearingSystem;

                if (hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural
                    && programManager.IsConnected(ProgramSide.Both)
                    && !programManager.IsHiInTwoDifferentPrograms())
                {
                    return hearingSystem.HILeft.MixInState != hearingSystem.HIRight.MixInState
                        || (tsgCheck && hearingSystem.HILeft.GetSelectedProgram().TSGEnabled != hearingSystem.HIRight.GetSelectedProgram().TSGEnabled);
                }
            }

            return programManager.IsHiInTwoDifferentPrograms();
        }

        /// <summary>
        /// With two connected instruments, either one having a device to show is enough. Otherwise
        /// only the instrument with the best available state is checked.
        /// </summary>
        public static bool GetDeviceVisibility(this IHearingSystem hearingModel, bool forMixedIn)
        {
            if (hearingModel.GetConnectedHearingInstruments().Count == 2)
            {
                var lHi = hearingModel.HILeft;
                var rHi = hearingModel.HIRight;

                return (HiHasDeviceToShow(lHi, forMixedIn) || HiHasDeviceToShow(rHi, forMixedIn));
            }
            else
            {
                var lHi = hearingModel.GetHearingInstrumentWithBestAvailableState();
                return HiHasDeviceToShow(lHi, forMixedIn);
            }
        }

        /// <summary>
        /// Paired-only instruments and NoDevice programs never show. forMixedIn asks only for a
        /// device; otherwise the condition in HasDeviceMixIn must hold as well.
        /// </summary>
        static bool HiHasDeviceToShow(IHearingInstrument hi, bool forMixedIn)
        {
            var program = hi.GetSelectedProgram();

            bool deviceCanShow = forMixedIn ? program.HasDevice : HasDeviceMixIn(program, hi);

            return hi.State != HearingInstrumentState.Paired && program.DeviceType != ProgramDeviceType.NoDevice && deviceCanShow;
        }
    }
}
