/*
 * Shape of one value group as read from JSON: a display-name key plus the JSON "values" array,
 * which maps to ValueKeys and starts empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gandalf.ViewModels.FineTuning
{
    public class SEFeatureValueDAO
    {
        [JsonProperty("displayNameKey")]
        public string DisplayNameKey { get; set; }

        [JsonProperty("values")]
        public List<string> ValueKeys = new List<string>();
    }
}
