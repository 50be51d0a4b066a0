/*
 * Android what's-new repository; it only gives the base class the embedded resource name of its
 * JSON file.
 */
using Persistence;

namespace Gandalf.Features.WhatsNew.Data.Implementations
{
    public class DroidWhatsNewRepository : BaseWhatsNewRepository
    {
        protected override string WhatsNewJsonFile => "Resources.Droid.whats_new.json";
        public DroidWhatsNewRepository(IPersistenceManager persistenceManager) : base(persistenceManager) { }
    }
}
