/*
 * Interprets the first data byte as a StreamType, after a device read when called through
 * ReadStreamType; null or empty data counts as 0.
 */
using System;
using System.Threading.Tasks;

namespace BLE.HI
{
	public class GNStreamType : PlatformProperty
    {
		public async Task<StreamType> ReadStreamType()
		{
			await Read ();
			return this.StreamType;
		}

		public StreamType StreamType 
        {
            get
            {
				int i = Data == null || Data.Length < 1 ? 0 : Data [0];
				return (StreamType)i;
			}
		}

        public override string ToString()
        {
            return string.Format("{0}", StreamType);
        }
    }
}
