/*
 * Holds one consent navigation flow. With opt-in JSON serialization, only ConsentId and
 * CreatedDate are written, so Consent and IsNew are lost when the object is serialized and
 * restored.
 */
using System;
using Gandalf.Classes;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Model;
using MvvmCross.Core.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using Newtonsoft.Json;

namespace Gandalf.Consent
{
	[JsonObject(MemberSerialization.OptIn)]
	public class ConsentFlow : PageViewModelNavigationStateBase, ICacheItem
	{
        [JsonProperty]
		public string ConsentId { get; set; }

		[JsonProperty]
		public DateTimeOffset CreatedDate { get; set; }

		public IConsentContext Consent { get; set; }

		public bool IsNew { get; set; }
    }
}
