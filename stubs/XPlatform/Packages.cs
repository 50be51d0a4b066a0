// Stands in for the cloud SDK's package format classes: own code written from the app's callers.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.Common;
using ReSound.XPlatform.Helpers;

namespace ReSound.XPlatform.CommonDataFormatAPI.Models
{
    public enum AlgoPackage { Standard = 0, P3 = 1 }

    public enum RemotePackageAssignmentType { Undefined = 0, RemoteServiceRequestQuestionnaireContainer = 1, RemoteServiceRequestOtherAnswer = 2 }

    // A package: a description and a list of contents, carried as JSON.
    public class RemotePackage<T>
    {
        public string PackageDescription { get; set; }
        public List<T> PackageContents { get; set; } = new List<T>();

        public string SerializeData() => JsonConvert.SerializeObject(this);

        public void DeSerializeData(string data)
        {
            PackageContents.Clear();
            JsonConvert.PopulateObject(data, this);
        }
    }

    public class RemoteServicePackage : RemotePackage<RemoteServiceRequestPackageData>
    {
        public void AddRemoteServiceRequest(RemoteServiceRequestPackageData data) => PackageContents.Add(data);
    }

    public class RemoteContentPackage : RemotePackage<RemoteContentPackageData>
    {
        public void AddRemoteContentData(RemoteContentPackageData data) => PackageContents.Add(data);
    }

    public class RemoteFineTuningPackage : RemotePackage<RemoteFineTuningPackageData> { }

    public class RemoteFirmwareUpdatePackage : RemotePackage<RemoteFirmwareUpdatePackageData> { }

    public class RemoteContentPackageData
    {
        public string HearingInstrumentID { get; set; }
        public string BleAddress { get; set; }
        public EarSide Side { get; set; }
        public string MobileDeviceID { get; set; }
        public uint FittingSessionID { get; set; }
        public string Description { get; set; }
        public RemotePackageDataTypeContent RemoteContentType { get; set; }
        public string PayLoadContent { get; set; }
    }

    public class RemoteServiceRequestPackageData
    {
        public string HearingInstrumentID { get; set; }
        public string BleAddress { get; set; }
        public EarSide Side { get; set; }
        public string MobileDeviceID { get; set; }
        public uint FittingSessionID { get; set; }
        public string Description { get; set; }
        public RemotePackageDataTypeRSR RsrType { get; set; }
        public string PayLoadContent { get; set; }
    }

    public class RemoteFineTuningPackageData
    {
        public string HearingInstrumentID { get; set; }
        public RemotePackageDataTypeRFT RftType { get; set; }
        public DateTimeOffset CreationTime { get; set; }
        public string RFTInitialAuthenticationPackage { get; set; }
        public string RFTFinalAuthenticationPackage { get; set; }
        public string PayLoadContent { get; set; }
    }

    public class RemoteFirmwareUpdatePackageData
    {
        public RemotePackageDataTypeRFU RfuType { get; set; }
        public string PayLoadContent { get; set; }
    }

    public class FirmwareChunk
    {
        public int ChunkDataLength { get; set; }
        public byte[] Data { get; set; }
    }

    // Firmware image for the instrument: a certificate (Base64) and the data chunks.
    public class FirmwareUpdateData
    {
        public string FirmwareCertificate { get; set; }
        public List<FirmwareChunk> FirmwareChunks { get; set; } = new List<FirmwareChunk>();

        public byte[] GetFirmwareCertificateRawData() => ConversionHelpers.GetBytesFromBase64EncodedString(FirmwareCertificate) ?? new byte[0];
    }

    public class FirmwareUpdatePackageData
    {
        public string PackageCertificate { get; set; }
        public FirmwareUpdateData FirmwareData { get; set; }

        public byte[] GetPackageCertificateRawData() => ConversionHelpers.GetBytesFromBase64EncodedString(PackageCertificate);

        public bool IsRFUPackageDataValid() => FirmwareData != null && EncryptDecrptHelpers.VerifyRFUCommonPackageCertificate(GetPackageCertificateRawData());
    }

    // The common data format in which the service hands back a submitted request.
    public class PackageData
    {
        public PackageMetadata Metadata { get; set; } = new PackageMetadata();
        public List<PayloadData> PayloadDataCollection { get; set; } = new List<PayloadData>();
    }

    public class PackageMetadata
    {
        public PackageInformation PackageInformation { get; set; } = new PackageInformation();
        public List<PayloadAssignment> PayloadAssignments { get; set; } = new List<PayloadAssignment>();
    }

    public class PackageInformation
    {
        public DateTimeOffset CreationTime { get; set; }
    }

    public class PayloadAssignment
    {
        public RemotePackageAssignmentType PayLoadType { get; set; }
        public int ContainerIndex { get; set; }
    }

    public class PayloadData
    {
        public string RawData { get; set; }
    }
}
