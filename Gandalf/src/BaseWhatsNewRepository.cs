/*
 * Builds the What's New data once and caches it for later calls. The data is a JSON resource
 * embedded in the assembly that holds Resources.Strings, plus the list of persisted setting keys
 * that mark versions as already shown. Subclasses supply the resource name. Get must run before
 * AddWhatsNewVersion, because AddWhatsNewVersion appends to the cached object while it writes a
 * boolean setting named by the prefix plus the build string.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Gandalf.Features.WhatsNew.Data;
using Newtonsoft.Json;
using Persistence;

namespace Gandalf
{
    public abstract class BaseWhatsNewRepository : IWhatsNewRepository
    {
        /// <summary>
        /// Prefix of every per-version key; GetPersistedData finds the shown versions by a wildcard
        /// lookup on this prefix.
        /// </summary>
        public const string WhatsNewAlertHasBeenShownForVersionRow = "settings.whats.new.alert.shown.for.version";

        private readonly IPersistenceManager PersistenceManager;

        private WhatsNewData _cachedWhatsNewModel;

        protected BaseWhatsNewRepository(IPersistenceManager persistenceManager)
        {
            this.PersistenceManager = persistenceManager;
        }

        protected abstract string WhatsNewJsonFile { get; }

        public WhatsNewData Get()
        {
            // The first call loads and caches. Later calls return that same instance, so keys
            // added by AddWhatsNewVersion show up in what callers already hold.
            return _cachedWhatsNewModel ?? (_cachedWhatsNewModel = LoadData());
        }

        public void AddWhatsNewVersion(string appVersionBuild)
        {
            string key = $"{WhatsNewAlertHasBeenShownForVersionRow}.{appVersionBuild}";
            PersistenceManager.SetUserSetting(key, true);
            _cachedWhatsNewModel.SavedVersions.Add(key);
        }

        private WhatsNewData LoadData()
        {
            WhatsNewData whatsNewData = GetConfigurationData();

            whatsNewData = GetPersistedData(whatsNewData);

            return whatsNewData;
        }

        private WhatsNewData GetConfigurationData()
        {
            if (string.IsNullOrEmpty(WhatsNewJsonFile)) throw new ArgumentNullException(nameof(WhatsNewJsonFile));

            var stream = typeof(Resources.Strings).GetTypeInfo().Assembly.GetManifestResourceStream(WhatsNewJsonFile);
            var resultAsString = new StreamReader(stream).ReadToEnd();

            // A JSON null gives an empty model instead of null, so callers can always read
            // WhatsNewItems.
            return JsonConvert.DeserializeObject<WhatsNewData>(resultAsString) ?? new WhatsNewData();
        }

        private WhatsNewData GetPersistedData(WhatsNewData whatsNewModel)
        {

            var config = PersistenceManager.GetUserSettingsForStringWildCard(WhatsNewAlertHasBeenShownForVersionRow);
            // No stored keys gives an empty list, never null.
            whatsNewModel.SavedVersions = config?.Select(x => x.Key).ToList() ?? new System.Collections.Generic.List<string>();
            return whatsNewModel;
        }
   }
}
