/*
 * What's New content read from JSON, plus the setting keys of versions already shown.
 */
using System;
using System.Collections.Generic;
using Gandalf.Features.WhatsNew.Data;
using Newtonsoft.Json;

namespace Gandalf
{
    public class WhatsNewData
    {
        [JsonProperty]
        public bool ForceWhatsNew { get; private set; }

        [JsonProperty]
        public WhatsNewItemData[] WhatsNewItems { get; private set; } = new WhatsNewItemData[0];

        /// <summary>
        /// Not marked for JSON; filled from persisted settings after deserialization.
        /// </summary>
        public List<String> SavedVersions { get; set; }


    }
}
