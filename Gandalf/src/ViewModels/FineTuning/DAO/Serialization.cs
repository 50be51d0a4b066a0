/*
 * Two plain data shapes: TSGFeatureDAO maps the JSON keys title, background, value and icon onto
 * properties, and TSGAmplitudeDAO pairs a level name with its amplitude.
 */
using Newtonsoft.Json;

namespace Gandalf.ViewModels.FineTuning.DAO
{
    public class TSGFeatureDAO
    {
        [JsonProperty("title")]
        public string TitleKey { get; set; }

        [JsonProperty("background")]
        public string Background { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("icon")]
        public string IconName { get; set; }
    }

    public class TSGAmplitudeDAO
    {
        public float Amplitude { get; set; }

        public string Value { get; set; }
    }
}
