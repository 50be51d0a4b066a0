/*
 * Backs a gain-adjustment page that reads and writes the gain settings of the current hearing
 * system's instruments. Slider commands and selector setters apply a value to every connected
 * instrument by reading its GainInfo, changing one field and assigning GainInfo back. The
 * read-side properties derive from connection state: GainInfo shows the best-available instrument
 * or defaults, and the GainAdjustmentAllowed flags need a fully connected system plus a capability
 * flag. The view model follows hearing-system swaps through the model's
 * CurrentHearingSystemChanged event and re-raises its bound properties whenever an instrument's
 * state, gain or remote fine-tuning flag changes; Dispose releases these subscriptions.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using BLE.HI;
using Common;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.ViewModels
{
    public class TestGainViewModel : MvxViewModel, IDisposable
    {
        public MvxCommand OnResetGainCommand { get; private set; }

        public MvxCommand<float> OnBassSliderChangedCommand { get; private set; }
        public MvxCommand<float> OnMiddleSliderChangedCommand { get; private set; }
        public MvxCommand<float> OnTrebleSliderChangedCommand { get; private set; }
        public MvxCommand<float> OnGainHandleSoftSliderChangedCommand { get; private set; }
        public MvxCommand<float> OnGainHandleLoudSliderChangedCommand { get; private set; }
        /// <summary>
        /// Kept so Dispose can unsubscribe hearingSystemChanged from the same model instance.
        /// </summary>
        private IHearingModel hearingModel;
        private IHearingSystem hearingSystem;
        private IHearingInstrument hiLeft;
        /// <summary>
        /// Captured at attach time; ResetGainAllowed compares each side against its own default.
        /// </summary>
        private IHearingInstrument hiRight;

        public int MinGainBandValue
        {
            get { return GainInfo.GainBandMinValue; }
        }

        public int MaxGainBandValue
        {
            get { return GainInfo.GainBandMaxValue; }
        }

        /// <summary>
        /// Defaults depend on the instrument's Info, so each side is compared with the default
        /// built from its own Info.
        /// </summary>
        private static GainInfo DefaultGainInfo(IHearingInstrument hearingInstrument)
        {
            return GainInfo.Default(hearingInstrument.Info);
        }

        public bool ResetGainAllowed
        {
            get
            {
                // True only when fully connected and at least one side differs from its default,
                // so a system already at defaults offers no reset.
                return hearingSystem.HearingSystemFullyConnected() &&
                       (hiLeft.GainInfo != DefaultGainInfo(hiLeft) || hiRight.GainInfo != DefaultGainInfo(hiRight));
            }
        }

        public GainInfo GainInfo
        {
            get
            {
                // An instrument that is merely Paired shows the defaults for its Info instead of
                // its stored gain; any other state shows the instrument's own GainInfo.
                var hi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
                if (hi.State != HearingInstrumentState.Paired)
                {
                    return hi.GainInfo;
                }
                return DefaultGainInfo(hi);
            }
        }

        public bool GainAdjustmentAllowedBassTreble
        {
            get
            {
                return hearingSystem.HearingSystemFullyConnected();
            }
        }

        public bool GainAdjustmentAllowedMiddle
        {
            get
            {
                if (!hearingSystem.HearingSystemFullyConnected()) return false;
                var hi = hearingSystem.GetConnectedHearingInstrument();
                return hi != null && hi.GainInfo.MiddleSupported;
            }
        }

        public bool GainAdjustmentAllowedCutoff
        {
            get 
            {
                if (!hearingSystem.HearingSystemFullyConnected()) return false;
                var hi = hearingSystem.GetConnectedHearingInstrument();
                return hi != null && hi.GainInfo.CutoffFrequencySelectorSupported;
            }
        }

        public int CutoffFrequencySelector
        {
            get { return (int) GainInfo.CutoffFrequencySelector; }
            set
            {
                // The value from the view is cast to the selector enum and then written to every
                // connected instrument.
                GainInfo.CutoffFrequencySelector = (GainInfo.CutoffFrequencySelectorType) value;
                foreach (var hi in hearingSystem.GetConnectedHearingInstruments())
                {
                    var gainInfo = hi.GainInfo;
                    gainInfo.CutoffFrequencySelector = (GainInfo.CutoffFrequencySelectorType)value;
                    hi.GainInfo = gainInfo;
                }
            }
        }

        public bool GainAdjustmentAllowedCrossover
        {
            get 
            {
                if (!hearingSystem.HearingSystemFullyConnected()) return false;
                var hi = hearingSystem.GetConnectedHearingInstrument();
                return hi != null && hi.GainInfo.CrossoverFrequencySelectorsSupported;
            }
        }

        public int CrossoverFrequencyLowSelector
        {
            get { return (int)GainInfo.CrossoverFrequencyLowSelector; }
            set
            {
                GainInfo.CrossoverFrequencyLowSelector = (GainInfo.CrossoverFrequencySelectorType)value;
                foreach (var hi in hearingSystem.GetConnectedHearingInstruments())
                {
                    var gainInfo = hi.GainInfo;
                    var selected = (GainInfo.CrossoverFrequencySelectorType)value;
                    // A low crossover is accepted only if it does not exceed the instrument's high
                    // selector, or if both are Off (&& binds before ||). For example, with high at
                    // the third setting, choosing the fourth is refused: the instrument keeps its
                    // old low value and the notification makes the view re-read it and snap back.
                    if (gainInfo.CrossoverFrequencyHighSelector == GainInfo.CrossoverFrequencySelectorType.Off &&
                        selected == GainInfo.CrossoverFrequencySelectorType.Off ||
                        selected <= gainInfo.CrossoverFrequencyHighSelector)
                    {
                        gainInfo.CrossoverFrequencyLowSelector = selected;
                        hi.GainInfo = gainInfo;
                    }
                    else
                    {
                        RaisePropertyChanged(() => CrossoverFrequencyLowSelector);
                    }
                }
            }
        }
        public int CrossoverFrequencyHighSelector
        {
            get { return (int)GainInfo.CrossoverFrequencyHighSelector; }
            set
            {
                GainInfo.CrossoverFrequencyHighSelector = (GainInfo.CrossoverFrequencySelectorType)value;
                foreach (var hi in hearingSystem.GetConnectedHearingInstruments())
                {
                    var gainInfo = hi.GainInfo;
                    var selected = (GainInfo.CrossoverFrequencySelectorType)value;
                    // Mirror of the low setter: the high crossover must not fall below the
                    // instrument's low selector unless both are Off, and a refused value is
                    // reverted in the view by the notification in the else branch.
                    if (gainInfo.CrossoverFrequencyLowSelector == GainInfo.CrossoverFrequencySelectorType.Off &&
                        selected == GainInfo.CrossoverFrequencySelectorType.Off || selected >= gainInfo.CrossoverFrequencyLowSelector)
                    {
                        gainInfo.CrossoverFrequencyHighSelector = selected;
                        hi.GainInfo = gainInfo;
                    }
                    else
                    {
                        RaisePropertyChanged(() => CrossoverFrequencyHighSelector);
                    }
                }
            }
        }

        public bool GainAdjustmentAllowedHandles
        {
            get 
            {
                if (!hearingSystem.HearingSystemFullyConnected()) return false;
                var hi = hearingSystem.GetConnectedHearingInstrument();
                return hi != null && hi.GainInfo.GainHandlesSupported;
            }
        }

        private int selectedGainHandleIndex = 0;

        public int SelectedGainHandleIndex
        {
            get { return selectedGainHandleIndex; }
            set
            {
                // Only indexes inside the current GainInfo's handle list are kept. With 3 handles,
                // 0 to 2 are accepted, while 3 or -1 only re-raise the notification so the view
                // returns to the old index; GainHandle is raised as well because it reads the
                // selected handle.
                if (GainInfo.GainHandles != null && value >= 0 && value < GainInfo.GainHandles.Count)
                {
                    selectedGainHandleIndex = value;
                    RaisePropertyChanged(() => SelectedGainHandleIndex);
                    RaisePropertyChanged(() => GainHandle);
                }
                else
                {
                    RaisePropertyChanged(() => SelectedGainHandleIndex);
                }
            }
        }

        public GainHandle GainHandle
        {
            get
            {
                // Falls back to GainHandle.Default when not fully connected or when handles are
                // unsupported; otherwise returns the handle at selectedGainHandleIndex on the
                // connected instrument.
                if (!hearingSystem.HearingSystemFullyConnected()) return GainHandle.Default();
                var hi = hearingSystem.GetConnectedHearingInstrument();
                if (hi != null)
                {
                    if (hi.GainInfo.GainHandlesSupported)
                    {
                        return hi.GainInfo.GainHandles[selectedGainHandleIndex];
                    }
                }
                return GainHandle.Default();
            }
        }

        void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            // The index is reset because the new system's handle list may be shorter than the old
            // selection.
            selectedGainHandleIndex = 0;
            hiLeft = hearingSystem.HILeft;
            hiRight = hearingSystem.HIRight;
            hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
            hiRight.PropertyChanged += HearingInstrumentPropertyChanged;
            // Makes every binding re-read against the newly attached system.
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Unsubscribes through the old system's own HILeft and HIRight, which have to be the same
        /// objects AttachToHearingSystem subscribed for the removal to take effect.
        /// </summary>
        void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
        }

        public TestGainViewModel()
        {
            OnResetGainCommand = new MvxCommand(OnResetGain);
            OnBassSliderChangedCommand = new MvxCommand<float>(OnBassSliderChanged);
            OnMiddleSliderChangedCommand = new MvxCommand<float>(OnMiddleSliderChanged);
            OnTrebleSliderChangedCommand = new MvxCommand<float>(OnTrebleSliderChanged);
            OnGainHandleSoftSliderChangedCommand = new MvxCommand<float>(OnGainHandleSoftSliderChanged);
            OnGainHandleLoudSliderChangedCommand = new MvxCommand<float>(OnGainHandleLoudSliderChanged);

            hearingModel = Mvx.GetSingleton<IHearingModel>();
            // The lambda is stored in hearingSystemChanged so Dispose can remove exactly this
            // delegate; on a swap the old instruments are released before the new ones are
            // attached.
            hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (oldHearingSystem, newHearingSystem) =>
            {
                DetachFromHearingSystem(oldHearingSystem);
                AttachToHearingSystem(newHearingSystem);
            };
            // Attaches to the system that is current now, since the event handler only runs on
            // later swaps.
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
        }

        /// <summary>
        /// Detaches only the instruments; the model subscription is removed in Dispose.
        /// </summary>
        ~TestGainViewModel()
        {
            DetachFromHearingSystem(hearingSystem);
        }

        CurrentHearingSystemChanged hearingSystemChanged;

        /// <summary>
        /// The page's view disposes it when the page is closed: the model's and the instruments'
        /// handlers are released then, as they keep the finalizer from ever running.
        /// </summary>
        public void Dispose()
        {
            hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
            DetachFromHearingSystem(hearingSystem);
            // Dispose has already detached, so the finalizer's repeat of that work is suppressed.
            GC.SuppressFinalize(this);
        }

        private void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var hi = sender as IHearingInstrument;
            // Only these three property names trigger a refresh. The names come from expressions,
            // so renaming those properties keeps the comparison in step.
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.GainInfo) ||
                e.PropertyName == PropertyUtility.GetPropertyName(() => hi.ApplyingRemoteFineTuningPackage))
            {
                // Raises every derived property, since a state, gain or fine-tuning change can
                // alter availability flags, displayed values and the selected handle at once.
                RaisePropertyChanged(() => ResetGainAllowed);
                RaisePropertyChanged(() => GainInfo);
                RaisePropertyChanged(() => GainAdjustmentAllowedBassTreble);
                RaisePropertyChanged(() => GainAdjustmentAllowedMiddle);
                RaisePropertyChanged(() => GainAdjustmentAllowedCutoff);
                RaisePropertyChanged(() => CutoffFrequencySelector);
                RaisePropertyChanged(() => GainAdjustmentAllowedCrossover);
                RaisePropertyChanged(() => CrossoverFrequencyLowSelector);
                RaisePropertyChanged(() => CrossoverFrequencyHighSelector);
                RaisePropertyChanged(() => GainAdjustmentAllowedHandles);
                RaisePropertyChanged(() => SelectedGainHandleIndex);
                RaisePropertyChanged(() => GainHandle);
            }
        }

        private void OnResetGain()
        {
            foreach (var hearingInstrument in hearingSystem.GetConnectedHearingInstruments())
            {
                var gainInfo = hearingInstrument.GainInfo;
                // Reset is applied to each instrument's GainInfo, and the result is assigned back
                // so the instrument's setter sees the change.
                gainInfo.Reset();
                hearingInstrument.GainInfo = gainInfo;
            }
        }

        private void OnBassSliderChanged(float value)
        {
            foreach (var hearingInstrument in hearingSystem.GetConnectedHearingInstruments())
            {
                var gainInfo = hearingInstrument.GainInfo;
                // Convert.ToInt32 rounds to the nearest integer with halves going to the even
                // neighbour: 2.5 becomes 2, 3.5 becomes 4 and 2.6 becomes 3.
                gainInfo.Bass = Convert.ToInt32(value);
                hearingInstrument.GainInfo = gainInfo;
            }
        }

        private void OnMiddleSliderChanged(float value)
        {
            foreach (var hearingInstrument in hearingSystem.GetConnectedHearingInstruments())
            {
                var gainInfo = hearingInstrument.GainInfo;
                gainInfo.Middle = Convert.ToInt32(value);
                hearingInstrument.GainInfo = gainInfo;
            }
        }

        private void OnTrebleSliderChanged(float value)
        {
            foreach (var hearingInstrument in hearingSystem.GetConnectedHearingInstruments())
            {
                var gainInfo = hearingInstrument.GainInfo;
                gainInfo.Treble = Convert.ToInt32(value);
                hearingInstrument.GainInfo = gainInfo;
            }
        }

        private void OnGainHandleSoftSliderChanged(float value)
        {
            foreach (var hearingInstrument in hearingSystem.GetConnectedHearingInstruments())
            {
                var gainInfo = hearingInstrument.GainInfo;
                // Uses the shared selectedGainHandleIndex on each instrument's own list, so every
                // connected instrument needs a handle at that index. SetGainHandle stores the
                // edited handle back into gainInfo before the whole GainInfo is assigned.
                var gainHandle = gainInfo.GainHandles[selectedGainHandleIndex];
                // The rounded value is narrowed to sbyte, so the slider range has to lie within
                // -128 to 127.
                gainHandle.SoftOffset = (sbyte)Convert.ToInt32(value);
                gainInfo.SetGainHandle(selectedGainHandleIndex, gainHandle);
                hearingInstrument.GainInfo = gainInfo;
            }
        }

        private void OnGainHandleLoudSliderChanged(float value)
        {
            foreach (var hearingInstrument in hearingSystem.GetConnectedHearingInstruments())
            {
                var gainInfo = hearingInstrument.GainInfo;
                var gainHandle = gainInfo.GainHandles[selectedGainHandleIndex];
                // Same path as the soft slider, changing LoudOffset instead of SoftOffset.
                gainHandle.LoudOffset = (sbyte)Convert.ToInt32(value);
                gainInfo.SetGainHandle(selectedGainHandleIndex, gainHandle);
                hearingInstrument.GainInfo = gainInfo;
            }
        }
    }
}
