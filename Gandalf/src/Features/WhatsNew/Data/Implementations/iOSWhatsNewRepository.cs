/*
 * iOS what's-new repository; it only gives the base class the embedded resource name of its JSON
 * file.
 */
using Persistence;

namespace Gandalf.Features.WhatsNew.Data.Implementations
{
    public class iOSWhatsNewRepository : BaseWhatsNewRepository
    {
        protected override string WhatsNewJsonFile => @"Resources.iOS.whats_new.json";
        public iOSWhatsNewRepository(IPersistenceManager persistenceManager) : base(persistenceManager) { }
    }
}
