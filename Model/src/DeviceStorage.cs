/*
 * Keeps one shared map from device UUID to trusted bond information and mirrors it into the
 * "ble.device.storage" user setting as JSON. GetInstance creates the instance lazily, and its
 * constructor loads and deserializes the stored text. Each method that changes the map updates the
 * in-memory dictionary first, then calls SaveDeviceStorage, which rewrites and flushes the whole
 * setting. DestroyInstance drops the instance, so the next GetInstance reloads from persistence.
 */
using System;
using System.Collections.Generic;
using Platform = BLE.HI;
using Persistence;
using Newtonsoft.Json;

namespace Model
{
    public class DeviceStorage
    {
        private IPersistenceManager persistenceManager;

        public static void DestroyInstance()
        {
            instance = null;
        }

        public static DeviceStorage GetInstance()
        {
            if (instance == null)
                instance = new DeviceStorage();

            return instance;
        }

        private readonly Dictionary<Guid, Platform.TrustedBondInformation> deviceStorage;

        private static DeviceStorage instance;

        /// <summary>
        /// Blocks on the persistence-manager task before reading, so construction waits until
        /// persistence is available. Stored text that fails to deserialize is erased and flushed.
        /// Any path that leaves the dictionary null, including an empty setting, ends with an empty
        /// map.
        /// </summary>
        private DeviceStorage()
        {
            var PersistenceTask = Common.Singleton.Get<IPersistenceManager>();
            PersistenceTask.Wait();
            persistenceManager = PersistenceTask.Result;
            string deviceStorageString = persistenceManager.GetUserSettingAsString("ble.device.storage");

            if (deviceStorageString != "")
            {
                try
                {
                    deviceStorage = JsonConvert.DeserializeObject<Dictionary<Guid, Platform.TrustedBondInformation>>(deviceStorageString);
                }
                catch
                {
                    persistenceManager.SetUserSetting("ble.device.storage", "");
                    persistenceManager.FlushUserSettings();
                }
            }

            if (deviceStorage == null)
                deviceStorage = new Dictionary<Guid, Platform.TrustedBondInformation>();
        }

        /// <summary>
        /// Returns null when the UUID has no entry; both public overloads route through here.
        /// </summary>
        private Platform.TrustedBondInformation? InternalGetTrustedBondInformation(Guid uuid)
        {
            Platform.TrustedBondInformation trustedBondInformation;
            if (deviceStorage.TryGetValue(uuid, out trustedBondInformation))
            {
                return trustedBondInformation;
            }

            return null;
        }

        public Platform.TrustedBondInformation? GetTrustedBondInformation(Guid uuid)
        {
            return InternalGetTrustedBondInformation(uuid);
        }

        public Platform.TrustedBondInformation? GetTrustedBondInformation(BLE.IBLEDevice device)
        {
            return InternalGetTrustedBondInformation(device.UUID);
        }

        /// <summary>
        /// An empty map is stored as an empty string rather than "{}", which matches the
        /// empty-string check in the constructor.
        /// </summary>
        private void SaveDeviceStorage()
        {
            string trbondStr = (deviceStorage.Count == 0) ? "" : JsonConvert.SerializeObject(deviceStorage);

            persistenceManager.SetUserSetting("ble.device.storage", trbondStr);
            persistenceManager.FlushUserSettings();
        }

        /// <summary>
        /// Replaces any existing bond for the same UUID, so a device has at most one entry, and
        /// persists right away.
        /// </summary>
        public void SaveTrustedBondInformation(BLE.IBLEDevice device, Platform.TrustedBondInformation trustedBondInformation)
        {
            if (deviceStorage.ContainsKey(device.UUID))
                deviceStorage.Remove(device.UUID);

            deviceStorage.Add(device.UUID, trustedBondInformation);

            SaveDeviceStorage();
        }

        /// <summary>
        /// Writes to persistence only when an entry was actually removed, so clearing an unknown
        /// UUID causes no write.
        /// </summary>
        public void ClearTrustedBondInformation(Guid uuid)
        {
            if (deviceStorage.ContainsKey(uuid))
            {
                deviceStorage.Remove(uuid);
                SaveDeviceStorage();
            }
        }

        public void ClearTrustedBondInformation(BLE.IBLEDevice device)
        {
            if (deviceStorage.ContainsKey(device.UUID))
            {
                deviceStorage.Remove(device.UUID);
                SaveDeviceStorage();
            }
        }

        /// <summary>
        /// Writes the emptied setting only if there was something to clear.
        /// </summary>
        public void ClearTrustedBondInformation()
        {
            if (deviceStorage.Count > 0)
            {
                deviceStorage.Clear();
                SaveDeviceStorage();
            }
        }
    }
}
