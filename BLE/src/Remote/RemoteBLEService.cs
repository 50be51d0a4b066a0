/*
 * Stands in for one service of a remote device and caches the characteristics the host reports for
 * it. DiscoverCharacteristics sends a request through the manager, then waits on a manual-reset
 * handle until OnCharacteristicsDiscoveryCompleted parses the reply and sets it, or
 * DISCOVER_TIMEOUT passes. The owning device calls Disconnected, which releases any pending wait
 * and forwards the disconnection to each characteristic. The name is the UUID as a string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BLE.Remote
{
    internal class RemoteBLEService : IBLEService
    {
        /// <summary>
        /// Returns the live list, which is appended to as discovery replies arrive.
        /// </summary>
        public List<IBLECharacteristics> Characteristics {
            get {
                return characteristics;
            }
        }
        public string Name
        {
            get
            {
                return UUID.ToString();
            }
        }

        public Guid UUID { get; private set; }

        public IBLEDevice Device
        {
            get
            {
                return owner;
            }
        }

        RemoteBLEManager manager;
        RemoteBLEDevice owner;

        EventWaitHandle discoverCharacteristicsHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        private List<IBLECharacteristics> characteristics = new List<IBLECharacteristics>();

        internal RemoteBLEService(RemoteBLEManager manager, RemoteBLEDevice owner, Guid serviceUUID)
        {
            this.manager = manager;
            this.owner = owner;
            this.UUID = serviceUUID;
        }

        private IBLECharacteristics GetCharacteristics(Guid uuid)
        {

            foreach (var e in characteristics)
                if (e.UUID.Equals(uuid))
                    return e;

            return null;
        }

        /// <summary>
        /// Only characteristic UUIDs not yet known are asked for. An empty request always asks the
        /// host and returns every known characteristic.
        /// </summary>
        public async Task<List<IBLECharacteristics>> DiscoverCharacteristics(List<Guid> characteristicsUUID = null)
        {

            characteristicsUUID = characteristicsUUID ?? new List<Guid>();
            List<Guid> unknownCharacteristics = new List<Guid>();
            if(characteristicsUUID != null)
            {
                foreach (Guid characteristicUUID in characteristicsUUID)
                {
                    if (GetCharacteristics(characteristicUUID) == null)
                        unknownCharacteristics.Add(characteristicUUID);
                }
            }
           

            
            // The reset comes before the request, so a quick reply can't be erased, and a leftover
            // signal from an earlier reply can't end this wait early.
            discoverCharacteristicsHandle.Reset();

            // Example: requesting [X] with X already known returns [X] without contacting the
            // host.
            if (characteristicsUUID != null && characteristicsUUID.Count > 0 && unknownCharacteristics.Count == 0)
            {
                return MapRequestedToFoundCharacteristics(characteristicsUUID);
            }
            manager.DiscoverCharacteristics(this, unknownCharacteristics);

            return await Task.Run<List<IBLECharacteristics>>(() =>
            {
                discoverCharacteristicsHandle.WaitOne(RemoteSettings.DISCOVER_TIMEOUT);
                // After a timeout, the result holds only what has arrived, and requested UUIDs
                // that were not found are left out.
                return MapRequestedToFoundCharacteristics(characteristicsUUID);
            });
        }


        private List<IBLECharacteristics> MapRequestedToFoundCharacteristics(List<Guid> characteristicsUUID)
        {
            var retVal = new List<IBLECharacteristics>();
            if (characteristicsUUID == null || characteristicsUUID.Count == 0)
                retVal.AddRange(characteristics);
            else
            {
                foreach (var c in characteristicsUUID)
                {
                    var d = GetCharacteristics(c);
                    if (d != null)
                        retVal.Add(d);
                }
            }
            return retVal;
        }

        internal void OnCharacteristicsDiscoveryCompleted(byte[] bytes, ref int position)
        {
            // Each entry after the Int32 count is a 16-byte UUID and an Int32 property value. The
            // property is read even for a known UUID so the cursor stays aligned, and an existing
            // entry keeps its original properties.
            int n = BitConverter.ToInt32(bytes, position);
            position += 4;
            for (int i = 0; i < n; i++)
            {
                Guid characteristicsUUID = MarshallingUtility.DeserializeUUID(bytes, ref position);
                var p = ((BLEProperty)BitConverter.ToInt32(bytes, position));
                position += 4;
                if (GetCharacteristics(characteristicsUUID) == null)
                {
                    characteristics.Add(new RemoteBLECharacteristics(manager, owner, this, characteristicsUUID, p));
                }
            }
            discoverCharacteristicsHandle.Set();
        }

        /// <summary>
        /// The characteristics list is kept, because the device discards the whole service after
        /// this call.
        /// </summary>
        internal void Disconnected()
        {
            discoverCharacteristicsHandle.Set();
            foreach (IBLECharacteristics characteristic in characteristics)
            {
                (characteristic as RemoteBLECharacteristics).Disconnected();
            }
        }
    }
}
