/*
 * Tracks the connection state of the left and right hearing instruments and passes their property
 * changes, and those of the smart adjustment manager, to virtual hook methods that subclasses
 * override. Changes can be held back while a caller's action runs and then replayed in the order
 * they arrived. Program events are subscribed through the ProgramManager setter, and instrument
 * events are subscribed again whenever the hearing model switches systems. The volume and mute
 * setters first bring each side's selected program in line with the program manager's available
 * index, then hand the change to the volume manager.
 */
using MvvmCross.Platform.WeakSubscription;
using System;
using System.Collections.Specialized;
using Gandalf.Classes;
using Gandalf.Home.SmartAdjust;
using Gandalf.Managers.VolumeManager;
using System.ComponentModel;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Localization;
using Model;

namespace Gandalf.Home
{
    public class HIConnectedViewModel : MvxViewModel, IDisposable
    {
        /// <summary>
        /// While true, DelayedHearingSystemPropertyListener queues events in deferredActions
        /// instead of handling them. Only DelayHearingUpdates sets it and clears it.
        /// </summary>
        private bool delayActions;
        private string leftConnectionState;
        private string rightConnectionState;

        /// <summary>
        /// Subscription to the hearing model's HearingSystemChanged event, which
        /// SwitchDemoLiveModel uses to move the instrument subscriptions onto the new system.
        /// </summary>
        private MvxWeakEventSubscription<IHearingModel, HearingSystemChangedEventArgs> weakHearingModelChanged;
        private MvxGeneralEventSubscription weakProgramReference;
        private MvxGeneralEventSubscription availableProgramCollectionChanged;
        private MvxNotifyPropertyChangedEventSubscription weakPropertyChangedLeft;
        private MvxNotifyPropertyChangedEventSubscription weakPropertyChangedRight;
        /// <summary>
        /// Subscription to the current AvailableProgramDefinitions collection itself. It is
        /// replaced whenever the program manager raises AvailableProgramCollectionChanged.
        /// </summary>
        private MvxNotifyCollectionChangedEventSubscription availableProgramCollectionChangedSubscription;
        private IProgramManager programManager;
        internal IHearingModel hearingModel;
        private readonly IVolumeManager _volumeManager;

        public void Dispose()
        {
            // Finalization is suppressed before the managed cleanup, so the finalizer's
            // Dispose(false) path, which releases nothing, does not run later.
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clearing ProgramManager makes its setter dispose all three program
                // subscriptions, including availableProgramCollectionChanged, which is not listed
                // below. The DisposeIt calls then find the program fields already null.
                ProgramManager = null;
                DisposeIt(ref weakProgramReference);
                DisposeIt(ref weakHearingModelChanged);
                DisposeIt(ref weakPropertyChangedLeft);
                DisposeIt(ref weakPropertyChangedRight);
                DisposeIt(ref availableProgramCollectionChangedSubscription);
            }
        }

        /// <summary>
        /// Disposes the subscription and nulls the caller's field through the ref parameter, so a
        /// second call does nothing.
        /// </summary>
        private static void DisposeIt<T>(ref T d) where T : class, IDisposable
        {
            if (d != null)
            {
                d.Dispose();
                d = null;
            }
        }

        /// <summary>
        /// Each entry is a two-element array: the event sender at index 0 and its
        /// PropertyChangedEventArgs at index 1, as read back by DelayHearingUpdates.
        /// </summary>
        List<object[]> deferredActions = new List<object[]>();
        public HIConnectedViewModel(IVolumeManager volumeManager)
        {
            _volumeManager = volumeManager;
            // Assigning through the setter, not the field, is what subscribes to the program
            // manager's selection and collection events.
            ProgramManager = Mvx.GetSingleton<IProgramManager>();
            ChargingManager = Mvx.GetSingleton<IChargingManager>();
            SmartManager = Mvx.GetSingleton<ISmartAdjustmentManager>();
            hearingModel = Mvx.GetSingleton<IHearingModel>();

            Common.Tracking.TrackHelper.DemoMode = hearingModel.DemoMode;

            weakHearingModelChanged = new MvxWeakEventSubscription<IHearingModel, HearingSystemChangedEventArgs>(hearingModel, "HearingSystemChanged", SwitchDemoLiveModel);
            // Both instruments report to the same listener, which tells the sides apart by
            // instrument.Side.
            weakPropertyChangedLeft = hearingModel.CurrentHearingSystem.HILeft.WeakSubscribe(DelayedHearingSystemPropertyListener);
            weakPropertyChangedRight = hearingModel.CurrentHearingSystem.HIRight.WeakSubscribe(DelayedHearingSystemPropertyListener);

            SmartManager.WeakSubscribe(DelayedHearingSystemPropertyListener);
        }

        ~HIConnectedViewModel()
        {
            Dispose(false);
        }

        public string LeftConnectionState
        {
            get { return leftConnectionState; }
            set { SetProperty(ref leftConnectionState, value); }
        }

        public string RightConnectionState
        {
            get { return rightConnectionState; }
            set { SetProperty(ref rightConnectionState, value); }
        }

        internal IHearingSystem HearingSystem => hearingModel?.CurrentHearingSystem;
        internal ISmartAdjustmentManager SmartManager { get; private set; }
        internal IChargingManager ChargingManager { get; private set; }

        public IProgramManager ProgramManager
        {
            get => programManager;
            set
            {
                if (programManager != null)
                {
                    weakProgramReference.Dispose();
                    weakProgramReference = null;
                    availableProgramCollectionChanged?.Dispose();
                    availableProgramCollectionChanged = null;
                    availableProgramCollectionChangedSubscription?.Dispose();
                    availableProgramCollectionChangedSubscription = null;
                }
                programManager = value;

                if (programManager != null)
                {
                    weakProgramReference = typeof(IProgramManager).GetEvent("ProgramSelectionChanged").WeakSubscribe(programManager, ProgramSelectionChanged);
                    availableProgramCollectionChanged = typeof(IProgramManager).GetEvent("AvailableProgramCollectionChanged").WeakSubscribe(programManager, AvailableCollectionChanged);
                    availableProgramCollectionChangedSubscription = programManager.AvailableProgramDefinitions.WeakSubscribe(AvailableProgramCollectionChanged);
                }
            }
        }


        /// <summary>
        /// The connection state strings are updated at once, even while updates are delayed, so the
        /// bound UI shows connection changes immediately. Only the hook dispatch is deferred.
        /// </summary>
        public void DelayedHearingSystemPropertyListener(object sender, PropertyChangedEventArgs pce)
        {
            if (pce.PropertyName == "State")
            {
                // Any side other than Left is recorded as the right side.
                if (sender is IHearingInstrument instrument)
                    if (instrument.Side == HearingInstrumentSide.Left)
                        LeftConnectionState = instrument.State.ToString();
                    else
                        RightConnectionState = instrument.State.ToString();
            }

            if (delayActions)
                deferredActions.Add(new object[] { sender, pce });
            else
                HearingSystemPropertyListener(sender, pce);

        }

        /// <summary>
        /// Runs handler with event dispatch paused, then replays every property change captured
        /// during it, in arrival order. If handler throws, the flag is still cleared, but the
        /// captured events stay in deferredActions and are replayed only by the next call that
        /// completes.
        /// </summary>
        public void DelayHearingUpdates(Action handler)
        {
            delayActions = true;
            List<object[]> actions;
            // run code via action
            try
            {
                handler();

                // then copy actions and clear
                actions = deferredActions;
                // The queue is swapped for a fresh list before the flag is cleared, so events
                // raised during replay go straight to the listener rather than into the list being
                // iterated.
                deferredActions = new List<object[]>();
            }
            finally
            {
                delayActions = false;
            }

            // then call actions
            if (actions != null && actions.Count > 0)
            {
                foreach (var action in actions)
                {
                    this.HearingSystemPropertyListener(action[0], action[1] as PropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Moves the per-instrument subscriptions from the old hearing system to
        /// eventArgs.NewSystem and reports the model's current demo mode to tracking.
        /// </summary>
        private void SwitchDemoLiveModel(object sender, HearingSystemChangedEventArgs eventArgs)
        {
            if (weakPropertyChangedLeft != null)
            {
                weakPropertyChangedLeft.Dispose();
                weakPropertyChangedRight.Dispose();
            }

            Common.Tracking.DemoModeTracker.Status(hearingModel.DemoMode);
            Common.Tracking.TrackHelper.DemoMode = hearingModel.DemoMode;

            weakPropertyChangedLeft = eventArgs.NewSystem.HILeft.WeakSubscribe(DelayedHearingSystemPropertyListener);
            weakPropertyChangedRight = eventArgs.NewSystem.HIRight.WeakSubscribe(DelayedHearingSystemPropertyListener);
        }

        /// <summary>
        /// Hooks run only while the instrument is Connected. A disconnected instrument passes
        /// through only its State change, so ConnectivityChanged still learns about the drop. Both
        /// switches are checked in turn, so MixInState calls MicrophoneVolumeChanged first and then
        /// MixInStateChanged.
        /// </summary>
        internal virtual void HearingSystemPropertyListener(object sender, PropertyChangedEventArgs pce)
        {
            if (!(sender is IHearingInstrument instrument))
                return;

            if (instrument.State == HearingInstrumentState.Connected)
            {
                switch (pce.PropertyName)
                {
                    case "State":
                        ConnectivityChanged(instrument);
                        break;
                    case "MicrophoneVolume":
                    case "DeviceVolume":
                    case "IsDeviceConnected":
                    case "MixInState":
                        MicrophoneVolumeChanged(instrument);
                        break;
                    case "SelectedProgramIndex":
                        SelectedProgramChangedFromHI(instrument);
                        break;
                    case "BatteryChargerState":
                        BatteryChargingStateChanged(instrument);
                        break;
                    case "BatteryLevel":
                        BatteryLevelChanged(instrument);
                        break;
                }

                switch (pce.PropertyName)
                {
                    case "MixInState":
                        MixInStateChanged(instrument);
                        break;
                    case "GainInfo":
                        GainInfoChanged(instrument);
                        break;
                    case "OngoingProgramChange":
                        // ProgramChangedCompleted is only called when OngoingProgramChange reads
                        // false after the change, not when it rises to true.
                        if (!instrument.OngoingProgramChange)
                            ProgramChangedCompleted(instrument);
                        break;
                    case "DefaultFeatureValuesChanged":
                        DefaultFeatureValuesChanged(instrument);
                        break;
                }
            }
            else
            {
                if (pce.PropertyName == "State")
                    ConnectivityChanged(instrument);
            }
        }

        internal virtual void BatteryChargingStateChanged(IHearingInstrument instrument) { }
        internal virtual void BatteryLevelChanged(IHearingInstrument instrument) { }

        internal virtual void ProgramChangedCompleted(IHearingInstrument instrument) { }
        internal virtual void MixInStateChanged(IHearingInstrument instrument) { }

        internal virtual void DefaultFeatureValuesChanged(IHearingInstrument instrument) { }

        internal virtual void GainInfoChanged(IHearingInstrument instrument) { }

        internal virtual void SoundEnhanceValueChanged(IHearingInstrument instrument, IProgram program) { }

        /// <summary>
        /// The system counts as connected only if at least one instrument is connected and the
        /// hearing instruments are not charging. For example, an instrument that is connected but
        /// charging gives false, which calls SmartManager.Disconnected. Tracking then records
        /// "True" or "False" under the connection profile key.
        /// </summary>
        internal virtual void ConnectivityChanged(IHearingInstrument hearingInstrument)
        {
            bool connected = HearingSystem.AnyConnectedHearingInstruments() && !HearingSystem.IsHIsCharging();
            if (!connected)
                SmartManager.Disconnected();

            Common.Tracking.TrackHelper.SetUserProfile(connected.ToString(), "Hearing Aid Connected");
        }


        /// <summary>
        /// Raised when the program manager exposes a different AvailableProgramDefinitions
        /// collection. The subscription to the old collection is dropped and a new one is made. A
        /// synthetic Reset is then sent so that overrides rebuild from the new contents. If the new
        /// collection is null, no subscription remains and no Reset is sent.
        /// </summary>
        internal virtual void AvailableCollectionChanged(object source, EventArgs args)
        {
            if (availableProgramCollectionChangedSubscription != null)
            {
                availableProgramCollectionChangedSubscription.Dispose();
                availableProgramCollectionChangedSubscription = null;
            }

            if (programManager != null && programManager.AvailableProgramDefinitions != null)
            {
                availableProgramCollectionChangedSubscription = programManager.AvailableProgramDefinitions.WeakSubscribe(AvailableProgramCollectionChanged);
                AvailableProgramCollectionChanged(programManager.AvailableProgramDefinitions,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        internal virtual void SelectedProgramChangedFromHI(IHearingInstrument hearingInstrument) { }

        internal virtual void MicrophoneVolumeChanged(IHearingInstrument hearingInstrument) { }

        internal virtual void ProgramSelectionChanged(object source, EventArgs args) { }

        internal virtual void AvailableProgramCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) { }

        /// <summary>
        /// True only if every connected side is silent, and disconnected sides count as silent. If
        /// a side's given program is the one selected, the instrument's live volumes are checked.
        /// Otherwise the program's last known volumes are used. Device volume counts only when the
        /// program HasDevice. For example, if the left side is connected with lip selected, lip has
        /// no device and the microphone is muted, and the right side is disconnected, the result is
        /// true.
        /// </summary>
        internal bool IsSilent(IHearingInstrument li, IHearingInstrument hi, IProgram lip, IProgram hip)
        {
            if (li.State == HearingInstrumentState.Connected)
            {
                if (li.GetSelectedProgram() == lip)
                {
                    if (lip.HasDevice && !li.DeviceVolume.Muted)
                        return false;
                    if (!li.MicrophoneVolume.Muted)
                        return false;
                }
                else
                {
                    if (lip.HasDevice && !lip.LastKnownDeviceVolume.Muted)
                        return false;
                    if (!lip.LastKnownMicrophoneVolume.Muted)
                        return false;
                }
            }
            if (hi.State == HearingInstrumentState.Connected)
            {
                if (hi.GetSelectedProgram() == hip)
                {
                    if (hip.HasDevice && !hi.DeviceVolume.Muted)
                        return false;
                    if (!hi.MicrophoneVolume.Muted)
                        return false;
                }
                else
                {
                    if (hip.HasDevice && !hip.LastKnownDeviceVolume.Muted)
                        return false;
                    if (!hip.LastKnownMicrophoneVolume.Muted)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Single-side form of the IsSilent check: a disconnected side is silent, and the live or
        /// last known volumes are chosen the same way.
        /// </summary>
        protected bool IsSideSilent(IHearingInstrument hi, IProgram program)
        {
            if (hi.State == HearingInstrumentState.Connected)
            {
                if (hi.GetSelectedProgram() == program)
                {
                    if (program.HasDevice && !hi.DeviceVolume.Muted)
                    {
                        return false;
                    }
                    if (!hi.MicrophoneVolume.Muted)
                    {
                        return false;
                    }
                }
                else
                {
                    if (program.HasDevice && !program.LastKnownDeviceVolume.Muted)
                    {
                        return false;
                    }
                    if (!program.LastKnownMicrophoneVolume.Muted)
                    {
                        return false;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Both sides' programs are aligned first so the volume manager acts on the program the
        /// program manager considers active. Unmuting uses the separate SetMicrophoneUnmute call,
        /// not SetMicrophoneMute with false.
        /// </summary>
        internal void SetMicrophoneMuteBoth(bool muted)
        {
            EnsureLeftProgram();
            EnsureRightProgram();

            if (!muted)
            {
                _volumeManager.SetMicrophoneUnmute(VolumeSide.All);
            }
            else
            {
                _volumeManager.SetMicrophoneMute(VolumeSide.All, true);
            }
        }

        internal void SetMicrophoneMuteLeft(bool muted)
        {
            EnsureLeftProgram();
            _volumeManager.SetMicrophoneMute(VolumeSide.Left, muted);
        }

        internal void SetMicrophoneMuteRight(bool muted)
        {
            EnsureRightProgram();
            _volumeManager.SetMicrophoneMute(VolumeSide.Right, muted);
        }

        internal void SetDeviceMuteBoth(bool muted)
        {
            EnsureLeftProgram();
            EnsureRightProgram();
            if (!muted)
            {
                _volumeManager.SetDeviceUnmute(VolumeSide.All);
            }
            else
            {
                _volumeManager.SetDeviceMute(VolumeSide.All, true);
            }
        }

        /// <summary>
        /// Switches the left instrument to the program definition at AvailableIndexLeft when an
        /// index in the range [0, Count) is present. An out-of-range value such as -1 leaves the
        /// instrument unchanged. The program is written only when it differs. For example, with
        /// AvailableIndexLeft 2, definitions[2].Index 5 and the instrument on 3, the instrument is
        /// set to 5.
        /// </summary>
        internal void EnsureLeftProgram()
        {
            if (ProgramManager.AvailableIndexLeft >= 0 && ProgramManager.AvailableIndexLeft < ProgramManager.AvailableProgramDefinitions.Count)
            {
                if (ProgramManager.AvailableProgramDefinitions[ProgramManager.AvailableIndexLeft].Index != (int)hearingModel.CurrentHearingSystem.HILeft.SelectedProgramIndex)
                {
                    hearingModel.CurrentHearingSystem.HILeft.SelectedProgramIndex =
                        (ProgramIndex)ProgramManager.AvailableProgramDefinitions[
                            ProgramManager.AvailableIndexLeft].Index;
                }
            }
        }

        /// <summary>
        /// Right-side counterpart of EnsureLeftProgram, using AvailableIndexRight and HIRight, with
        /// the same range check and the same write-only-on-difference rule.
        /// </summary>
        internal void EnsureRightProgram()
        {
            if (ProgramManager.AvailableIndexRight >= 0 && ProgramManager.AvailableIndexRight < ProgramManager.AvailableProgramDefinitions.Count)
            {
                if (ProgramManager.AvailableProgramDefinitions[ProgramManager.AvailableIndexRight].Index != (int)hearingModel.CurrentHearingSystem.HIRight.SelectedProgramIndex)
                {
                    hearingModel.CurrentHearingSystem.HIRight.SelectedProgramIndex =
                        (ProgramIndex)ProgramManager.AvailableProgramDefinitions[
                            ProgramManager.AvailableIndexRight].Index;
                }
            }
        }

        internal void SetDeviceMuteLeft(bool muted)
        {
            EnsureLeftProgram();
            _volumeManager.SetDeviceMute(VolumeSide.Left, muted);
        }

        internal void SetDeviceMuteRight(bool muted)
        {
            EnsureRightProgram();
            _volumeManager.SetDeviceMute(VolumeSide.Right, muted);
        }


        /// <summary>
        /// As with the mute setters, each side's program is aligned before the volume is sent. The
        /// volume value is passed to the volume manager as given, with no range check here.
        /// </summary>
        internal void SetMicrophoneVolumeBoth(int volume)
        {
            EnsureLeftProgram();
            EnsureRightProgram();
            _volumeManager.SetMicrophoneVolume(VolumeSide.All, volume);
        }

        internal void SetMicrophoneVolumeLeft(int volume)
        {
            EnsureLeftProgram();
            _volumeManager.SetMicrophoneVolume(VolumeSide.Left, volume);
        }

        internal void SetMicrophoneVolumeRight(int volume)
        {
            EnsureRightProgram();
            _volumeManager.SetMicrophoneVolume(VolumeSide.Right, volume);
        }

        internal void SetDeviceVolumeBoth(int volume)
        {
            EnsureLeftProgram();
            EnsureRightProgram();
            _volumeManager.SetDeviceVolume(VolumeSide.All, volume);
        }

        internal void SetDeviceVolumeLeft(int volume)
        {
            EnsureLeftProgram();
            _volumeManager.SetDeviceVolume(VolumeSide.Left, volume);
        }

        internal void SetDeviceVolumeRight(int volume)
        {
            EnsureRightProgram();
            _volumeManager.SetDeviceVolume(VolumeSide.Right, volume);
        }

        /// <summary>
        /// The volume getters read the instrument's current volume directly from the current
        /// hearing system, not through the volume manager.
        /// </summary>
        internal int GetDeviceVolumeRight() => hearingModel.CurrentHearingSystem.HIRight.DeviceVolume.CurrentVolume;

        internal int GetDeviceVolumeLeft() => hearingModel.CurrentHearingSystem.HILeft.DeviceVolume.CurrentVolume;

        internal int GetMicrophoneVolumeRight() => hearingModel.CurrentHearingSystem.HIRight.MicrophoneVolume.CurrentVolume;

        internal int GetMicrophoneVolumeLeft() => hearingModel.CurrentHearingSystem.HILeft.MicrophoneVolume.CurrentVolume;
    }
}
