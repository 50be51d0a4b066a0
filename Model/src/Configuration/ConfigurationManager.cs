using System;
using Newtonsoft.Json;
using Common;
using System.Runtime.Serialization.Json;
using Persistence;
using System.Threading.Tasks;

namespace Model.Configuration
{
    /// <summary>
    /// This class is responsible for managing the configuration of the app.
    /// </summary>
    public class ConfigurationManager : IManager
    {
        // Name used when storing data in the persistence manager
        const string DataSettingsName = "Model.Configuration.ConfigurationManager.Data";

        // Used for debugging asserts
        const string DebugPrefix = "#### ConfigurationManager: ";


        /// <summary>
        /// Instantiate a ConfigurationManager with the specified cloud primary URL.
        /// </summary>
        /// <param name="cloudUrl">Cloud URL.</param>
        public ConfigurationManager(string cloudUrl)
        {
            // Built-in defaults. AdlSendInterval is in minutes, so 10080 is 7 days (7 × 24 × 60).
            FallBackConfiguration = new ConfigurationData()
            {
                CloudUrl = cloudUrl,
                AdlSendInterval = 10080,
                NudgingSpeedFactor = 1.0,
                IsTestViewEnabled = false
            };

            // Blocks the constructor until the persistence manager singleton is available. Calling
            // this on a thread the task needs in order to finish would deadlock.
            var task = Singleton.Get<IPersistenceManager>();
            task.Wait();
            persistenceMgr = task.Result;
            // Runs before the fallback check so that a saved configuration takes priority over the
            // defaults.
            LoadSavedConfiguration(persistenceMgr);

            // If there is no previous saved configuration,
            // then the configuration will be initialized with defaults from the constructor
            if (configuration == null)
                configuration = FallBackConfiguration;
        }

        /// <summary>
        /// Load a configuration which was saved in a previous session
        /// </summary>
        private void LoadSavedConfiguration(IPersistenceManager mgr)
        {
            // A missing or empty setting leaves configuration null, and the constructor then uses
            // the fallback.
            var data = mgr.GetUserSettingAsString(DataSettingsName);
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    // Data that cannot be parsed is ignored, leaving configuration null.
                    configuration = JsonConvert.DeserializeObject<ConfigurationData>(data);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Event when configuration system is changed
        /// </summary>
        public event EventHandler ConfigurationChanged;

        private void OnConfigurationChanged()
        {
            // Raised on every assignment, even when the new value equals the old one.
            ConfigurationChanged.Raise(this);
        }





        /// <summary>
        /// Returns the current configuration as a <code>ConfigurationData</code> instance.
        /// </summary>
        /// <value>The configuration.</value>
        public ConfigurationData Configuration
        {
            get
            {
                // The constructor always sets a value, so .Value does not throw after
                // construction.
                return configuration.Value;
            }
            set
            {
                // ConfigurationData is a struct, so callers get a copy. Any change has to be
                // assigned back through this setter to take effect and raise the event.
                configuration = value;
                OnConfigurationChanged();
            }
        }

        /// <summary>
        /// Parses the specified configuration data
        /// </summary>
        public async Task LoadAsync(string data)
        {
            // On any failure, including invalid JSON or null data, the current configuration stays
            // unchanged and no event is raised.
            try
            {
                var cfg = JsonConvert.DeserializeObject<ConfigurationData>(data);
                // Missing or blank fields inherit from the current configuration, not from the
                // fallback.
                if (string.IsNullOrWhiteSpace(cfg.CloudUrl))
                {
                    cfg.CloudUrl = Configuration.CloudUrl;
                }

                // An interval of zero or less, including a missing field that becomes 0, keeps the
                // current interval.
                if (cfg.AdlSendInterval < 1)
                {
                    cfg.AdlSendInterval = Configuration.AdlSendInterval;
                }

                cfg.NudgingSpeedFactor = cfg.NudgingSpeedFactor ?? Configuration.NudgingSpeedFactor;
                cfg.IsTestViewEnabled = cfg.IsTestViewEnabled ?? Configuration.IsTestViewEnabled;

                // Assigned before persisting, so listeners see the new configuration even if
                // saving fails.
                Configuration = cfg;

                // Only written to persistence when the incoming data asks for it. Otherwise the
                // next start loads the last persisted configuration or the fallback.
                if (cfg.PersistentConfiguration)
                {
                    persistenceMgr.SetUserSetting(DataSettingsName, JsonConvert.SerializeObject(cfg));
                }
            }
            catch (Exception)
            {
            }
        }

        #region IManager implementation
        /// <summary>
        /// On System shutdown.
        /// </summary>
        public void OnManagerSystemShutdown()
        {
        }
        
        /// <summary>
        /// On system started.
        /// </summary>
        public void OnManagerSystemReady()
        {
        }

        /// <summary>
        /// The actual configuration used by the app.
        /// </summary>
        private ConfigurationData? configuration;

        /// <summary>
        /// Contains the default configuration of the various parameters.
        /// </summary>
        readonly ConfigurationData FallBackConfiguration;

        /// <summary>
        /// Obtained once in the constructor and reused by LoadAsync.
        /// </summary>
        readonly IPersistenceManager persistenceMgr;
        #endregion
    }
}
