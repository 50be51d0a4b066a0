/*
 * Builds a GATTDescriptionManager and awaits its InitializeService before handing it out,
 * declaring no dependencies and Eager initialization mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BLE.GATT;
using System.Xml.Serialization;
using Common;

namespace BLE.GATT
{
    public class BLENameManagerFactory : IManagerFactory
    {
        public async Task<IManager> CreateInstance()
        {

			GATTDescriptionManager manager = new GATTDescriptionManager();
            await manager.InitializeService();
            return manager;
        }

        public List<Type> Dependencies
        {
            // Returning null, not an empty list, means no dependency types are declared.
            get { return null; }
        }

        public ManagerInitializationMode InitializationMode
        {
            get
            {
                return ManagerInitializationMode.Eager;
            }
        }
    }

}
