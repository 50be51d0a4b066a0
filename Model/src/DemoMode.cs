/*
 * Defines the JSON-mapped descriptors of a demo hearing instrument and its programs, plus a
 * configuration root that is built from JSON text. LoadDemoModeConfiguration deserializes the
 * text, requires exactly ten program descriptors, then inserts a placeholder at position 4. The
 * list ends with eleven entries, and P5 is left as an unused slot. The ToString overrides nest
 * into one readable dump: the configuration embeds the instrument, and the instrument embeds each
 * of its programs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System.Text;

namespace Model
{
    public class DemoHearingInstrumentDescriptor
    {
        [JsonProperty] public string ModelNumber { get; set; } = "";
        [JsonProperty] public uint DeviceId { get; set; } = 0;
        [JsonProperty] public string DeviceName { get; set; } = "";
        /// <summary>
        /// Newtonsoft builds the object through its default constructor, so these initializer
        /// values survive whenever the JSON omits the key.
        /// </summary>
        [JsonProperty] public byte DefaultAttenuation { get; set; } = 170;
        /// <summary>
        /// No initializer here, so the list stays null when the JSON has no such key;
        /// LoadDemoModeConfiguration reads its Count directly.
        /// </summary>
        [JsonProperty] public List<DemoProgramDescriptor> DemoProgramDescriptors;

        public override string ToString()
        {
            return "(ModelNumber: '" + ModelNumber + "', DeviceId: " + DeviceId + ", DeviceName: '" + DeviceName + "'" +
                   ", DefaultAttenuation: " + DefaultAttenuation + ", DemoProgramDescriptors: " +
                   string.Join(", ", DemoProgramDescriptors) + ")";
        }
    }

    public class DemoProgramDescriptor
    {
        [JsonProperty] public bool IsFitted { get; set;} = false;
        [JsonProperty] public uint EnvironmentId { get; set;} = 0;
        [JsonProperty] public ProgramIndex Index { get; set;}
        [JsonProperty] public ProgramInputMode InputMode { get; set;} = ProgramInputMode.NoInputMode;
        [JsonProperty] public string Name { get; set; } = "N/A";
        [JsonProperty] public ProgramCategory Category { get; set; } = ProgramCategory.NoDevice;
        [JsonProperty] public ProgramAccessoryType AccessoryType { get; set; } = ProgramAccessoryType.NoAccessory;
        [JsonProperty] public Dictionary<string, string> StandardFeatures;

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append("(");
            s.Append("Index: " + Index + ", IsFitted: " + IsFitted.ToString() + ", EnvironmentId: " + EnvironmentId +
            ", InputMode: " + InputMode + ", Name: '" + Name + "'" + ", Category: " + Category + ", AccessoryType: " +  AccessoryType);
            s.Append(", StandardFeatures: ");
            // A missing feature map is printed as the word null rather than being passed to
            // Select.
            if (StandardFeatures != null)
            {
                s.Append("{");
                // Each pair is rendered as 'key'='value', so a map {a:1, b:2} prints as {'a'='1',
                // 'b'='2'}.
                s.Append("" + string.Join(", ", StandardFeatures.Select(kv => string.Format("'{0}'='{1}'", kv.Key,kv.Value))) + "");
                s.Append("}");
            }
            else
            {
                s.Append("null");
            }
            s.Append(")");
            return s.ToString();
        }
    }

    public class DemoModeConfiguration
    {
        [JsonProperty]
        public int Version { get; set; } // Running number incremented every time a new configuration is added
        [JsonProperty]
        public DemoHearingInstrumentDescriptor DemoHearingInstrumentDescriptor;

        public override string ToString()
        {
            return "(Version: " + Version + ", DemoHearingInstrumentDescriptor: " + DemoHearingInstrumentDescriptor + ")";
        }

        /// <summary>
        /// The JSON must list ten programs in index order without P5. A JSON null, a missing
        /// instrument or a missing program list makes the following dereferences throw
        /// NullReferenceException.
        /// </summary>
        public static DemoModeConfiguration LoadDemoModeConfiguration(string demoModeConfigurationJSON)
        {
            var demoModeConfiguration = JsonConvert.DeserializeObject<DemoModeConfiguration>(demoModeConfigurationJSON);
            var demoHearingInstrumentDescriptor = demoModeConfiguration.DemoHearingInstrumentDescriptor;
            if (demoHearingInstrumentDescriptor.DemoProgramDescriptors.Count != 10)
                throw new ArgumentException("Demo mode configuration must contain definitions for all programs except P5 (index 4 not used)");
            // Insert shifts the entries at positions 4 to 9 up by one, so the fifth JSON entry
            // ends at position 5 and the list grows from 10 to 11.
            demoHearingInstrumentDescriptor.DemoProgramDescriptors.Insert(4, new DemoProgramDescriptor { Index = ProgramIndex.NotUsed });
            return demoModeConfiguration;
        }
    }
}
