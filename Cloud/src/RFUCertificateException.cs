/*
 * Security exception for a certificate failure in a remote firmware update, carrying the update
 * id, the hearing instrument info and the package type. The shorter constructors chain to the full
 * one with null for the missing message and inner exception.
 */
using System;
using System.Security;
using ReSound.XPlatform.CloudCommonData;

namespace Cloud
{
    public class RFUCertificateException : SecurityException
    {
        public RFUCertificateException(string rfuId, HearingInstrumentInfo hi, RemotePackageDataTypeRFU type) : this(rfuId, hi, type, null, null)
        {
        }

        public RFUCertificateException(string rfuId, HearingInstrumentInfo hi, RemotePackageDataTypeRFU type, string message) : this(rfuId, hi, type, message, null)
        {
        }

        /// <summary>
        /// Only a null message triggers the generated text; an empty string is kept as given. For
        /// example, a null id and null instrument give "with id &lt;null&gt; and HIID
        /// &lt;null&gt;".
        /// </summary>
        public RFUCertificateException(string rfuId, HearingInstrumentInfo hi, RemotePackageDataTypeRFU type, string message, Exception inner) : base(message ?? GetDefaultMessage(rfuId, hi, type), inner)
        {
            RfuType = type;
            Hi = hi;
            RfuId = rfuId;
        }

        public string RfuId { get; }

        public HearingInstrumentInfo Hi { get; }

        public RemotePackageDataTypeRFU RfuType { get; }

        private static string GetDefaultMessage(string rfuId, HearingInstrumentInfo hi, RemotePackageDataTypeRFU type)
        {
            return $"Certificate failure for RFU of type {type} with id {rfuId ?? "<null>"} and HIID {hi?.HIIDAsString ?? "<null>"}";
        }
    }
}
