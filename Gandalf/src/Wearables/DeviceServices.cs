/*
 * Base types for wearable device support: a factory that subclasses complete with CreateInstance,
 * and a manager whose connection manager and model observer exist only while a session is
 * available. StartupWithSession builds both through the subclass factory methods and sets Active.
 * CloseDown drops both and clears it. Subclasses supply device checks and the two factory methods.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gandalf.Wearables
{
    public abstract class DeviceManagerFactory : Common.IManagerFactory
    {
        #region IManagerFactory implementation
        public abstract Task<Common.IManager> CreateInstance();
        /// <summary>
        /// Returns null rather than an empty list, so anything reading Dependencies must handle
        /// null.
        /// </summary>
        public List<System.Type> Dependencies => null;
        public Common.ManagerInitializationMode InitializationMode => Common.ManagerInitializationMode.Customer;
        #endregion
    }

    public abstract class DeviceManager : IDeviceManager 
    {
        public bool Active { get; private set; }
        public ConnectionManager ConnectionManager { get; private set; }
        public ModelObserver ModelObserver { get; private set; }

        protected DeviceManager()
        {
            Active = false;
        }

        public abstract bool Start();
        public abstract bool DeviceHasPairedDevice();
        public abstract bool DeviceHasAppInstalled();

        public void OnManagerSystemShutdown()
        {
            // Methods left empty: Not needed at the moment
        }
        
        public void OnManagerSystemReady()
        {
            // Methods left empty: Not needed at the moment
        }

        public void StartupWithSession(DeviceSession session)
        {
            // When the session reports it is unavailable, nothing is created and Active keeps its
            // previous value. Calling again while available replaces both objects.
            if (session.IsAvailable())
            {
                // The connection manager is created before the model observer, because
                // ModelObserver's constructor submits a complete model through a device manager's
                // ConnectionManager.
                ConnectionManager = CreateConnectionManager();
                ModelObserver = CreateModelObserver();
                Active = true;
            }
        }

        public void CloseDown()
        {
            // Does nothing when inactive, so a repeated call leaves the state unchanged.
            if (Active)
            {
                ConnectionManager = null;
                ModelObserver = null;
                Active = false;
            }
        }

        public abstract ConnectionManager CreateConnectionManager();
        public abstract ModelObserver CreateModelObserver();
    }
}
