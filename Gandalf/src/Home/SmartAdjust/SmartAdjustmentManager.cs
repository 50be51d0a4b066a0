/*
 * Builds, caches and applies smart adjustments for the current hearing system. Definitions are
 * read once from an embedded JSON resource. GetAdjustmentFromEnvironment filters them per program
 * index and environment and caches the result in one of five dictionaries, chosen by the
 * instrument's mix-in state and whether a call is active. ApplyAdjustmentToInstrument writes a
 * definition's volumes, tone gains and feature values to a connected instrument, first saving a
 * per-side undo snapshot inside the SmartAdjustments object. ApplyUndoAdjustmentToInstrument
 * restores from that snapshot and discards it. All caches are emptied when the current hearing
 * system changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using MvvmCross.Platform;
using Model;
using Newtonsoft.Json;
using Resources;
using Common;
using Gandalf.Managers.CallManager;

namespace Gandalf.Home.SmartAdjust
{
    public class SmartAdjustmentManager : ISmartAdjustmentManager, INotifyPropertyChanged
    {
        /// <summary>
        /// Must match an embedded resource name in the assembly that holds Strings. If no resource
        /// has this name, the constructor throws while building its StreamReader.
        /// </summary>
        private const string AdjustmentResourceName = "Resources.SmartAdjustments.json"; // Assembly.GetManifestResourceNames()
        
        private IHearingModel hearingModel;

        /// <summary>
        /// Cache of built SmartAdjustments keyed by program index. It is used when the mix-in state
        /// is neither BTBMixIn nor IPhoneMixIn. The four dictionaries below play the same role per
        /// mix-in type and call state.
        /// </summary>
        private Dictionary<int, SmartAdjustments> programs = new Dictionary<int, SmartAdjustments>();
        private Dictionary<int, SmartAdjustments> mixInStateiPhone = new Dictionary<int, SmartAdjustments>();
        private Dictionary<int, SmartAdjustments> mixInStateiPhoneCall = new Dictionary<int, SmartAdjustments>();
        private Dictionary<int, SmartAdjustments> mixInStateBTB = new Dictionary<int, SmartAdjustments>();
        private Dictionary<int, SmartAdjustments> mixInStateBTBCall = new Dictionary<int, SmartAdjustments>();

        /// <summary>
        /// Every definition from the JSON resource. Per request they are filtered by environment
        /// and by ValidAdjustment, and they are not modified afterwards.
        /// </summary>
        private List<SmartAdjustmentDefinition> smartAdjustments;

        public event PropertyChangedEventHandler PropertyChanged;

        public SmartAdjustmentManager()
        {
            // Entries without a property keep that property's initializer, so unset volumes and
            // tone values stay NaN and the rule lists stay empty.
            smartAdjustments = JsonConvert.DeserializeObject<List<SmartAdjustmentDefinition>>(new StreamReader(typeof(Strings).GetTypeInfo().Assembly.GetManifestResourceStream(AdjustmentResourceName)).ReadToEnd());
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            // A new hearing system invalidates every cached adjustment, since validity depends on
            // the instruments' price point and program features. Listeners are then told through
            // SelectedState.
            hearingModel.CurrentHearingSystemChanged += (old, n) => { ClearState(); PropertyChanged?.Raise(this, "SelectedState"); };
        }

        private void ClearState()
        {
            programs.Clear();
            mixInStateiPhone.Clear();
            mixInStateiPhoneCall.Clear();
            mixInStateBTB.Clear();
            mixInStateBTBCall.Clear();
        }

        /// <summary>
        /// Chooses the BTB or iPhone cache, each split by whether a call is active, and falls back
        /// to the programs cache for any other mix-in state.
        /// </summary>
        private Dictionary<int, SmartAdjustments> GetSettingsForMixInStateAndIndex()
        {
            var hs = hearingModel.CurrentHearingSystem;
            var hi = hs.GetHearingInstrumentWithBestAvailableState();
            var callManager = Mvx.GetSingleton<ICallManager>();
            switch (hi.MixInState)
            {
                case HIMixInState.BTBMixIn:
                    return callManager.IsInCall ? mixInStateBTBCall : mixInStateBTB;
                case HIMixInState.IPhoneMixIn:
                    return callManager.IsInCall ? mixInStateiPhoneCall : mixInStateiPhone;
            }
            return programs;
        }

        /// <summary>
        /// Accepts a definition only if the system has instruments and PricePointSupport lists the
        /// instrument's price point short form, so an empty list rejects it. Every required feature
        /// must also exist in the program at programIndex, and no forbidden feature may exist
        /// there.
        /// </summary>
        private bool ValidAdjustment(int programIndex, SmartAdjustmentDefinition def)
        {
            if (hearingModel.CurrentHearingSystem.HearingInstruments.Count == 0)
                return false;

            var hi = hearingModel.CurrentHearingSystem.GetHearingInstrumentWithBestAvailableState();
            if (!def.PricePointSupport.Contains(hi.Info.ProductInfo.PricePointShortForm.ToString()))
                return false;

            // The program is looked up only when at least one feature rule exists.
            if (def.RequiresFeaturesToBeAbsent.Count > 0 || def.RequiresFeaturesToBePresent.Count > 0)
            {
                IProgram program = hi.GetProgramForIndex((ProgramIndex)programIndex);
                foreach (var feature in def.RequiresFeaturesToBePresent)
                {
                    if (program.GetFeatureDescriptorForFeatureWithName(feature) == null)
                        return false;
                }
                foreach (var feature in def.RequiresFeaturesToBeAbsent)
                {
                    if (program.GetFeatureDescriptorForFeatureWithName(feature) != null)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the adjustments for a program index and environment, reusing the cached entry if
        /// it is non-empty and its first definition has the requested environment, or if the caller
        /// passes -1 to accept any. For example, an entry cached for environment 3 is rebuilt when
        /// 5 is requested and returned as is when -1 is requested.
        /// </summary>
        public SmartAdjustments GetAdjustmentFromEnvironment(int index, int environment = -1)
        {
            var hs = hearingModel.CurrentHearingSystem;
            var settings = GetSettingsForMixInStateAndIndex();
            SmartAdjustments actualSetting;
            if (settings.TryGetValue(index, out actualSetting))
            {
                // check if they are in envirionment match
                if (actualSetting != null && actualSetting.Adjustments.Count > 0)
                {
                    if (actualSetting.Adjustments[0].EnvironmentId == environment || environment == -1)
                        return actualSetting;
                }
                // The stale or empty entry must go before the Add at the end, which would throw on
                // an existing key. Empty entries are therefore rebuilt on every call.
                settings.Remove(index);
            }

            actualSetting = new SmartAdjustments(environment);

            // If we are not in mix-in, use the definitions valid for this environment and program.
            if (hs.GetHearingInstrumentWithBestAvailableState().MixInState == HIMixInState.NoMixIn)
            {
                // Outside mix-in, only definitions whose EnvironmentId equals the requested value
                // pass, so a request with -1 matches only definitions stored with -1.
                foreach (var adj in smartAdjustments)
                {
                    if (adj.EnvironmentId == environment && ValidAdjustment(index, adj))
                        actualSetting.Adjustments.Add(adj);
                }
            }
            else  // if we are in mix-in use the other map to create a programs actual setting.
            {
                // Handling special definitions for smart buttons
                if (Mvx.GetSingleton<ICallManager>().IsInCall)
                {
                    // In mix-in the JSON definitions are ignored and two fixed microphone-only
                    // choices are built. -12 maps to the lowest volume step and 5 raises the
                    // microphone well above its default (see the mapping in
                    // ApplyAdjustmentToInstrument).
                    actualSetting.Adjustments.Add(new SmartAdjustmentDefinition { EnvironmentId = environment, MicrophoneVolume = -12, Key = "SmartButtonMixinCallFocus" });
                    actualSetting.Adjustments.Add(new SmartAdjustmentDefinition { EnvironmentId = environment, MicrophoneVolume = 5, Key = "SmartButtonMixinHearAll" });
                }
                else
                {
                    actualSetting.Adjustments.Add(new SmartAdjustmentDefinition { EnvironmentId = environment, MicrophoneVolume = -12, Key = "SmartButtonMixinStreamingFocus" });
                    actualSetting.Adjustments.Add(new SmartAdjustmentDefinition { EnvironmentId = environment, MicrophoneVolume = 5, Key = "SmartButtonMixinHearAll" });
                }
            }

            // Caching the same object means later calls return it together with any undo snapshots
            // stored in it.
            settings.Add(index, actualSetting);
            return actualSetting;
        }

        /// <summary>
        /// Reverts a definition on one connected instrument and leaves a disconnected instrument
        /// and its snapshot untouched. With a snapshot for the instrument's side, it restores saved
        /// volumes that differ, plus gain and the three feature indexes. Without one, it resets the
        /// microphone to its default when the definition sets a microphone volume, then resets the
        /// selected program to fitted values.
        /// </summary>
        public void ApplyUndoAdjustmentToInstrument(IHearingInstrument instrument, SmartAdjustments smartAdjustments, SmartAdjustmentDefinition adj)
        {
            if (instrument.State == HearingInstrumentState.Connected)
            {
                SmartAdjustmentUndo undo =
                    instrument.Side == HearingInstrumentSide.Left ? smartAdjustments.Left :
                                                                    smartAdjustments.Right;
                if (undo != null)
                {
                    var program = instrument.GetSelectedProgram();
                    bool setMelodyToStandard = false;
                    // default(Volume) marks a volume the adjustment never saved, so it is skipped
                    // rather than restored.
                    if (undo.MicrophoneVolume != default(Volume) && instrument.MicrophoneVolume != undo.MicrophoneVolume)
                    {
                        instrument.MicrophoneVolume = undo.MicrophoneVolume;
                        setMelodyToStandard = true;
                    }
                    if (undo.DeviceVolume != default(Volume) && instrument.DeviceVolume != undo.DeviceVolume)
                    {
                        instrument.DeviceVolume = undo.DeviceVolume;
                        setMelodyToStandard = true;
                    }

                    instrument.SetGainInfo(undo.Gain, false);

                    program.SetCurrentFeatureValueToFeatureValueWithIndex("Pnr.Mode", undo.PNR, false);
                    program.SetCurrentFeatureValueToFeatureValueWithIndex("WindNoiseReduction", undo.WNR, false);
                    program.SetCurrentFeatureValueToFeatureValueWithIndex("Speech.Focus", undo.SF, false);

                    // The VolumeChange melody is set only when no volume was written.
                    if (!setMelodyToStandard)
                        instrument.Melody = HearingInstrumentMelody.VolumeChange;
                }
                else
                {
                    bool setMelodyToStandard = true;
                    if (!float.IsNaN(adj.MicrophoneVolume) && !instrument.DefaultMicrophoneVolume.Equals(instrument.MicrophoneVolume))
                    {
                        instrument.MicrophoneVolume = instrument.DefaultMicrophoneVolume;
                        setMelodyToStandard = false;
                    }
                    // Receives false when the microphone was just reset and true otherwise.
                    instrument.ResetSelectedProgramToFittedValues(setMelodyToStandard);
                }

                // Dropping the snapshot lets the next apply record the instrument's state afresh.
                if (instrument.Side == HearingInstrumentSide.Left)
                    smartAdjustments.Left = null;
                else
                    smartAdjustments.Right = null;
            }
        }

        /// <summary>
        /// Writes one definition to a connected instrument's selected program. NaN values and empty
        /// strings leave that setting as it is.
        /// </summary>
        public void ApplyAdjustmentToInstrument(IHearingInstrument instrument, SmartAdjustments smartAdjustments, SmartAdjustmentDefinition adj)
        {
            if (instrument.State == HearingInstrumentState.Connected)
            {
                var program = instrument.GetSelectedProgram();
                SmartAdjustmentUndo sau =
                    instrument.Side == HearingInstrumentSide.Left ? smartAdjustments.Left :
                                                                    smartAdjustments.Right;
                // A snapshot is taken only when the side has none, so after several adjustments in
                // a row, undo still returns to the state before the first one. Volumes are saved
                // only for fields this definition sets, and the rest stay default(Volume).
                if (sau == null)
                {
                    sau = new SmartAdjustmentUndo();
                    if( !float.IsNaN(adj.MicrophoneVolume) )
                        sau.MicrophoneVolume = instrument.MicrophoneVolume;
                    if( !float.IsNaN(adj.StreamerVolume) )
                        sau.DeviceVolume = instrument.DeviceVolume;
                    sau.Gain = instrument.GainInfo;
                    sau.PNR = program.GetIndexOfCurrentFeatureValueForFeatureWithName("Pnr.Mode");
                    sau.WNR = program.GetIndexOfCurrentFeatureValueForFeatureWithName("WindNoiseReduction");
                    sau.SF = program.GetIndexOfCurrentFeatureValueForFeatureWithName("Speech.Focus");
                    if (instrument.Side == HearingInstrumentSide.Left)
                        smartAdjustments.Left = sau;
                    else
                        smartAdjustments.Right = sau;
                }
                
                bool setMelodyToStandard = false;
                if (!float.IsNaN(adj.MicrophoneVolume))
                {
                    // The value counts steps of 6 relative to the default volume. Positive values
                    // move toward 255 by the fraction value/6, and negative values scale the
                    // default down, reaching 1 at -12. With a default of 100: 5 gives 155 × 0.833
                    // + 100 = 229, -6 gives 1 + 100 × 6 / 12 = 51, and -12 gives 1.
                    float microphoneRange = adj.MicrophoneVolume / 6.0f;
                    int microphoneVolume;
                
                    if (microphoneRange >= 0)
                        microphoneVolume = (int)((255 - instrument.DefaultMicrophoneVolume.CurrentVolume) * microphoneRange + instrument.DefaultMicrophoneVolume.CurrentVolume);
                    else
                        microphoneVolume = (int)(1 + instrument.DefaultMicrophoneVolume.CurrentVolume * (12 + adj.MicrophoneVolume) / 12.0f);

                    Volume v = new Volume((byte)microphoneVolume, false);
                    // Writing only on a real change also records that a volume moved, which stops
                    // the VolumeChange melody below.
                    if (instrument.MicrophoneVolume != v)
                    {
                        instrument.MicrophoneVolume = v;
                        setMelodyToStandard = true;
                    }
                }
                if (!float.IsNaN(adj.StreamerVolume))
                {
                    // Same mapping as the microphone, but based on the default device volume.
                    float streamerRange = adj.StreamerVolume / 6.0f;
                    int streamerVolume;
                    
                    if (streamerRange >= 0)
                        streamerVolume = (int)((255 - instrument.DefaultDeviceVolume.CurrentVolume) * streamerRange + instrument.DefaultDeviceVolume.CurrentVolume);
                    else
                        streamerVolume = (int)(1 + instrument.DefaultDeviceVolume.CurrentVolume * (12 + adj.StreamerVolume) / 12.0f);

                    Volume v = new Volume((byte)streamerVolume, false);
                    if (instrument.DeviceVolume != v)
                    {
                        instrument.DeviceVolume = v;
                        setMelodyToStandard = true;
                    }
                }

                // Tone values are multiplied by 4 and truncated, so Bass 1.5 becomes 6 and -0.6
                // becomes -2. Middle is written only where the instrument supports it, and the
                // gain is sent once after all bands are set.
                if (!float.IsNaN(adj.Bass) || !float.IsNaN(adj.Middle) || !float.IsNaN(adj.Treble))
                {
                    var gainInfo = instrument.GainInfo;
                    if (!float.IsNaN(adj.Bass))
                        gainInfo.Bass = (int)(4.0f * adj.Bass);
                    if (!float.IsNaN(adj.Middle) && gainInfo.MiddleSupported)
                        gainInfo.Middle = (int)(4.0f * adj.Middle);
                    if (!float.IsNaN(adj.Treble))
                        gainInfo.Treble = (int)(4.0f * adj.Treble);
                    instrument.SetGainInfo(gainInfo, false);
                }

                // Features are set by value name here, while the undo snapshot saves and restores
                // them by index.
                if (!string.IsNullOrEmpty(adj.NoiseReduction))
                    program.SetCurrentFeatureValueForFeatureWithName("Pnr.Mode", adj.NoiseReduction, false);
                
                if (!string.IsNullOrEmpty(adj.WindNoiseReduction))
                    program.SetCurrentFeatureValueForFeatureWithName("WindNoiseReduction", adj.WindNoiseReduction, false);
                
                if (!string.IsNullOrEmpty(adj.SpeechFocus))
                    program.SetCurrentFeatureValueForFeatureWithName("Speech.Focus", adj.SpeechFocus, false);

                // As in undo, VolumeChange is set only when no volume was written.
                if (!setMelodyToStandard)
                    instrument.Melody = HearingInstrumentMelody.VolumeChange;
            }
        }

        /// <summary>
        /// Clears only the programs cache; the four mix-in caches stay until the hearing system
        /// changes.
        /// </summary>
        public void Disconnected()
        {
            programs.Clear();
        }

        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }
    }
}
