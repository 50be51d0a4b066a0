/*
 * Wraps a delegate that returns Task<IManager> as a manager factory. Each CreateInstance call
 * invokes the delegate again without caching, and the factory reports no dependencies and
 * automatic initialization.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;

namespace Gandalf.Utils
{
    public class AsyncManagerCreation : IManagerFactory, ICreator<IManager>
    {
        private readonly Create createCall;

        public AsyncManagerCreation(Create createCall) {
            this.createCall = createCall;
        }

        public Task<IManager> CreateInstance() {
            return createCall();
        }

        public List<System.Type> Dependencies {
            get {
                return null;
            }
        }

        public ManagerInitializationMode InitializationMode {
            get { return Common.ManagerInitializationMode.AUTO; }
        }
    }
}
