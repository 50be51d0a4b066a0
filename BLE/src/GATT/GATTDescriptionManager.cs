/*
 * Loads GATT server descriptions from XML resources embedded in the assembly and caches one per
 * platform. GetDescription picks a resource name from the platform and passes its stream to Load.
 * It stores the result, so later calls for that platform return the same object without parsing
 * again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using BLE.GATT;
using Common;

namespace BLE.GATT
{
    public class GATTDescriptionManager : IGATTDescriptionManager
    {
        /// <summary>
        /// Cache keyed by platform; entries are only added, never removed or replaced.
        /// </summary>
        Dictionary<GATTDescriptionPlatform, GATTServerDescription> commonDescription = new Dictionary<GATTDescriptionPlatform, GATTServerDescription>();

        public void OnManagerSystemShutdown()
        {
            
        }

        public void OnManagerSystemReady()
        {

        }

        public Task InitializeService()
        {
            return Task.FromResult(true);
        }

        public virtual Task<GATTServerDescription> Load(Stream stream)
        {

            XmlSerializer serializer = new XmlSerializer(typeof(GATTServerDescription));
			GATTServerDescription desc = (GATTServerDescription)serializer.Deserialize(stream);

            // Deserialization leaves each characteristic without a link to its parent, so every
            // characteristic gets its Service set here.
            foreach (var s in desc.Services)
            {
                foreach (var c in s.Characteristics)
                {
                    c.Service = s;
                }
            }
            return Task.FromResult(desc);
        }


		public virtual async Task<GATTServerDescription> GetDescription(GATTDescriptionPlatform platform)
		{
			GATTServerDescription desc;

			if (!commonDescription.TryGetValue (platform, out desc)) {

				if (!commonDescription.TryGetValue (platform, out desc)) {
					var assembly = typeof(GATTServerDescription).GetTypeInfo().Assembly;
					// Palpatine6DFU, Dooku1 and NonGN have their own resources; every other
					// platform falls back to the common description.
					if (platform == GATTDescriptionPlatform.Palpatine6DFU)
						desc = await Load (assembly.GetManifestResourceStream ("DFUServiceDescription.xml"));
					else if (platform == GATTDescriptionPlatform.Dooku1)
						desc = await Load (assembly.GetManifestResourceStream ("DookuServiceDescription.xml"));
					else if (platform == GATTDescriptionPlatform.NonGN)
						desc = await Load (assembly.GetManifestResourceStream ("NonGNServiceDescription.xml"));
					else
						desc = await Load (assembly.GetManifestResourceStream ("CommonServiceDescription.xml"));

					commonDescription.Add (platform, desc);
				}
			}

			return desc;
		}
	}

}
