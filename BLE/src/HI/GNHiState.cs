/*
 * Decodes a one-byte status into five named flags: host connection, in charger, fitting allowed,
 * streaming and DFU mode.
 */
using System;
using System.Threading.Tasks;

namespace BLE.HI
{
	public class GNHiState : PlatformProperty
    {
        Common.BitVector bitPattern = new Common.BitVector (new byte[1], 5, 
			new string[]{"Host conn", "In charg.","Fit allow","Streaming","In DFU"});
        
        public async Task<Common.BitVector> ReadPattern()
        {
            await Read();
            return this.State;
        }

        /// <summary>
        /// Returns a copy, so callers cannot alter the wrapped pattern.
        /// </summary>
        public Common.BitVector State { get { return new Common.BitVector (bitPattern); } }

		public override byte[] Data 
        { 
            get
            {
				return base.Data;
            }

            internal set
            {
                // Only single-byte values update the flags; any other length still becomes Data,
                // but the previous bits remain.
                if (value != null && value.Length == 1)
                    bitPattern.Wrap (value);

                base.Data = value;
            }
        }

		/// <summary>
		/// Each accessor builds a fresh copy; bit indexes follow the label order.
		/// </summary>
		public bool HostConnected { get { return State [0]; } }
		public bool InCharger { get { return State [1]; } }
		public bool FittingEnabled { get { return State [2]; } }
		public bool StreamingAudio { get { return State [3]; } }
		public bool InDFUMode { get { return State [4]; } }

        public override string ToString ()
        {
            return State.ToString ();
        }
    }
}
