/*
 * Creates RemoteBLEManager instances that share the proxy connection given at construction; each
 * call returns a new manager as an already completed task, with no declared dependencies (null)
 * and initialization only when needed.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BLE.Remote
{
    public class RemoteManagerFactory : IManagerFactory
    {
        IBLEProxyConnection proxyConnect;

        public RemoteManagerFactory(IBLEProxyConnection proxyConnect)
        {
            this.proxyConnect = proxyConnect;
        }
        public Task<IManager> CreateInstance()
        {
            return Task.FromResult<IManager>(new RemoteBLEManager(proxyConnect));
        }
        public List<Type> Dependencies { get { return null; } }

        public ManagerInitializationMode InitializationMode
        {
            get
            {
                return ManagerInitializationMode.WhenNeeded;
            }
        }
    }
}
