/*
 * Interprets the first data byte as a StreamingBalanceStatus; ReadStreamingBalanceStatus refreshes
 * from the device before converting.
 */
using System;
using System.Threading.Tasks;

namespace BLE.HI
{
    public class GNStreamBalanceStatus : PlatformProperty
    {
        public async Task<StreamingBalanceStatus> ReadStreamingBalanceStatus()
        {
            await Read();
            return this.StreamingBalanceStatus;
        }

        public StreamingBalanceStatus StreamingBalanceStatus
        {
            get
            {
                // Null or empty data yields 0, so the status is whichever enum member has the
                // value zero.
                int i = Data == null || Data.Length < 1 ? 0 : Data[0];
                return (StreamingBalanceStatus)i;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}", StreamingBalanceStatus);
        }
    }
}
