/*
 * Holds one nudge entry read from or written to JSON by Newtonsoft.Json, with each property mapped
 * to a lowercase key through its JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace Gandalf.Nudging
{
    public class NudgeDescriptor
    {
        /// <summary>
        /// Changing any of these key strings changes the JSON that this class reads and writes.
        /// </summary>
        [JsonProperty("nudgekeyheader")]
        public string NudgeKeyHeader { get; set; }

        [JsonProperty("nudgekey")]
        public string NudgeKey { get; set; }

        [JsonProperty("nudgeimage")]
        public string NudgeImage { get; set; }

        [JsonProperty("tiptype")]
        public TipType TipType { get; set; }

        [JsonProperty("nudgeitem")]
        public NudgeItem NudgeItem { get; set; }

        /// <summary>
        /// When a key is missing from the JSON, these int properties stay at zero.
        /// </summary>
        [JsonProperty("startday")]
        public int StartDay { get; set; }

        [JsonProperty("environmentid")]
        public int EnvironmentID { get; set; }

        [JsonProperty("satisfy")]
        public int Satisfy { get; set; }

        [JsonProperty("usecountbeforeskip")]
        public int UseCountBeforeSkip { get; set; }

        [JsonProperty("guidingtipgroup")]
        public GuidingTipGroup GuidingTipGroup { get; set; }

    }
}
