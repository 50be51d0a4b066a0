/*
 * Describes one smart adjustment read from JSON. It holds the environment it belongs to, optional
 * target microphone and streamer volumes, tone bands and feature values, and rules that limit it
 * to listed price points and to programs with or without named features. NaN numbers and empty
 * strings mean "leave unchanged".
 */
using System.Collections.Generic;
using System;

namespace Gandalf.Home.SmartAdjust
{
    public class SmartAdjustmentDefinition
    {
        public int EnvironmentId { get; set; }

        public string Key { get; set; }
        public string Id => Key;

        /// <summary>
        /// NaN marks a value as not set. Consumers check it with float.IsNaN before using it.
        /// </summary>
        public float MicrophoneVolume { get; set; } = float.NaN;
        public float StreamerVolume { get; set; } = float.NaN;
        public float Treble { get; set; } = float.NaN;
        public float Middle { get; set; } = float.NaN;
        public float Bass { get; set; } = float.NaN;
        public string NoiseReduction { get; set;}
        public string SpeechFocus { get; set; }
        public string WindNoiseReduction { get; set; }
        public int NudgeItem { get; set; }
        
        public List<String> PricePointSupport { get; set; } = new List<string>();
        public List<String> RequiresFeaturesToBePresent { get; set;} = new List<string>();
        public List<String> RequiresFeaturesToBeAbsent { get; set;} = new List<string>();
    }
}
