namespace Persistence
{
    /// <summary>
    /// One value of a hearing-instrument feature with the command id that selects it, as a row of
    /// the feature database.
    /// </summary>
    public class Feature
    {
        public Feature()
        {
        }

        public Feature(string name, string value, int id, int environmentId)
        {
            this.name = name;
            this.value = value;
            this.id = id;
            this.environmentId = environmentId;
        }

        public string name { get; set; }

        public string value { get; set; }

        public int id { get; set; }

        public int environmentId { get; set; }
    }
}
