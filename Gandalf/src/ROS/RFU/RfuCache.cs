/*
 * Stores firmware-update flows in a local JSON file and reloads them when constructed. Flows count
 * as the same item when their Ids match. The demo variant uses its own file and writes it back
 * right after loading.
 */
namespace Gandalf.ROS.RFU
{
    using System.Collections.Generic;
    using System.Linq;

    public class RfuCache : Gandalf.Classes.AbstractItemCache<RfuFlow>
    {
        private const string LocalDataFileName = "RfuItemCache.json";

        public RfuCache() : this(LocalDataFileName)
        {
        }

        public RfuCache(string filename) : base(filename)
        {
            Items = Load();
        }

        public IEnumerable<RfuFlow> StartedFlows => Items.Where(x => x.InstallationStarted);
        
        /// <summary>
        /// Comparison is null-tolerant: two null flows count as the same item, and a null flow
        /// never matches one that has an Id.
        /// </summary>
        protected override bool AreSameIdentity(RfuFlow a, RfuFlow b)
        {
            return a?.Id == b?.Id;
        }
    }
    
    public class DemoRfuCache : RfuCache
    {
        private const string LocalDataFileName = "DemoRfuItemCache.json";

        public DemoRfuCache() : base(LocalDataFileName)
        {
            // Writes the freshly loaded items back to the demo file as soon as it is created.
            Save();
        }
    }
}
