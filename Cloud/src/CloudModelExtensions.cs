/*
 * Converts between the app's hearing instrument types and the cloud data models. Enums are mapped
 * case by case, and Bluetooth addresses, IDs and network addresses are reshaped into Base64 text.
 * An IHearingInstrument becomes a HearingInstrumentInfo through ToInfo, which ToHIDataModel and
 * ToCochlearPairingInfoModel turn into cloud models. ToInfo on HearingInstrumentDataModel goes the
 * other way for the fields the cloud model carries. Remote service requests, fine-tuning records,
 * packages and ADL data are mapped too, and a fine-tuning package is accepted only after both of
 * its authentication packages verify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using ReSound.XPlatform.Helpers;
using Model;

namespace Cloud
{
	public static class HearingInstrumentInfoExtensions
	{
		/// <summary>
		/// Returns null for null info. On a little-endian platform, address 0x0000112233445566
		/// gives bytes 66 55 44 33 22 11 00 00, and the resize keeps the first six, 66 55 44 33 22
		/// 11, before Base64 encoding. LastFittedID gets the value extracted by LastFittedIDUtility
		/// rather than the raw id.
		/// </summary>
		public static HearingInstrumentDataModel ToHIDataModel(this HearingInstrumentInfo info)
		{
			if (info == null)
				return null;

			// Note: BitConverter requires 8 bytes to convert to ulong.
			//       BLE.HI.BluetoothAddress returns ulong but uses the first 6 bytes for the BT address

			var returnObject = new HearingInstrumentDataModel();
			byte[] btAddrBytes = BitConverter.GetBytes(info.BluetoothAddress);
			Array.Resize(ref btAddrBytes, 6);
			returnObject.BTAddress = btAddrBytes.GetBase64StringFromBytes();
			returnObject.EarSide = info.EarSide.ToXEarSide();
			returnObject.HIID = info.HIID.GetBase64StringFromBytes();
			returnObject.LastFittedID = BLE.HI.LastFittedIDUtility.ExtractTimestampFromLastFittedID(info.LastFittedId);
			returnObject.FirmwareVersion = info.FirmwareVersion;
			returnObject.IsRFTEnabled = info.IsRFTEnabled;
			returnObject.IsRFUEnabled = info.IsRFUEnabled;

			return returnObject;
		}

		/// <summary>
		/// Maps only Left and Right. Any other Earside value, including Both, throws
		/// ArgumentOutOfRangeException, so info with EarSide Both cannot become a cloud model.
		/// </summary>
		public static ReSound.XPlatform.Common.EarSide ToXEarSide(this Earside side)
		{
			switch (side)
			{
				case Earside.Left:
					return ReSound.XPlatform.Common.EarSide.Left;
				case Earside.Right:
					return ReSound.XPlatform.Common.EarSide.Right;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Parses colon-separated hex octets, so "0A:1B:FF" becomes bytes 0x0A, 0x1B, 0xFF. Null
		/// returns null and an empty string returns an empty array. A part that is not hex makes
		/// byte.Parse throw FormatException, and a part above FF makes it throw OverflowException.
		/// </summary>
		private static byte[] ConvertNetworkAddrStringToByteArray(string networkAddrStr)
		{
			if (networkAddrStr == null)
                return null;
            if (networkAddrStr == "")
                return new byte[]{};
            
            return networkAddrStr.Split(':').Select(t => byte.Parse(t, NumberStyles.HexNumber)).ToArray();
		}

		/// <summary>
		/// Reuses ToHIDataModel for the shared fields, so EarSide Both throws here as well. Network
		/// addresses go from colon-hex text to bytes and then to Base64. The other address comes
		/// from the otherId argument, not from info.OtherNetworkAddress.
		/// </summary>
		public static CochlearPairingInfoModel ToCochlearPairingInfoModel(this HearingInstrumentInfo info, string deviceId, string otherId)
		{
			if (info == null)
				return null;

			var basic = info.ToHIDataModel();

			return new CochlearPairingInfoModel()
			{
				BTAddress = basic.BTAddress,
				DeviceID = deviceId,
				EarSide = basic.EarSide,
				HIID = basic.HIID,
				LastFittedID = basic.LastFittedID,
				LeaOwnID = info.NetworkAddress == null ? null : Convert.ToBase64String(ConvertNetworkAddrStringToByteArray(info.NetworkAddress)),
				LeaOtherID = otherId == null ? null : Convert.ToBase64String(ConvertNetworkAddrStringToByteArray(otherId)),
				ModelName = info.ModelName,
				SerialNumber = info.SerialNumber
			};
		}
	}

    public static class HearingInstrumentDataModelExtensions
    {
		/// <summary>
		/// Reverses the address handling of ToHIDataModel: the decoded six bytes are zero-padded to
		/// eight for BitConverter. On a little-endian platform, 66 55 44 33 22 11 reads back as
		/// 0x0000112233445566. Only address, ear side, HIID and firmware version are restored, and
		/// the other info fields keep their defaults.
		/// </summary>
		public static HearingInstrumentInfo ToInfo(this HearingInstrumentDataModel model)
		{
			if (model == null)
                return null;
            
            // Note: BitConverter requires 8 bytes to convert to ulong.
            //       Cloud version only has 6 bytes.
            var btBytes = model.BTAddress.GetBytesFromBase64EncodedString();
            Array.Resize(ref btBytes, 8);
            var ulongBtAddr = BitConverter.ToUInt64(btBytes, 0);

            var returnObject = new HearingInstrumentInfo
            {
                BluetoothAddress = ulongBtAddr,
                EarSide = model.EarSide.ToEarSide(),
                HIID = model.HIID.GetBytesFromBase64EncodedString(),
                FirmwareVersion = model.FirmwareVersion
            };

            return returnObject;
        }
    }

	public static class XEarsideExtensions
	{
		/// <summary>
		/// Unlike ToXEarSide, this maps Both as well. Any other value throws
		/// IndexOutOfRangeException.
		/// </summary>
		public static Earside ToEarSide(this ReSound.XPlatform.Common.EarSide side)
		{
			switch (side)
			{
				case ReSound.XPlatform.Common.EarSide.Left:
					return Earside.Left;
				case ReSound.XPlatform.Common.EarSide.Right:
					return Earside.Right;
				case ReSound.XPlatform.Common.EarSide.Both:
					return Earside.Both;
				default:
					throw new IndexOutOfRangeException();
			}
		}
	}

    public static class SubmittedRemoteServiceRequestModelExtensions
    {
        /// <summary>
        /// HiId and BTAddress come from the first listed instrument only. With an empty list both
        /// stay null.
        /// </summary>
        public static RSRResponseInfo ToRSRResponseInfo(this RemoteServiceRequestDataModel request)
        {
            if (request == null)
                return null;
            
            var hi0 = request.HearingInstruments.FirstOrDefault();

            return new RSRResponseInfo
            {
                Description = request.Description,
                AutoReplyMessage = request.AutoReplyMsg,
                DispenserMessage = request.DispenserMsg,
                Status = request.RSRStatus.ToRSRStatus(),
                Id = request.RSRID,
                ReceivedDate = request.ReceivedDate,
                HiId = hi0?.HIID,
                BTAddress = hi0?.BTAddress
            };
        }
    }

    public static class RemoteServiceRequestStatusExtensions
    {
        /// <summary>
        /// Maps each of the four cloud statuses. Any other value throws ArgumentOutOfRangeException
        /// naming the parameter.
        /// </summary>
        public static RSRStatus ToRSRStatus(this ReSound.XPlatform.CloudCommonData.RSRStatus status)
        {
            switch (status)
            {
                case ReSound.XPlatform.CloudCommonData.RSRStatus.RSRClosed:
                    return RSRStatus.Closed;
                case ReSound.XPlatform.CloudCommonData.RSRStatus.RSRFailed:
                    return RSRStatus.Failed;
                case ReSound.XPlatform.CloudCommonData.RSRStatus.RSRSent:
                    return RSRStatus.Sent;
                case ReSound.XPlatform.CloudCommonData.RSRStatus.RSRNotDefined:
                    return RSRStatus.Undefined;
                default:
                    throw new ArgumentOutOfRangeException(nameof(status), "Enum value not supported");
            }
        }
    }

    public static class HearingInstrumentExtensions
    {
        /// <summary>
        /// Copies identity fields from hi.Info and the RFT/RFU flags and LastFittedId from hi
        /// itself. DeviceName fills both ProductBLEID and DeviceName, and the source instrument is
        /// kept in Instrument. A side other than Left or Right throws in ToCloudEarSide.
        /// </summary>
        public static HearingInstrumentInfo ToInfo(this Model.IHearingInstrument hi)
        {
            var info = new HearingInstrumentInfo
            {
                BrandId = (int)hi.Info.ProductInfo.Brand,
                BluetoothAddress = hi.Info.BluetoothAddress,
                OtherNetworkAddress = hi.Info.OtherId,
                NetworkAddress = hi.Info.OwnId,
                ProductBLEID = hi.Info.DeviceName,
                DeviceName = hi.Info.DeviceName,
                FirmwareVersion = hi.Info.FirmwareRevision,
                HIID = hi.Info.HIID,
                EarSide = hi.Side.ToCloudEarSide(),
                IsRFTEnabled = hi.IsRFTEnabled,
                IsRFUEnabled = hi.IsRFUEnabled,
                ModelName = hi.Info.ModelNumber,
                SerialNumber = hi.Info.SerialNumber,
                LastFittedId = hi.LastFittedId,
                Instrument = hi
            };

            return info;
        }

        /// <summary>
        /// Chains the two conversions, so each call builds a fresh info snapshot and keeps the side
        /// exception of ToCloudEarSide.
        /// </summary>
        public static HearingInstrumentDataModel ToHIDataModel(this Model.IHearingInstrument hi)
        {
            return hi.ToInfo().ToHIDataModel();
        }

        public static Earside ToCloudEarSide(this HearingInstrumentSide side)
        {
            switch (side)
            {
                case HearingInstrumentSide.Left:
                    return Earside.Left;
                case HearingInstrumentSide.Right:
                    return Earside.Right;
                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }

    public static class AdlInfoExtensions
    {
        /// <summary>
        /// Encodes the ADL bytes as Base64 and adds a one-element instrument list built from hi.
        /// </summary>
        public static ADLDataModel ToADLDataModel(this ADLInfo info, Model.IHearingInstrument hi)
        {
            return new ADLDataModel()
            {
                ADLPackage = Convert.ToBase64String(info.ADLData),
                HearingInstruments = new List<HearingInstrumentDataModel>()
                {
                    hi.ToHIDataModel()
                }
            };
        }

        /// <summary>
        /// Serializes that model with Json.NET default settings.
        /// </summary>
        public static string ToCloudJSON(this ADLInfo info, Model.IHearingInstrument hi)
        {
            return JsonConvert.SerializeObject(info.ToADLDataModel(hi));
        }
    }

    public static class RemoteFineTuningDataModelExtensions
    {
        public static RFXInfo ToRFTInfo(this RemoteFineTuningDataModel model,
            HearingInstrumentInfo hiRight, HearingInstrumentInfo hiLeft)
        {
            // RFTStatus is a numeric cast from the cloud value, unlike ToCloudStatus, which maps
            // case by case. Note that hiRight comes before hiLeft in the parameters.
            return new RFXInfo(RFXType.RFT)
            {
                Description = model.Description,
                LastFittedID = model.LastFittedID,
                RFTID = model.RFTID,
                RFTStatus = (RFTStatus)model.RFTStatus,
                HiRight = hiRight,
                HiLeft = hiLeft,
                ReceivedDate = model.ReceivedDate,
                RSRId = model.RSRID
            };
        }
    }

    public static class RemoteFineTuningPackageDataExtensions
    {
        /// <summary>
        /// Decodes both authentication packages and verifies the initial one, then the final one,
        /// with the HSM helpers. Only if both pass is the payload deserialized and the package
        /// built; otherwise SecurityException is thrown. AuthenticationData holds the initial
        /// package, decoded again from the same Base64 text.
        /// </summary>
        public static RFXPackageInfo ToRFTPackageInfo(this RemoteFineTuningPackageData data)
        {
            byte[] initialAuthenticationPackageBytes =
                ConversionHelpers.GetBytesFromBase64EncodedString(data.RFTInitialAuthenticationPackage);
            byte[] finalAuthenticationPackageBytes =
                ConversionHelpers.GetBytesFromBase64EncodedString(data.RFTFinalAuthenticationPackage);

            // since the RFT download package is downloaded via HTTPS connection the integrity of the payload 
            // is already guaranteed. Therefore, only the authentication packages are verified.
            if (EncryptDecrptHelpers.VerifyRftInitialCommonPackageFromHsm(initialAuthenticationPackageBytes))
            {
                if (EncryptDecrptHelpers.VerifyRftFinalCommonPackageFromHsm(finalAuthenticationPackageBytes))
                {
                    var payloadBytes =
                        Serializer.Deserialize<byte[]>(data.PayLoadContent);

                    return new RFXPackageInfo
                    {
                        PayloadData = payloadBytes,
                        AuthenticationData =
                            ConversionHelpers.GetBytesFromBase64EncodedString(data.RFTInitialAuthenticationPackage),
                        HearingInstrumentID = ConversionHelpers.GetBytesFromBase64EncodedString(data.HearingInstrumentID),
                        CreationTime = data.CreationTime,
                        DataType = data.RftType.ToRfxPackageInfoType()
                    };
                }
            }
            throw new System.Security.SecurityException("The received package cannot be trusted");
        }
    }

    public static class Tmp
    {
        /// <summary>
        /// Maps each cloud package type to its app type; for example, AutomaticRFU becomes
        /// RFTUpdate and ManualRFTOnline becomes RFTSettings. Unknown values throw
        /// IndexOutOfRangeException.
        /// </summary>
        public static RfxPackageInfoType ToRfxPackageInfoType(this RemotePackageDataTypeRFT rftPackageType)
        {
            switch (rftPackageType)
            {
                case RemotePackageDataTypeRFT.Undefined:
                    return RfxPackageInfoType.Undefined;
                case RemotePackageDataTypeRFT.ManualRFTOfflineDispenser:
                    return RfxPackageInfoType.RFTDispenser;
                case RemotePackageDataTypeRFT.ManualRFTOfflineRestore:
                    return RfxPackageInfoType.RFTRestore;
                case RemotePackageDataTypeRFT.AutomaticRFU:
                    return RfxPackageInfoType.RFTUpdate;
                case RemotePackageDataTypeRFT.ManualRFTOnline:
                    return RfxPackageInfoType.RFTSettings;

                default:
                    throw new IndexOutOfRangeException();
            }
        }
    }

    public static class ArrayExtensions
    {
        /// <summary>
        /// The same array or two nulls compare equal, and null sorts before any array. Arrays of
        /// different length compare by length only, so {9} sorts before {1, 1}. Equal-length arrays
        /// compare byte by byte, so {1, 2} sorts before {1, 3}.
        /// </summary>
        public static int CompareTo(this byte[] array, byte[] other)
        {
            if (array == other) return 0;
            if (array == null) return -1;
            if (other == null) return 1;

            if (array.Length == other.Length)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    int comp = array[i].CompareTo(other[i]);
                    if (comp != 0) return comp;
                }
                return 0;
            }
            return array.Length.CompareTo(other.Length);
        }
    }

    public static class RftStatusExtensions
    {
        /// <summary>
        /// Maps each of the eight app statuses by name, with Undefined becoming NotDefined. Other
        /// values throw IndexOutOfRangeException.
        /// </summary>
        public static ReSound.XPlatform.CloudCommonData.RFTStatus ToCloudStatus(this RFTStatus status)
        {
            switch (status)
            {
                case RFTStatus.Undefined:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.NotDefined;
                case RFTStatus.AcceptedAndAppliedByApp:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.AcceptedAndAppliedByApp;
                case RFTStatus.DeletedByDispenser:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.DeletedByDispenser;
                case RFTStatus.DownloadedByApp:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.DownloadedByApp;
                case RFTStatus.Failed:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.Failed;
                case RFTStatus.RejectedByApp:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.RejectedByApp;
                case RFTStatus.SavedInCloud:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.SavedInCloud;
                case RFTStatus.SentToApp:
                    return ReSound.XPlatform.CloudCommonData.RFTStatus.SentToApp;
                default:
                    throw new IndexOutOfRangeException();
            }
        }

    }
}
