/*
 * Builds the Android persistence manager for the manager system and hands it the context given at
 * construction; creation finishes synchronously, and no dependencies are declared.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Common;

namespace Persistence.Droid
{
    public class PersistenceDroidManagerFactory : IManagerFactory
    {
        private Context context;

        public PersistenceDroidManagerFactory(Context context)
        {
            this.context = context;
        }

        public Task<IManager> CreateInstance()
        {
            // The task is already completed, so no asynchronous work happens here.
            return Task.FromResult((IManager)new PersistenceManager(context));
        }

        public List<Type> Dependencies => null;

        public ManagerInitializationMode InitializationMode => ManagerInitializationMode.SYNCHRONOUS;
    }
}
