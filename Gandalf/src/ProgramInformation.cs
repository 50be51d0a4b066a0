/*
 * Describes one program for JSON exchange through Newtonsoft.Json. Most properties map to
 * lowercase keys through JsonProperty, while Favorite, NameHi and Index keep their property names.
 * It adds a derived very-small icon name and an equality rule that depends on whether a favorite
 * is attached.
 */
using Newtonsoft.Json;

namespace Gandalf
{
    /* 
     * Can be used for JSON serialization, C# types will match to JSON types as explained in:
     * http://msdn.microsoft.com/en-us/library/ms731923
     */
    public class ProgramInformation
    {
        [JsonProperty("environmentid")]
        public uint EnvironmentId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        public Favorite Favorite { get; set; }

        [JsonProperty("smartButton1Key")]  
        public string Smartbutton1Key { get; set; }

        [JsonProperty("smartButton2Key")]  
        public string Smartbutton2Key { get; set; }

        [JsonProperty("smartButton3Key")]  
        public string Smartbutton3Key { get; set; }

        public string NameHi { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }
        [JsonProperty("iconselected")]
        public string IconSelected { get; set; }
        [JsonProperty("iconlarge")]
        public string IconLarge { get; set; }
        [JsonProperty("iconlargeselected")]
        public string IconLargeSelected { get; set; }
        [JsonProperty("iconsmall")]
        public string IconSmall { get; set; }
        [JsonProperty("iconextrasmall")]
        public string IconExtraSmall { get; set; }
        /// <summary>
        /// Derived from IconExtraSmall by replacing every "xs" with "vs", so "prog_xs" becomes
        /// "prog_vs". A blank or null value gives an empty string.
        /// </summary>
        public string IconVerySmall => string.IsNullOrWhiteSpace(IconExtraSmall) ? string.Empty : IconExtraSmall.Replace("xs", "vs");
        public ushort Index { get; set; }
        [JsonProperty("iconbackground")]
        public string IconBackground { get; set; }
        [JsonProperty("icondisabled")]
        public string IconDisabled { get; set; }
        [JsonProperty("iconmuted")]
        public string IconMuted { get; set; }

        public override bool Equals(object obj)
        {
            var a = obj as ProgramInformation;
            if (a == null)
            {
                return false;
            }
            // Two programs without favorites match on Index and EnvironmentId, and two with
            // favorites match only on Favorite.Id. A pair where one has a favorite and the other
            // does not never matches.
            if (a.Favorite == null && Favorite == null)
            {
                return Index == a.Index && EnvironmentId == a.EnvironmentId;
            }
            else if (a.Favorite != null && Favorite != null)
            {
                return a.Favorite.Id == Favorite.Id;
            }
            return false;
        }
    }
}
