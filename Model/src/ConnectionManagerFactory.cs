using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Model
{
    /// <summary>
    /// Used to create an instance of a connection manager.
    /// </summary>
    public class ConnectionManagerFactory : IManagerFactory
    {
        private bool clearDeviceStorage;

        /// <summary>
        /// Defaults to keeping stored devices.
        /// </summary>
        public ConnectionManagerFactory()
            : this(false)
        {

        }

        /// <summary>
        /// Provides a constructor with the clear flag.
        /// </summary>
        public ConnectionManagerFactory(bool clear)
        {
            clearDeviceStorage = clear;
        }

        /// <summary>
        /// Create an instance of a connection manager.
        /// </summary>
        public async Task<IManager> CreateInstance()
        {
            IConnectionManager manager;
            // The pairing-based manager is chosen only when IPairingProvider is among the
            // installed manager types; otherwise the plain manager is used.
            if (Singleton.ManagerTypesInstalled.Any(e => e == typeof(IPairingProvider)))
            {
                manager = new FastConnectionManager();
                // The cast is needed because Initialize is called on the concrete type; the clear
                // flag is passed so stored devices are removed before start.
                await ((FastConnectionManager)manager).Initialize(clearDeviceStorage);
            }
            else
            {
                manager = new ConnectionManager();
                await ((ConnectionManager)manager).Initialize(clearDeviceStorage);
            }
            return manager;
        }

        /// <summary>
        /// List of managers which must exist before this one is created.
        /// </summary>
        public List<Type> Dependencies
        {
            // Null means no other manager has to be created first.
            get { return null; }
        }

        /// <summary>
        /// Defines when this manager is initialized.
        /// </summary>
        public ManagerInitializationMode InitializationMode
        {
            get { return ManagerInitializationMode.AtStartup; }
        }

    }
}
