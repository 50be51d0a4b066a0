/*
 * Wraps one Android GATT service and caches a wrapper for each of its characteristics, built once
 * in the constructor; a repeated characteristic UUID is skipped, keeping the first.
 * DiscoverCharacteristics answers from that cache without any GATT traffic. When the device drops,
 * BLEDroidDevice calls Disconnected, which forwards the drop to every characteristic so their
 * pending reads and writes wake, then releases the cache.
 */
using Android.Bluetooth;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BLE.Droid
{
    class BLEDroidService : IBLEService
    {
        BluetoothGattService service;
        BLEDroidDevice owner;
        Dictionary<Guid, BLEDroidCharacteristics> characteristics = new Dictionary<Guid, BLEDroidCharacteristics>();

        public BLEDroidService(BLEDroidDevice owner, BluetoothGattService service)
        {
            this.owner = owner;
            this.service = service;

            foreach (var c in service.Characteristics)
            {
                var bc = new BLEDroidCharacteristics(owner, this, c);
                if (!characteristics.ContainsKey(bc.UUID))
                    characteristics.Add(bc.UUID, bc);
            }
        }

        public Task<List<IBLECharacteristics>> DiscoverCharacteristics(List<Guid> characteristicsUUID)
        {
            // A null or empty filter returns all characteristics; otherwise only UUIDs found are
            // returned, in filter order.
            if (characteristicsUUID == null || characteristicsUUID.Count == 0)
                return Task.FromResult(new List<IBLECharacteristics>(characteristics.Values));
            else
            {
                List<IBLECharacteristics> retv = new List<IBLECharacteristics>();
                foreach(var g in characteristicsUUID)
                {
                    BLEDroidCharacteristics tmp;
                    if (characteristics.TryGetValue(g, out tmp))
                        retv.Add(tmp);
                }
                return Task.FromResult(retv);
            }
        }

        public Guid UUID { get { return Guid.Parse(service.Uuid.ToString()); } }
        public string Name { get { return UUID.ToString(); } }
        public IBLEDevice Device { get { return owner; } }

        public List<IBLECharacteristics> Characteristics
        {
            // Returns a copy, so callers cannot change the cache.
            get {  return new List<IBLECharacteristics>(characteristics.Values); }
        }

        internal void Disconnected()
        {
            foreach(var c in characteristics.Values)
                c.Disconnected();
            // we want GC to grab it, so we don't need our own logic for this
            characteristics = null;
        }
    }
}
