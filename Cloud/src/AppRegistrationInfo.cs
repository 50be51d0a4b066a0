/*
 * Tracks the hearing instruments of the hearing model's current hearing system and raises
 * HearingInstrumentConnected when either instrument's State changes to Connected. An instance is
 * built only by CreateAsync, which fetches the hearing model. Assigning the model subscribes to
 * CurrentHearingSystemChanged and takes the current system, whose setter moves PropertyChanged
 * subscriptions from the old left and right instruments to the new ones. Left and right are read
 * live from the current system on each access and converted to HearingInstrumentInfo snapshots and
 * cloud data models on demand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Common;
using Model;

namespace Cloud
{
    /// <summary>
    /// This class listens for changes to the hearing systems and keeps track of the
    /// hearing instruments of the current hearing system.
    /// </summary>
    public sealed class AppRegistrationInfo
    {
		private IHearingModel hearingModel;
		private IHearingSystem hearingSystem;

		private AppRegistrationInfo()
		{
		}

		/// <summary>
		/// The constructor is private, so this is the only way to get an instance. A null
		/// deviceInfo throws ArgumentNullException before any await. Assigning HearingModel hooks
		/// the model's system-change event and the current instruments' PropertyChanged.
		/// </summary>
		public static async Task<AppRegistrationInfo> CreateAsync(IDeviceInfo deviceInfo)
		{
			if (deviceInfo == null)
				throw new ArgumentNullException("deviceInfo");

			var registrationInfo = new AppRegistrationInfo();
			registrationInfo.DeviceInfo = deviceInfo;
			registrationInfo.HearingModel = await Singleton.Get<IHearingModel>();

			return registrationInfo;
		}

		public event EventHandler<HearingInstrumentConnectedEventArgs> HearingInstrumentConnected;

		public void OnHearingInstrumentConnected(IHearingInstrument instrument)
		{
			HearingInstrumentConnected.Raise(this, new HearingInstrumentConnectedEventArgs(instrument));
		}

		public IDeviceInfo DeviceInfo { get; private set; }

		/// <summary>
		/// Lazily yields left then right and skips a missing side, so it gives zero to two items,
		/// read from the current system at enumeration time. Unlike the Info properties, it still
		/// includes NotUsed instruments.
		/// </summary>
		public IEnumerable<IHearingInstrument> HearingInstruments
		{
			get
			{
				if (HILeft != null)
					yield return HILeft;

				if (HIRight != null)
					yield return HIRight;
			}
		}

		public IEnumerable<HearingInstrumentInfo> HearingInstrumentInfos
		{
			get
			{
				if (HILeftInfo != null)
					yield return HILeftInfo;

				if (HIRightInfo != null)
					yield return HIRightInfo;
			}
		}

		public bool HasConnectedHearingInstruments { get { return HILeftInfo != null || HIRightInfo != null; } }

		public IHearingInstrument HILeft { get { return HearingSystem?.HILeft; } }

		/// <summary>
		/// Null when there is no left instrument or its State is NotUsed. Otherwise ToInfo builds a
		/// new snapshot on every read, and HIRightInfo follows the same rule.
		/// </summary>
		public HearingInstrumentInfo HILeftInfo
		{
			get
			{
                if (HILeft?.State == HearingInstrumentState.NotUsed) return null;

                return HILeft?.ToInfo();
            }
		}

		public IHearingInstrument HIRight { get { return HearingSystem?.HIRight; } }

		public HearingInstrumentInfo HIRightInfo
		{
			get
			{
                if (HIRight?.State == HearingInstrumentState.NotUsed) return null;

                return HIRight?.ToInfo();
            }
		}

	    public ReSound.XPlatform.CloudCommonData.Models.HearingInstrumentDataModel HILeftModel => HILeftInfo?.ToHIDataModel();

	    public ReSound.XPlatform.CloudCommonData.Models.HearingInstrumentDataModel HIRightModel => HIRightInfo?.ToHIDataModel();

	    public bool IsInDemoMode
		{
			get
			{
				return HearingModel.DemoMode;
			}
		}

		private IHearingModel HearingModel
		{
			get { return hearingModel; }
			// Unsubscribes from the previous model before replacing it, so system changes on a
			// model no longer held cannot retarget this object. The current system then comes from
			// the new model, or is cleared when the model is null.
			set
			{
				if (HearingModel != null)
				{
					HearingModel.CurrentHearingSystemChanged -= CurrentHearingSystemChangedHandler;
				}
				hearingModel = value;
				HearingSystem = value?.CurrentHearingSystem;
				if (HearingModel != null)
				{
					HearingModel.CurrentHearingSystemChanged += CurrentHearingSystemChangedHandler;
				}
			}
		}

		private IHearingSystem HearingSystem
		{
			get { return hearingSystem; }
			// Detaches the handler from the old system's instruments before the swap, so an
			// instrument of a replaced system cannot raise HearingInstrumentConnected here. It
			// then attaches the handler to the new system's instruments.
			set
			{
				DeRegisterHI(HearingSystem?.HILeft);
				DeRegisterHI(HearingSystem?.HIRight);

				hearingSystem = value;

				RegisterHI(HearingSystem?.HILeft);
				RegisterHI(HearingSystem?.HIRight);
			}
		}

		private void DeRegisterHI(IHearingInstrument hi)
		{
			if (hi == null) return;
			hi.PropertyChanged -= HearingInstrument_PropertyChanged;
		}

		private void RegisterHI(IHearingInstrument hi)
		{
			if (hi == null) return;
			hi.PropertyChanged += HearingInstrument_PropertyChanged;
		}

		private void CurrentHearingSystemChangedHandler(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
		{
			HearingSystem = newHearingSystem;
		}

		/// <summary>
		/// Raises the event only when the changed property is State and its value is now Connected.
		/// Changes to other properties of a connected instrument are ignored.
		/// </summary>
		private void HearingInstrument_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var hi = sender as IHearingInstrument;
			if (hi.State == HearingInstrumentState.Connected && e.PropertyName == "State")
				OnHearingInstrumentConnected(hi);
		}
	}
	
    // This info is provided by HI's and can be used when registering that HI.
    public sealed class HearingInstrumentInfo
    {
        public ulong LastFittedId { get; set; }
        public string OtherNetworkAddress { get; set; }
        public string NetworkAddress { get; set; }
        public string ModelName { get; set; }
        public byte[] HIID { get; set; }
        /// <summary>
        /// BitConverter formats HIID as hyphen-separated hex pairs, so bytes 0x0A, 0xFF give
        /// "0A-FF". A null HIID returns an empty string instead.
        /// </summary>
        public string HIIDAsString
        {
            get

            {
                if (HIID != null)
                    return BitConverter.ToString(HIID);
                else
                    return "";
            }
        }
        public string FirmwareVersion { get; set; }
        public string DeviceName { get; set; }
        public int BrandId { get; set; }
        /// <summary>
        /// This is the same id used by the accessories for BLE connection
        /// </summary>
        public string ProductBLEID { get; set; }
        public string SerialNumber { get; set; }

        public ulong BluetoothAddress { get; set; }
        public Earside EarSide { get; set; }
        public bool IsRFUEnabled { get; set; }
        public bool IsRFTEnabled { get; set; }

        /// <summary>
        /// Json.NET skips this property, so the live instrument is not written with the snapshot.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Model.IHearingInstrument Instrument { get; set; }
    }
}
