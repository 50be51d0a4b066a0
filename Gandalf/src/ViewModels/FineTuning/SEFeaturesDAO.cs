/*
 * Root JSON shape that wraps the "features" array; the list starts empty, not null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gandalf.ViewModels.FineTuning
{
	public class SEFeaturesDAO
	{

        [JsonProperty("features")]
        public List<SEFeatureDAO> Features { get; set; } = new List<SEFeatureDAO>();

	}
}
