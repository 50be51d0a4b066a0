/*
 * Plain settable holder for one firmware update: target version, instrument, update id, and
 * separate update and restore data.
 */
using ReSound.XPlatform.CommonDataFormatAPI.Models;

namespace Cloud
{
    public class RemoteFirmwareUpdateInfo
    {
        public string FirmwareVersion { get; set; }

        public HearingInstrumentInfo HearingInstrument { get; set; }

        public string RfuId { get; set; }

        public FirmwareUpdateData UpdateData { get; set; }

        public FirmwareUpdateData RestoreData { get; set; }
    }
}
