/*
 * Builds the EntryFlowManager from the persistence manager, connection manager and hearing model
 * singletons in the MvvmCross container and returns it as an already completed task. It declares
 * no dependencies, returning null, and asks for preload initialization.
 */
using MvvmCross.Platform;
using System.Threading.Tasks;
using System.Collections.Generic;
using Model;
using Common;
using System;
using Persistence;

namespace Gandalf.Classes
{
    public class EntryFlowManagerFactory : IManagerFactory
    {
        #region 2. IManagerFactory.CreateInstance

        public Task<Common.IManager> CreateInstance()
        {
            var persistenceManager = Mvx.GetSingleton<IPersistenceManager>();
            var connectionManager = Mvx.GetSingleton<IConnectionManager>();
            var hearingModel = Mvx.GetSingleton<IHearingModel>();

            var notificationsManager = new EntryFlowManager(persistenceManager, connectionManager, hearingModel);
            return Task.FromResult((Common.IManager)notificationsManager);
        }

        public List<Type> Dependencies
        {
            get { return null; }
        }

        public ManagerInitializationMode InitializationMode => ManagerInitializationMode.Preload;

        public EntryFlowManagerFactory() { }

        #endregion
    }
}
