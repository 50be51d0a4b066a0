/*
 * Keeps, per instrument UUID, the fields of the last successfully sent device history record,
 * stored as one JSON list in a user setting. The list is read once at construction and rewritten
 * in full after each successful send. DHRManager compares instruments against it to decide whether
 * to send again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Model;
using Newtonsoft.Json;
using Persistence;
using Cloud;

namespace Gandalf 
{
    public class DHRRepository : IDHRRepository
    {
        private readonly IPersistenceManager PersistenceManager;
        private readonly ICloudManager CloudManager;
        /// <summary>
        /// Read by DHRManager.CanSendDHR and changed only by SaveDHRData.
        /// </summary>
        public List<DHRModel> DHRModelList { get; private set; }

        public const string DHRTable = "settings.dhr.list";

        public DHRRepository(IPersistenceManager persistenceManager, ICloudManager cloudManager)
        {
            PersistenceManager = persistenceManager;
            CloudManager = cloudManager;
            DHRModelList = LoadAllDHRDataFromUserSettings(DHRTable);
        }

        public async Task SendDRHData(IHearingInstrument hearingInstrument)
        {
            try
            {
                await CloudManager.SendDeviceHistoryRecordsAsync(hearingInstrument);
                SaveDHRData(hearingInstrument);
            }
            catch (Exception)
            {
                //since routine is called intermittently failures are ignored. the DHR is not saved so it will be resent on next connection retry
            }
        }

        private List<DHRModel> LoadAllDHRDataFromUserSettings(string table)
        {
            List<DHRModel> data = new List<DHRModel>();
            var jsonString = PersistenceManager.GetUserSettingAsString(table);
            // A missing or blank setting gives an empty list.
            if (!string.IsNullOrWhiteSpace(jsonString))
            {
                data = JsonConvert.DeserializeObject<List<DHRModel>>(jsonString);
            }
            return data;
        }

        private void SaveDHRData(IHearingInstrument hearingInstrument)
        {
            var updatedDHRModel = HITODHRmodel(hearingInstrument);
            // Works as an upsert by UUID: an existing entry is replaced at its index, keeping list
            // order; otherwise the new one is appended.
            var dhrModel = DHRModelList.FirstOrDefault(x => x.UUID == updatedDHRModel.UUID);
            if (dhrModel == null)
            {
                DHRModelList.Add(updatedDHRModel);
            }else
            {
                int index = DHRModelList.IndexOf(dhrModel);
                DHRModelList[index] = updatedDHRModel;
            }
            // The whole list is serialized and written back under the single DHRTable key.
            PersistenceManager.SetUserSetting(DHRTable, JsonConvert.SerializeObject(DHRModelList));
        }

        private DHRModel HITODHRmodel(IHearingInstrument hearingInstrument)
        {
            return new DHRModel()
            {
                UUID = hearingInstrument.UUID,
                LastFittedID = hearingInstrument.LastFittedId,
                Firmware = hearingInstrument.Info.FirmwareRevision    
            };
        }
    }
}
