/*
 * Saves and restores the state needed to resume an interrupted firmware update, stored as JSON in
 * one user setting under a fixed key. Set serializes and flushes, Get deserializes, and Reset
 * writes an empty string so that Get then returns null. All three go through a persistence manager
 * that is fetched once from Singleton and cached in a static field.
 */
using System;
using BLE.HI;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Persistence;

namespace Model
{
    public struct FirmwareUpdateRecoveryInfo
    {
        #region -- constants --

        private const string FirmwareUpdateRecoveryInfoKey = "firmware.update.recovery.info";

        private static IPersistenceManager persistenceManager;
        #endregion -- constants --

        #region -- properties --
        [JsonProperty]
        public HearingInstrumentSide Side { get; set; }

        [JsonProperty]
        public byte[] HIID { get; set; }

        [JsonProperty]
        public TrustedBondInformation TrustedBondInformation { get; set; }

        [JsonProperty]
        public bool IsInDFUMode { get; set; }

        [JsonProperty]
        public bool CriticalChangesMade { get; set; }
        #endregion -- properties --

        #region -- methods --
        public FirmwareUpdateRecoveryInfo(HearingInstrumentSide side, byte[] hiid, TrustedBondInformation trustedBondInformation, bool isInDFUMode, bool criticalChangesMade)
        {
            Side = side;

            // HIID is always a 20-byte copy: a null argument leaves 20 zero bytes, any other
            // length throws ArgumentException, and later changes to the caller's array do not
            // affect it.
            HIID = new byte[20];
            if (hiid != null)
            {
                if (hiid.Length != 20)
                    throw new ArgumentException("Length of HIID must be 20", "" + hiid.Length);
                Buffer.BlockCopy(hiid, 0, HIID, 0, 20);
            }

            TrustedBondInformation = trustedBondInformation;
            IsInDFUMode = isInDFUMode;
            CriticalChangesMade = criticalChangesMade;
        }

        /// <summary>
        /// Formats bytes as colon-separated hex, so 0A and FF give "0A:FF"; null gives an empty
        /// string.
        /// </summary>
        private static string ByteArrayToString(byte[] ba)
        {
            if (ba == null)
                return "";

            string hex = BitConverter.ToString(ba);
            return hex.Replace("-", ":");
        }

        public override string ToString()
        {
            return string.Format("(Side={0}, HIID=\"{1}\", TrustedBondInformation.SharedAppIndex={2}, IsInDFUMode={3}, CriticalChangesMade={4})", Side, ByteArrayToString(HIID), TrustedBondInformation.SharedAppIndex, IsInDFUMode, CriticalChangesMade);
        }

        public static IPersistenceManager PersistenceManager
        {
            get
            {
                //Singleton.
                if (persistenceManager == null)
                {
                    var task = Singleton.Get<IPersistenceManager>();
                    // Wait blocks the calling thread until Singleton.Get completes; later calls
                    // reuse the cached instance.
                    task.Wait();
                    persistenceManager = task.Result;
                }
                return persistenceManager;
            }
        }

        public static void Reset()
        {
            PersistenceManager.SetUserSetting(FirmwareUpdateRecoveryInfoKey, "");
            PersistenceManager.FlushUserSettings();
        }

        public static FirmwareUpdateRecoveryInfo? Get()
        {
            string recoveryInfoJson = PersistenceManager.GetUserSettingAsString(FirmwareUpdateRecoveryInfoKey);
            // Empty covers the value written by Reset, so a cleared record reads as absent.
            if (string.IsNullOrEmpty(recoveryInfoJson))
                return null;
            
            try
            {
                return JsonConvert.DeserializeObject<FirmwareUpdateRecoveryInfo>(recoveryInfoJson);
            }
            catch (Exception)
            {
                // JSON that fails to deserialize is treated the same as no stored record.
                return null;
            }
        }

        public static void Set(FirmwareUpdateRecoveryInfo firmwareUpdateRecoveryInfo)
        {
            // Json.NET writes the HIID byte array as a Base64 string inside the single JSON value.
            string recoveryInfoJson = JsonConvert.SerializeObject(firmwareUpdateRecoveryInfo);
            PersistenceManager.SetUserSetting(FirmwareUpdateRecoveryInfoKey, recoveryInfoJson);
            PersistenceManager.FlushUserSettings();
        }
        #endregion -- methods --
    }
}
