/*
 * Wraps one device property of type T fetched from the platform and keeps a copy of its bytes.
 * Strategy and CachedValue have public setters, so they are what a JSON round trip restores.
 * AttachPlatform then supplies the platform and the live property, and ValueChanged refreshes the
 * copy from it.
 */
using BLE.HI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Persistence;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Model
{
	internal class HICachedProperty<T> : IPlatformHolder
		where T : class,IHIProperty
	{
		#region Members

		[JsonIgnore]
		private IHIPlatform platform;
		[JsonIgnore]
		private T wrapped;
		private byte[] currentValue;
		private HICachedPropertyStrategy strategy;

		#endregion

		#region IPlatformHolder

		public string Name
		{
			get { return wrapped?.Name; }
			set { /*Ignore*/ }
		}

		public IHIPlatform Platform
		{
			get { return platform; }
		}

		public HICachedPropertyStrategy Strategy
		{
			get { return strategy; }
			set { strategy = value; }
		}

		public byte[] CachedValue
		{
			get { return currentValue; }
			set { currentValue = value; }
		}

        public IPlatformHolder[] Children { get => null; set { } }

        public HICachedProperty()
		{
		}

		public HICachedProperty(HICachedPropertyStrategy s)
		{
			strategy = s;
		}

		public async Task AttachPlatform(IHIPlatform hiPlatform, HearingInstrument instrument)
		{
			this.platform = hiPlatform;

			// Fetched only when absent, so attaching a second time keeps the first property
			// object.
			if (wrapped == null)
			{
				wrapped = (T)await platform.GetProperty(typeof(T));
			}
		}

		public S Lookup<S>()
			where S : class,IHIProperty
		{
			return wrapped as S;
		}

        public IPlatformHolder LookupProperty(System.Type t)
        {
            // This is an exact type match, so a subclass of T is not found here.
            if (typeof(T) == t)
            {
                return this;
            }
            return null;
        }

        public List<IHIProperty> Map(MapMethod mapMethod)
		{
			// With no wrapped property, mapMethod is never called and the list is empty.
			if (wrapped != null && mapMethod(this, wrapped))
			{
				var all = new List<IHIProperty>();
				all.Add(wrapped);
				return all;
			}
			return new List<IHIProperty>();
		}

		public void ValueChanged()
		{
			currentValue = wrapped?.Data;
		}

		#endregion
	}
}
