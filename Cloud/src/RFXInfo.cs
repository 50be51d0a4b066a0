/*
 * Holds one RFX record for a pair of hearing instruments: description, last fitted id, RFT id and
 * statuses, received date, type, linked RSR id and a new flag.
 */
using Newtonsoft.Json;
using System;

namespace Cloud
{
    public class RFXInfo
    {
        /// <summary>
        /// Private and marked JsonConstructor so Json.NET can build instances when deserializing,
        /// while other code must supply an RFXType.
        /// </summary>
        [JsonConstructor]
        private RFXInfo()
        {
        }

        public RFXInfo(RFXType type)
        {
            Type = type;
        }

        /// <summary>
        /// Both statuses read Undefined until they are set explicitly.
        /// </summary>
        private RFTStatus rftStatus = RFTStatus.Undefined;

        private RFUStatus rfuStatus = RFUStatus.Undefined;

        public string Description { get; set; }
        public uint LastFittedID { get; set; }

        public string RFTID { get; set; }
        public RFTStatus RFTStatus { get { return rftStatus; } set { rftStatus = value; } }
        public RFUStatus RFUStatus { get { return rfuStatus; } set { rfuStatus = value; } }



        public HearingInstrumentInfo HiRight { get; set; }
        public HearingInstrumentInfo HiLeft { get; set; }


        public DateTimeOffset ReceivedDate { get; set; }

        public RFXType Type { get; set; }

        public string RSRId { get; set; }

        public bool IsNew { get; set; }
    }
}
