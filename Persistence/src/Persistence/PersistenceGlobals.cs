namespace Persistence
{
    internal static class PersistenceGlobals
    {
        public const string FeatureDatabaseFilename = "featuredbP5D1.db3";

        /// <summary>
        /// The feature rows with their platform, environment and price point joined in; the
        /// criteria may name columns of all four tables.
        /// </summary>
        public static string GetFeaturesSQL(string criteria)
        {
            return "SELECT Feature.name, Feature.value, Feature.id, Environment.EnvironmentId AS environmentId FROM Feature" +
                   " JOIN Platform ON Platform.PlatformId = Feature.PlatformId" +
                   " JOIN Environment ON Environment.EnvironmentId = Feature.EnvironmentId" +
                   " JOIN PricePoint ON PricePoint.PricePointId = Feature.PricePointId" +
                   " WHERE " + criteria;
        }
    }
}
