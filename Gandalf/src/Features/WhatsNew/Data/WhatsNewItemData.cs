/*
 * One what's-new entry read from JSON. Newtonsoft fills the private setters through JsonProperty,
 * and MinimumOSVersionSupport stays empty when the JSON omits it.
 */
using Newtonsoft.Json;

namespace Gandalf.Features.WhatsNew.Data
{
    public class WhatsNewItemData
    {
        [JsonProperty] public string HeaderResource { get; private set; }
        [JsonProperty] public string BodyResource { get; private set; }
        [JsonProperty] public string Image { get; private set; }
        [JsonProperty] public string Movie { get; private set; }
        [JsonProperty] public string MinimumOSVersionSupport { get; private set; } = string.Empty;
    }
}
