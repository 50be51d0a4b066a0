/*
 * Shape of one feature as read from JSON: a name key, a display name, and value groups whose list
 * starts empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gandalf.ViewModels.FineTuning
{
	public class SEFeatureDAO
	{
        [JsonProperty("featureNameKey")]
		public string FeatureNameKey;
        [JsonProperty("featureName")]
        public string FeatureName;
        [JsonProperty("values")]
        public List<SEFeatureValueDAO> Values { get; set; } = new List<SEFeatureValueDAO>();
	}
}
