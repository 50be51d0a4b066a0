using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Common;
using Gandalf.Managers.CallManager;
using Gandalf.Utils;
using Model;
using MvvmCross.Platform;

namespace Gandalf.Home.SmartAdjust
{
    public class SmartAdjustments : INotifyPropertyChanged
    {
        public ObservableCollection<SmartAdjustmentDefinition> Adjustments { get; set; } = new ObservableCollection<SmartAdjustmentDefinition>();

        public SmartAdjustments(int environmentID)
        {
            EnvironmentID = environmentID;
        }

        public int EnvironmentID { get; set; }

        public SmartAdjustmentUndo Left { get; set; }
        public SmartAdjustmentUndo Right { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private SmartAdjustmentDefinition selectedDefinition;

        public SmartAdjustmentDefinition SelectedDefinition
        {
            get { return selectedDefinition; }
            set
            {
                if (selectedDefinition != value)
                {
                    selectedDefinition = value;
                    PropertyChanged.Raise(this, "SelectedDefinition");
                }
            }
        }

        public int SelectedDefinitionIndex
        {
            get
            {
                return Adjustments.IndexOf(selectedDefinition);
            }
        }

        private static bool CompareUIAndDefinition(IHearingInstrument instrument, float definition, Volume instrumentValue)
        {
            // The definition's value maps linearly onto the instrument's volume range around its
            // default: 0 leaves the default, 6 reaches 255 and -12 reaches 1. With a default of
            // 128, a value of 3 gives (255-128)*0.5+128 = 191, and -6 gives 1+128*6/12 = 65.
            float microphoneRange = definition / 6.0f;
            int instrumentMicrophoneVolumeValue;
                
            if (microphoneRange >= 0)
                instrumentMicrophoneVolumeValue = (int)((255 - instrument.DefaultMicrophoneVolume.CurrentVolume) * microphoneRange + instrument.DefaultMicrophoneVolume.CurrentVolume);
            else
                instrumentMicrophoneVolumeValue = (int)(1 + instrument.DefaultMicrophoneVolume.CurrentVolume * (12 + definition) / 12.0f);

            // Values are compared after mapping to UI steps, so nearby raw volumes still count as
            // a match. A muted channel never matches.
            return VolumeMapper.FromVolumeToUi(instrumentMicrophoneVolumeValue) == VolumeMapper.FromVolumeToUi(instrumentValue.CurrentVolume) && !instrumentValue.Muted;
        }

        /// <summary>
        /// Returns true only if every connected instrument matches every setting the definition
        /// specifies. NaN or empty settings are not compared. With no connected instruments it
        /// returns false.
        /// </summary>
        public static bool CheckIfInstrumentIsSelected(SmartAdjustmentDefinition definition, IHearingSystem system, int index)
        {
            bool verifiedAtLeastOneinstrument = false;
            foreach (var instrument in system.GetConnectedHearingInstruments())
            {
                // if it has a microphone volume but does not compare (null is handled by IsNan until we are supporting per size adjustments).
                if (!float.IsNaN(definition.MicrophoneVolume) && !CompareUIAndDefinition(instrument, definition.MicrophoneVolume, instrument.MicrophoneVolume))
                    return false;

                // if it has a device volume but does not compare (null is handled by IsNan until we are supporting per size adjustments).
                if (!float.IsNaN(definition.StreamerVolume) && !CompareUIAndDefinition(instrument, definition.StreamerVolume, instrument.DeviceVolume))
                    return false;

                var gainInfo = instrument.GainInfo;

                // if it has a Treble but does not compare (null is handled by IsNan until we are supporting per size adjustments).
                if (!float.IsNaN(definition.Treble) && !((int)(4.0f * definition.Treble) == gainInfo.Treble))
                    return false;

                // if it has a Middle but does not compare (null is handled by IsNan until we are supporting per size adjustments).
                if (!float.IsNaN(definition.Middle) && gainInfo.MiddleSupported && !((int)(4.0f * definition.Middle) == gainInfo.Middle))
                    return false;

                // if it has a Bass but does not compare (null is handled by IsNan until we are supporting per size adjustments).
                if (!float.IsNaN(definition.Bass) && !((int)(4.0f * definition.Bass) == gainInfo.Bass))
                    return false;

                // if it has a Noise Reduction but does not compare.
                IProgram program = instrument.GetProgramForIndex((ProgramIndex)index);
                if (!string.IsNullOrEmpty(definition.NoiseReduction))
                {
                    String name = program.GetCurrentFeatureValueNameForFeatureWithName("Pnr.Mode");
                    // A program that reports no current value for the feature is not treated as a
                    // mismatch.
                    if( name != null && name != definition.NoiseReduction )
                        return false;
                }
                
                // if it has a WindNoiseReduction but does not compare.
                if (!string.IsNullOrEmpty(definition.WindNoiseReduction))
                {
                    String name = program.GetCurrentFeatureValueNameForFeatureWithName("WindNoiseReduction");
                    if (name != null && name != definition.WindNoiseReduction)
                        return false;
                }
                
                // if it has a Speech Focus but does not compare.
                if (!string.IsNullOrEmpty(definition.SpeechFocus))
                {
                    String name = program.GetCurrentFeatureValueNameForFeatureWithName("Speech.Focus");
                    if (name != null && name != definition.SpeechFocus)
                        return false;
                }
                verifiedAtLeastOneinstrument = true;
            }
            return verifiedAtLeastOneinstrument;
        }

        public void SelectDefinitionWithIndex(int index)
        {
            // Out-of-range indices, including -1 from IndexOf, clear the selection rather than
            // throwing.
            if (0 <= index && index < Adjustments.Count)
                SelectedDefinition = Adjustments[index];
            else
                SelectedDefinition = null;
        }

        /// <summary>
        /// Re-detects which definition the instruments currently match and returns true only when
        /// the selection changed. If several match, the last one wins and an error is traced.
        /// </summary>
        public bool ValidateSelection(IHearingSystem system, int index)
        {
            SmartAdjustmentDefinition found = null;
            foreach (var definition in Adjustments)
            {
                if (CheckIfInstrumentIsSelected(definition, system, index))
                {
                    if (found != null)
                        Mvx.Trace(MvvmCross.Platform.Platform.MvxTraceLevel.Error, "Multiple smart adjustments are matched");
                    found = definition;
                }
            }

            if (found != SelectedDefinition)
            {
                SelectedDefinition = found;
                return true;
            }

            return false;
        }
    }
}
