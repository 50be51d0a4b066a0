/*
 * Holds one cached pairing record for Json.NET: the device UUID and side under lowercase keys, and
 * IsNew under its own name.
 */
using Newtonsoft.Json;
using Gandalf.Classes;

namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public class BlePairingCacheItem : ICacheItem
    {
		[JsonProperty]
		public bool IsNew { get; set; }

		[JsonProperty("deviceuuid")]
		public System.Guid DeviceUuid { get; set; }

		[JsonProperty("side")]
		public ConnectionSide Side { get; set; }
    }
}
