/*
 * Inner node of the property tree: it holds a named array of child holders and forwards each call
 * to them in array order. Attach, Map, Lookup and LookupProperty all walk the children depth
 * first. The lookups stop at the first non-null answer, so array order decides which child wins
 * when two could match. Name and Children carry the group's state through JSON.
 */
using BLE.HI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Persistence;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Model
{
	internal class HIPropertyGroup : IPlatformHolder
	{
		#region Members

		private string name;
		private IHIPlatform platform;
		private HearingInstrument instrument;
		private IPlatformHolder[] holders;

		#endregion

		public HIPropertyGroup()
		{
		}

		public HIPropertyGroup(string name, IPlatformHolder[] holders)
		{
			this.name = name;
			this.holders = holders;
		}

		#region IPlatformHolder interface

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public HICachedPropertyStrategy Strategy
		{
			// Groups hold no bytes of their own: Strategy is fixed at None, CachedValue at null,
			// and both setters discard their input.
			get { return HICachedPropertyStrategy.None; }
			set { }
		}

        public IPlatformHolder[] Children { get => holders; set => holders = value; }

        public byte[] CachedValue
		{
			get { return null; }
			set { }
		}

		public IHIPlatform Platform
		{
			get { return platform; }
		}

		public async Task AttachPlatform(IHIPlatform hiPlatform, HearingInstrument instrument)
		{
			this.platform = hiPlatform;
			this.instrument = instrument;

			// Children are attached one at a time, each awaited before the next; if holders was
			// never set (default constructor and no Children assigned), this loop throws.
			foreach (var holder in holders)
			{
				await holder.AttachPlatform(platform, instrument);
			}
		}

        public List<IHIProperty> Map(MapMethod mapMethod)
		{
			List<IHIProperty> allMapped = new List<IHIProperty>();
			foreach (var ele in holders)
			{
				allMapped.AddRange(ele.Map(mapMethod));
			}
			return allMapped;
		}


		public S Lookup<S>()
			where S : class, IHIProperty
		{
			foreach (var ele in holders)
			{
				var value = ele.Lookup<S>();
				if (value != null)
				{
					return value;
				}
			}
			return null;
		}

        public IPlatformHolder LookupProperty(Type t)
        {
            foreach (var ele in holders)
            {
                var res = ele.LookupProperty(t);
                if (res != null)
                {
                    return res;
                }
            }
            return null;
        }

		public void ValueChanged()
		{
		}

		#endregion
	}
}
