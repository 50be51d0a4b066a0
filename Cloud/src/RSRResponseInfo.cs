/*
 * Holds one remote service request response for a hearing instrument: ids, Bluetooth address,
 * messages, status, content, received date and a new flag.
 */
using System;
using ReSound.XPlatform.Helpers;

namespace Cloud
{
    public class RSRResponseInfo
    {
	    public string HiId { get; set; }
	    public string ComparableHiId()
	    {
		    // Decodes the base64 HiId to bytes and formats them as dash-separated hex, so bytes
		    // 0x01, 0xAB give "01-AB"; a null HiId gives null.
		    var comparableHiId = HiId != null ? BitConverter.ToString(ConversionHelpers.GetBytesFromBase64EncodedString(HiId)) : null;
		    return comparableHiId;
	    }

	    public string BTAddress { get; set; }

        public string Id { get; set; }

        public string AutoReplyMessage { get; set; }

        public string DispenserMessage { get; set; }

        public RSRStatus Status { get; set; }

        public string Content { get; set; }

        public DateTimeOffset ReceivedDate { get; set; }

        public bool IsNew { get; set; }

        public string Description { get; set; }
    }
}
