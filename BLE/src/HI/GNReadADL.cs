/*
 * Reads a log that arrives as several notifications. Read subscribes CollectADL once, and
 * InternalRead writes a one-byte request and waits up to 6000 ms. CollectADL gathers the chunks
 * into one buffer sized from the header in the first chunk. When that buffer is exactly full, the
 * bytes after its 4-byte header replace internalData and the wait is released. A disconnect also
 * interrupts the wait, and a second retrieval while one is running throws.
 */
using System;
using System.Threading.Tasks;

namespace BLE.HI
{
    public class GNReadADL : PlatformProperty
    {
        private DelayWait adlRead;
        private int pointer;
        private byte[] adl;
        private bool initialized;
        private bool succeeded;
        private bool ongoing;

        public ushort Timestamp { get; internal set; }

        public override Task Initialize(IHIPlatform platform, string name, Guid uuid = default(Guid))
        {
            adlRead = new DelayWait(platform.Device);
            return base.Initialize(platform, name, uuid);
        }

        public override Task<Byte[]> Read()
        {
            if (!initialized)
            {
                initialized = true;
                // Subscribing only on the first Read stops repeated reads from adding duplicate
                // handlers.
                OnPropertyChanged += CollectADL;
             }
            
            return base.Read();
        }
        
        public override async Task<Byte[]> InternalRead()
        {   
            if (!ongoing)
            {
                ongoing = true;
                pointer = 0;
                try
                {
                    succeeded = false;
                    await InternalWrite(new byte[]{1});
                    // Success is judged only by the flag CollectADL sets, so an ended wait without
                    // a complete buffer becomes the exception below.
                    await adlRead.Delay(6000);
                    if (!succeeded) throw new BLEDeviceException(platform.Device, "Failed reading ADL");
                }
                finally
                {
                  // Resetting pointer here means a chunk arriving after an aborted read is parsed
                  // as a new header instead of being appended.
                  pointer = 0;
                  ongoing = false;
                }                
            }
            else
            {
                throw new BLEDeviceException(platform.Device, "ADL is already being retrieved");
            }
            return internalData;
        }

        private void CollectADL(IHIProperty property)
        {
            try
            {
                if (pointer == 0)
                {
                    if (internalData.Length >= 4)
                    {
                        // The length is little-endian in bytes 0 and 1 and leaves out those two
                        // bytes, hence the +2. For example, 0x10 0x00 gives an 18-byte buffer, and
                        // its last 14 bytes become the result.
                        int messageLength = ((internalData[1] & 0xFF) << 8) | internalData[0];
                        adl = new byte[messageLength + 2];
                        Timestamp = (ushort)(((internalData[3] & 0xFF) << 8) | internalData[2]);
                    }
                }

                internalData.CopyTo(adl, pointer);
                pointer += internalData.Length;

                // Completion needs an exact match. A chunk that overshoots makes CopyTo throw, and
                // the catch handles it.
                if (pointer == adl.Length)
                {
                    pointer = 0;
                    internalData = new byte[adl.Length - 4];
                    Array.Copy(adl, adl.Length - internalData.Length, internalData, 0, internalData.Length);
                    succeeded = true;
                    adlRead.Continue();
                }
            }
            catch (Exception)
            {
                // Releasing the wait before rethrowing lets InternalRead fail at once on a bad
                // chunk instead of sitting out the timeout.
                adlRead.Continue();
                throw;
            }
        }

        internal override void Disconnected()
        {
            base.Disconnected();
            adlRead.Interrupt();
        }

        public override bool PreventNotification
        {
            get { return false; }
        }

        public override string ToString()
        {
            return "Advanced Data Logging";
        }
    }
}
