/*
 * Builds one BLEDroidManager for the Context it was given. It declares no dependencies by
 * returning null, and asks to be initialized on the main thread. The task it returns is already
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using BLE.Droid;
using Common;

namespace BLE.Droid
{
    public class BLEDroidManagerFactory : IManagerFactory
    {
        private Context context;

        public BLEDroidManagerFactory(Context context)
        {
            this.context = context;
        }

        public Task<IManager> CreateInstance()
        {
            // The constructor looks up the Bluetooth service and registers receivers on this
            // Context.
            return Task.FromResult<IManager>(new BLEDroidManager(context));
        }

        public List<Type> Dependencies
        {
            get
            {
                return null;
            }
        }

        public ManagerInitializationMode InitializationMode
        {
            get
            {
                return ManagerInitializationMode.MainThread;
            }
        }
    }
}
