/*
 * Converts a remote firmware update model into RemoteFirmwareUpdateInfo. The update data and
 * restore data are each pulled from the package's contents by type, and each is accepted only
 * after its certificate verifies.
 */
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using ReSound.XPlatform.Helpers;

namespace Cloud
{
	public static class RemoteFirmwareUpdateExtensions
	{
		public static RemoteFirmwareUpdateInfo ToInfo(this RemoteFirmwareUpdateDataModel model)
		{
			if (model == null)
				return null;
			// A null model gives null; otherwise GetUpdateData runs once for update data and once
			// for restore data.
			return new RemoteFirmwareUpdateInfo()
			{
				HearingInstrument = model.HearingInstrument.ToInfo(),
				UpdateData = GetUpdateData(model, RemotePackageDataTypeRFU.FirmwareUpdateData),
				RestoreData = GetUpdateData(model, RemotePackageDataTypeRFU.FirmwareRestoreData),
				RfuId = model.RFUID,
				FirmwareVersion = model.FirmwareVersion
			};
		}

		/// <summary>
		/// Deserializes the whole package on each call and uses only the first content entry of the
		/// requested type. It returns that entry's firmware data when its certificate verifies,
		/// throws RFUCertificateException when it does not, and returns null when no entry has that
		/// type.
		/// </summary>
		private static FirmwareUpdateData GetUpdateData(RemoteFirmwareUpdateDataModel model, RemotePackageDataTypeRFU type)
		{
			var remoteFirmwareUpdatePackage = new RemoteFirmwareUpdatePackage();
			remoteFirmwareUpdatePackage.DeSerializeData(model.PackageData);
			foreach (var n in remoteFirmwareUpdatePackage.PackageContents)
			{
				if (n.RfuType == type)
				{
					var firmwareUpdatePackageData = Serializer.Deserialize<FirmwareUpdatePackageData>(n.PayLoadContent);
					if (EncryptDecrptHelpers.VerifyRFUCommonPackageCertificate(firmwareUpdatePackageData.GetPackageCertificateRawData()))
					{
						return firmwareUpdatePackageData.FirmwareData;
					}
					throw new RFUCertificateException(model.RFUID, model.HearingInstrument.ToInfo(),type);
				}
			}

			return null;
		}
	}
}
