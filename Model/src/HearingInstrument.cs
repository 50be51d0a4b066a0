using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Newtonsoft.Json;
using Nito.AsyncEx;
using BLE.HI;

namespace Model
{
	public class HearingInstrument : NotifyPropertyChangedBase, IHearingInstrument
	{
		private const string DefaultUUID = "";
		private const byte DefaultBatteryLevel = 10; // full range is 0-10

		private const HIBatteryChargerState DefaultBatteryChargerState = HIBatteryChargerState.NotCharging;

		private const HILLBondState DefaultLLBondState = HILLBondState.Unbonded;

		private const uint DefaultAvailableProgramsVersion = 0;

		private const UInt64 DefaultLastFittedId = 0;

		private const ProgramIndex DefaultSelectedProgramIndex = ProgramIndex.First;

		private const HIMixInState DefaultMixInState = HIMixInState.NoMixIn;

		private const bool DefaultIsStreamingAudio = false;

		private const bool DefaultSatisfyActivated = false;

		private const ushort DefaultSatisfyProgress = 32767; // full range is 0-32767

		private const bool DefaultGainInfoEnabled = true;

		private const HearingInstrumentMelody DefaultMelody = HearingInstrumentMelody.Idle;

		private const HearingInstrumentLed DefaultLed = HearingInstrumentLed.Idle;

		private const byte BatteryLevelThreshold = 5;
		private const byte ChargerBatteryLevelThreshold = 2;

		private string uuid = DefaultUUID;
	    /// <summary>The identifier for this hearing instrument.</summary>
	    [JsonProperty]
		public string UUID
		{
			get { return uuid; }
			internal set
			{
				if (value != uuid)
				{
					if (uuid != DefaultUUID)
						Reset();

					uuid = value;
					RaisePropertyChanged(() => UUID);
				}
			}
		}

	    /// <summary>Determines whether or not to suppress automatic UI updates triggered by device polling or other background activity.</summary>
        /// <remarks>Set to false by default.</remarks>
	    [JsonIgnore]
		public bool IsBatchUpdating
		{
			get { return isBatchUpdating; }
			set
			{
				if (value != isBatchUpdating)
				{
					isBatchUpdating = value;
					RaisePropertyChanged(nameof(IsBatchUpdating));
				}
			}
		}

		private bool isBatchUpdating;

		[JsonProperty] 
		internal bool IsSeeded
		{
			get { return isSeeded; }
			set { isSeeded = value; }
		}

		private bool isSeeded;

		[JsonProperty]
		internal string BimodallyPairedDeviceUUID { 
			get { return bimodallyPairedDeviceUUID; }
			set { bimodallyPairedDeviceUUID = value; }
		}
		private string bimodallyPairedDeviceUUID;

		[JsonProperty]
		internal string BimodallyPairedDeviceOwnId { 
			get { return bimodallyPairedDeviceOwnId; }
			set { bimodallyPairedDeviceOwnId = value; }
		}
		private string bimodallyPairedDeviceOwnId;

		private bool sideDetermined;

		private HearingInstrumentSide side;
		/// <summary>The position of this hearing instrument. Used to differentiate between the left and right instruments in a binaural pair.</summary>
		[JsonProperty]
		public HearingInstrumentSide Side
		{
			get { return side; }
			private set
			{
				sideDetermined = true;
				side = value;
			}
		}

		internal void RaiseDerivedPropertyChanged(string propertyName)
		{
			RaisePropertyChanged(propertyName);
		}

		internal bool RaisingDependentProperties = false;

		private string FormatSide()
		{
			return sideDetermined ? Side.ToString() : "Unknown";
		}

		[JsonIgnore]
		internal HearingSystem OwnerHS { get; set; }

	    /// <summary>Indicates the states of the current in either side of the hearing device pair running the mobile application.</summary>
	    /// <remarks>Connected, indicates that the state for this side is 'Connected', Connecting indicates that the state of this side is connecting.</remarks>
		[JsonIgnore]
		public HearingInstrumentState State
		{
			get { return state; }
			internal set
			{
				if (value != state)
				{
					
					// The RSSI average is cleared whenever a link is lost or a reconnect starts
					// from a non-idle state. Subscribers are then notified at once, so they see
					// the default reading instead of a stale average from the old link.
					if (((state != HearingInstrumentState.NotUsed && state != HearingInstrumentState.Paired) && value == HearingInstrumentState.Connecting) || 
						(state == HearingInstrumentState.Connected && value != HearingInstrumentState.Connected))
					{
						rssiMovingAverage.Reset();
						OnRSSIUpdated(RSSI);
					}

					if ((state == HearingInstrumentState.NotUsed || state == HearingInstrumentState.Paired) && value == HearingInstrumentState.Connecting)
					{
						// Reset only when leaving an idle state (NotUsed or Paired) for
						// Connecting. The progress starts just above zero, so a new connection
						// attempt shows as begun rather than idle. The fitting-change flag, the
						// program-change flag and each program's last known volumes are cleared so
						// that values from an earlier session don't carry over.
						connectingProgress = 0.001;
						fittingChanged = false;
						ongoingProgramChange = false;
						foreach (Program p in AllPrograms)
						{
							p.ResetLastKnownVolumes();
						}
					}

					state = value;
					RaisePropertyChanged(() => State);

					// The ConnectingProgress and IsDeviceConnected getters depend on state. Their
					// notifications are raised only after state is assigned, so listeners read the
					// new values. The flag lets listeners tell derived notifications apart from
					// direct changes.
					RaisingDependentProperties = true;
					RaisePropertyChanged(() => ConnectingProgress);
					RaisePropertyChanged(() => IsDeviceConnected);
					RaisingDependentProperties = false;
				}
			}
		}

	    /// <summary>Gets whether or not the current hearing instrument can be paired.</summary>
	    [JsonIgnore]
		public bool IsInUse { get { return State != HearingInstrumentState.NotUsed; } }

		private HearingInstrumentState state = HearingInstrumentState.NotUsed;

		private double connectingProgress = 0.0;
		/// <summary>Indicates how far along is the connection process.</summary>
		[JsonIgnore]
		public double ConnectingProgress
		{
			get
			{
				// connectingProgress only accepts values above 0 when the state is 'Connecting'. Otherwise, it's 0.
				return state == HearingInstrumentState.Connecting ? connectingProgress : (state == HearingInstrumentState.Connected ? 1.0 : 0.0);
			}
			internal set
			{
				if (value < 0.0)
					value = 0.0;
				else if (value > 1.0)
					value = 1.0;

				// Progress never moves backwards within a connection attempt. A lower value is
				// raised to the stored one, so 0.4 after 0.6 stays at 0.6.
				if (value < connectingProgress)
					value = connectingProgress;

				// The stored value is only updated while Connecting. In any other state the getter
				// ignores it and returns 0 or 1.
				if (state == HearingInstrumentState.Connecting)
				{
					connectingProgress = value;
					RaisePropertyChanged(() => ConnectingProgress);
				}

				// This event fires on every call, even when the state isn't Connecting and nothing
				// was stored.
				ConnectionProgressChanged?.Invoke(this);
			}
		}

	    /// <summary>Invokes changes to the ConnectingProgress property.</summary>
		public event ConnectionProgressChanged ConnectionProgressChanged;

	    /// <summary>Represents the strength measurement of the BLE connection signal.</summary>
	    /// <remarks>Computed as the simple moving average of incoming RSSI characteristic value updates.</remarks>
	    [JsonIgnore]
		public RSSIInfo RSSI
		{
			get
			{
				int movingAverage = rssiMovingAverage.Average;
				// An average of 0 means no sample has been added yet. SetRSSI clamps every sample
				// into the range -108 to -32, so a real average can never be 0.
				if (movingAverage == 0)//No value yet, return default or for demo mode some value
				{
					RSSIInfo rssiValue = RSSIInfo.Default();
					if (IsInDemoMode() && State == HearingInstrumentState.Connected)
					{
						// The demo units report the strongest clamped value while connected.
						rssiValue.CurrentValuedB = -32;
						rssiValue.MovingAveragedB = -32;
					}
					return rssiValue;
				}

				return new RSSIInfo(rssiMovingAverage.LatestValue, movingAverage);
			}
		}

		private readonly object SyncLock = new object();

		private MovingAverage rssiMovingAverage = new MovingAverage(4);

        /// <summary>Occurs when the RSSI value for BLE connection is changed.</summary>
		public event EventHandler<RSSIUpdatedEventArgs> RSSIUpdated
		{
			add
			{
				lock (SyncLock)
				{
					// The first subscriber starts from a fresh average and receives an immediate
					// reading, so it doesn't wait for the next device update.
					bool firstSubscriber = false;
					if (rssiUpdated == null)
					{
						rssiMovingAverage.Reset();
						firstSubscriber = true;
					}
					rssiUpdated += value;
					// The count is recomputed inside the lock, so concurrent add and remove calls
					// keep it consistent with the invocation list.
					RSSISubscriberCount = (uint)rssiUpdated.GetInvocationList().Length;
					if (firstSubscriber)
						OnRSSIUpdated(RSSI);
				}
			}
			remove
			{
				lock (SyncLock)
				{
					rssiUpdated -= value;
					// Removing the last handler leaves the delegate null, so the count falls back
					// to 0. The average is cleared so that a later first subscriber won't see
					// stale samples.
					RSSISubscriberCount = rssiUpdated == null ? 0 : (uint)rssiUpdated.GetInvocationList().Length;
					if (rssiUpdated == null)
						rssiMovingAverage.Reset();
				}
			}
		}

	    /// <summary>Invokes changes to the RSSI property.</summary>
		private event EventHandler<RSSIUpdatedEventArgs> rssiUpdated;

		private void OnRSSIUpdated(RSSIInfo rssiInfo)
		{
			var handler = rssiUpdated;
			if (handler != null)
				handler(this, new RSSIUpdatedEventArgs(rssiInfo));
		}

	    /// <summary>Obtains the raw RSSI value and the kalman value.</summary>
        /// <remarks>Internal use only.</remarks>
		internal void SetRSSI(int rssiValue)
		{
			int valueForKalman = rssiValue;
			// A raw 0 is treated as no signal and mapped to the floor. Values are clamped to
			// -108..-32: -120 becomes -108 and -20 becomes -32.
			if (rssiValue == 0 || rssiValue < -108)
				valueForKalman = -108;
			else
				if (rssiValue > -32)
					valueForKalman = -32;
			rssiMovingAverage.AddValue(valueForKalman);
			OnRSSIUpdated(RSSI);
		}

		private uint rssiSubscriberCount = 0;

		internal uint RSSISubscriberCount
		{
			get { return rssiSubscriberCount; }
			set
			{
				rssiSubscriberCount = value;
				OnRSSISubscriberCountChanged();
			}
		}

		internal event EventHandler RSSISubscriberCountChanged;

		private void OnRSSISubscriberCountChanged()
		{
			EventHandler handler = RSSISubscriberCountChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		[JsonIgnore]
		public AsyncLock LockObject { get; } = new AsyncLock();

	    /// <summary>Gets the hearing instrument information such as production information, product information, firmware information, fitting information and battery information.</summary>
	    [JsonProperty]
		public HearingInstrumentInfo Info
		{
			// Info is copied on both get and set, so callers can't change the stored instance. To
			// change a field, read a copy, change it and assign it back, as SetRechargeableStatus
			// does.
			get { return info.Clone(); }
			internal set
			{
				info = value.Clone();
				RaisePropertyChanged(() => Info);
			}
		}
		private HearingInstrumentInfo info = HearingInstrumentInfo.Default();

	    /// <summary>Gets the battery status of the hearing instrument device.</summary>
	    [JsonIgnore]
		public byte BatteryLevel
		{
			get { return batteryLevel; }
			internal set
			{
				batteryLevel = value;
				RaisePropertyChanged(() => BatteryLevel);
			}
		}
		private byte batteryLevel = DefaultBatteryLevel;

	    /// <summary>Determines whether or not the battery is low.</summary>
        /// <remarks>If BatteryLevel = 8, then the battery is not low. If BatteryLevel = 4, the battery is low.</remarks>
		[JsonIgnore]
		public bool IsBatteryLevelLow
		{
			// Rechargeable instruments are considered low only at 2 or below. Others are low at 5
			// or below, on the 0-10 scale.
			get { return (BatteryChargingSupported ? BatteryLevel <= ChargerBatteryLevelThreshold : BatteryLevel <= BatteryLevelThreshold); }
		}

	    /// <summary>Gets whether or not the battery of the hearing instrument device is rechargeable.</summary>
	    [JsonIgnore]
		public bool BatteryChargingSupported { get { return Info.ProductInfo.BatterySize == ProductInformationBatterySize.BAT45; } }

		/// <summary>Gets the current charging state of compatible HearingInstrument's battery</summary>
		/// <remarks>
		/// Connecting instruments (Bond state Done) to the mobile app allows charging state
		/// to be available for compatible (chargeable) instruments.</remarks>
		[JsonIgnore]
		public HIBatteryChargerState BatteryChargerState
		{
			get { return batteryChargerState; }
			internal set
			{
				if (batteryChargerState != value)
				{
					batteryChargerState = value;
					RaisePropertyChanged(() => BatteryChargerState);
				}
			}
		}
		private HIBatteryChargerState batteryChargerState = DefaultBatteryChargerState;
		/// <summary>Gets the current BLE link layer BondState of the Hearing Instrument</summary>
		/// <remarks>
		/// Specifies whether the HI is bonded to a remote device. When bonded the remote device is placed in the RA list (both on HI - RA list and on remote device - HI list) 
		/// which allows the HI and the remote device to connect without going through the discovery, key generation and key distribution procedures. 
		/// This makes the subsequent connections much shorter.
		/// </remarks>
		[JsonIgnore]
		public HILLBondState LLBondState
		{
			get { return bondState; }
			internal set
			{
				if (bondState != value)
				{
					bondState = value;
					RaisePropertyChanged(() => LLBondState);
				}
			}
		}
		private HILLBondState bondState = DefaultLLBondState;

		private void InitialisePrograms()
		{
			// The list order must match the numeric ProgramIndex values. GetProgramForIndex and
			// GetSelectedProgram index this list directly by casting the enum, and SanityCheck
			// requires exactly 11 entries.
			allPrograms = new List<Program>
			{
				new Program(Side, ProgramIndex.First, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.Second, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.Third, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.Fourth, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.NotUsed, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.AutoPhone, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.StreamerA, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.StreamerB, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.StreamerC, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.IPhone, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
				new Program(Side, ProgramIndex.BTB, DefaultUUID, DefaultAvailableProgramsVersion, ProgramCategory.NoDevice, ProgramInputMode.NoInputMode),
			};

			foreach (Program p in allPrograms)
				p.OwnerHI = this;
		}

		private void SetProgramPropertyChangedListeners()
		{
			foreach (Program p in allPrograms)
			{
				p.PropertyChanged += ProgramPropertyChanged;
			}
		}

		private void ProgramPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var program = sender as IProgram;

			if (e.PropertyName == PropertyUtility.GetPropertyName(() => program.IsFitted))
			{
				// Notifications for the aggregate lists are raised only when the BTB program
				// changes. BTB is last in the list, so this fires once per full pass over the
				// fitted or available flags.
				if (program.Index == ProgramIndex.BTB)
				{
					RaisePropertyChanged(() => FittedPrograms);
					RaisePropertyChanged(() => FittedAutoPrograms);
				}
			}
			else if (e.PropertyName == PropertyUtility.GetPropertyName(() => program.IsAvailable))
			{
				if (program.Index == ProgramIndex.BTB)
					RaisePropertyChanged(() => AvailablePrograms);
			}
		}

	    /// <summary>Gets all programs that correspond to the different fitting possibilities.</summary>
        /// <remarks>This includes fitted programs as well as not fitted.</remarks>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> AllPrograms { get { return allPrograms; } }
		[JsonProperty]
		private List<Program> allPrograms;

	    /// <summary>Gets all manual programs.</summary>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> ManualPrograms { get { return allPrograms.Where(p => p.IsManualProgram).ToList(); } }

	    /// <summary>Gets all streaming programs.</summary>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> StreamingPrograms { get { return allPrograms.Where(p => p.IsStreamingProgram).ToList(); } }

	    /// <summary>Gets all auto programs.</summary>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> AutoPrograms { get { return allPrograms.Where(p => p.IsAutoProgram).ToList(); } }

	    /// <summary>Gets all programs relate to standard features.</summary>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> StdFeaturesPrograms
		{
			get
			{
				List<IProgram> list = ManualPrograms.ToList();
				if (Info.ProductInfo.Platform == ProductInformationPlatform.Dooku1)
				{
					list.Add(GetProgramForIndex(ProgramIndex.AutoPhone));
					list.AddRange(StreamingPrograms);
				}
				return list;
			}
		}


	    /// <summary>Gets all programs that were fitted.</summary>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> FittedPrograms { get { return allPrograms.Where(p => p.IsFitted).ToList(); } }

	    /// <summary>Indicates the number of manual programs that did fit (not more than 4).</summary>
	    [JsonIgnore]
		public byte NbOfFittedManualPrograms { get { return (byte)ManualPrograms.Count(p => p.IsFitted); } }

	    /// <summary>Determines whether or not the last fitted manual program was an AutoDAI program.</summary>
	    [JsonIgnore]
		public bool HasAutoDAIManualProgram { get { return ManualPrograms.LastOrDefault(p => p.IsFitted)?.IsAutoDAIManualProgram ?? false; } }

	    /// <summary>Gets all programs that were fitted and were also auto programs.</summary>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> FittedAutoPrograms { get { return AutoPrograms.Where(p => p.IsFitted).ToList(); } }

	    /// <summary>Gets all program that were made available on the hearing instrument HMI.</summary>
	    [JsonIgnore]
		public IReadOnlyList<IProgram> AvailablePrograms { get { return allPrograms.Where(p => p.IsAvailable).ToList(); } }

		public void ApplyFittedPrograms(BitVector fittedPrograms)
		{
			// Bit i maps to the program at list position i. A vector with more than 11 flags would
			// run past the program list.
			for (int i = 0; i < fittedPrograms.FlagCount; i++)
			{
				var program = GetProgramForIndex((ProgramIndex)i) as Program;
				program.IsFitted = fittedPrograms[i];

				if (program.IsNonDaiManualProgram)
				{
					// On Dooku1 and later platforms, non-DAI manual programs are available exactly
					// when they are fitted.
					if (Info.ProductInfo.Platform >= ProductInformationPlatform.Dooku1)
					{
						program.IsAvailable = program.IsFitted;
					}
				}
			}
		}

		public void ApplyAvailablePrograms(BitVector availablePrograms)
		{
			// If bit 0 (P1) is clear, the vector is treated as the older protocol. Its bits can
			// only add availability and never clear a program that is already available.
			bool SigmaProtocol = !availablePrograms[0];
			for (int i = 0; i < availablePrograms.FlagCount; i++)
			{
				bool available = availablePrograms[i];
				var program = GetProgramForIndex((ProgramIndex)i) as Program;
				if (SigmaProtocol)
				{
					available = available || program.IsAvailable;
				}
				program.IsAvailable = available;
			}
		}
	    /// <summary>Determines whether or not there is an ongoing program change on the hearing instrument.</summary>
        /// <remarks>Used to inhibit programVolume_changed from glitching.</remarks>
	    [JsonIgnore]
		public bool OngoingProgramChange
		{
			get { return ongoingProgramChange; }
			internal set
			{
				// The counter tracks nested begin and end calls. The property notification is only
				// raised while the depth is 0 or 1, so nested changes don't notify repeatedly. The
				// initiated and completed events fire only when the boolean actually flips.
				ongoingProgramCounter += value ? 1 : -1;

				var initiated = !ongoingProgramChange && value;
				var completed = ongoingProgramChange && !value;
				ongoingProgramChange = value;

				if (initiated) ProgramChangeInitiated?.Invoke();
				if (completed) ProgramChangeCompleted?.Invoke();

				if (ongoingProgramCounter <= 1)
					RaisePropertyChanged(nameof(OngoingProgramChange));
			}
		}

		/// <summary>Transpires when program change is initiated.</summary>
		public event ProgramChangeInitiated ProgramChangeInitiated;
		/// <summary>Transpires when program change is complete.</summary>
		public event ProgramChangeCompleted ProgramChangeCompleted;

		private bool ongoingProgramChange = false;

		private int ongoingProgramCounter = 0;

	    /// <summary>Gets the program that is in use at the moment. Could be a streaming or fixed program.</summary>
	    [JsonProperty]
		public ProgramIndex SelectedProgramIndex
		{
			get { return selectedProgramIndex; }
			set
			{
				// Selecting a program that isn't available is silently ignored.
				if (GetProgramForIndex(value).IsAvailable)
				{
					// The device-connected flag only ever becomes true here. It is set when
					// switching to BTB, or in demo mode when switching to a streamer. It is
					// cleared only by the IsDeviceConnected setter or by Reset.
					isDeviceConnected = isDeviceConnected || (selectedProgramIndex != value && value == ProgramIndex.BTB);
					isDeviceConnected = (isDeviceConnected || ((selectedProgramIndex != value && (value == ProgramIndex.StreamerA || value == ProgramIndex.StreamerB || value == ProgramIndex.StreamerC)) && IsInDemoMode()));
					if (IsInDemoMode())
					{
						// In demo mode, the selected program's last known volumes and gain are
						// restored with no device behind them. Undefined volumes fall back to the
						// factory defaults. The change is bracketed by OngoingProgramChange so
						// listeners see a program change in progress.
						OngoingProgramChange = true;

						if (selectedProgramIndex != value)
						{
							selectedProgramIndex = value;
							RaisePropertyChanged(() => SelectedProgramIndex);
						}
						
						var program = GetSelectedProgram() as Program;

						microphoneVolume = program.LastKnownMicrophoneVolume;
						if (microphoneVolume.IsUndefined())
							microphoneVolume = defaultMicrophoneVolume;

						deviceVolume = program.LastKnownDeviceVolume;
						if (deviceVolume.IsUndefined())
							deviceVolume = defaultDeviceVolume;

						var lkgi = program.LastKnownGainInfo;
						gainInfo = (lkgi != null) ? lkgi.Clone() : null;

						OngoingProgramChange = false;
					}
					else
					{
						if (selectedProgramIndex != value)
						{
							selectedProgramIndex = value;
							RaisePropertyChanged(() => SelectedProgramIndex);
						}
					}
				}
			}
		}
	    /// <summary>Determines which program is currently selected on the hearing instrument.</summary>
        /// <remarks>Possible values are: P1, P2, P3, P4, NotUsed, AutoPhone, StreamerA, StreamerB, StreamerC, IPhone, BTB.</remarks>	 
		private ProgramIndex selectedProgramIndex = DefaultSelectedProgramIndex;

	    /// <summary>Gets the server padded timestamp (time in miliseconds for easier comparison) of the last available programs update or 0 if unknown.</summary>
	    [JsonProperty]
		public uint AvailableProgramsVersion
		{
			get { return availableProgramsVersion; }
			internal set
			{
				availableProgramsVersion = value;
				RaisePropertyChanged(() => AvailableProgramsVersion);
			}
		}
		private uint availableProgramsVersion = DefaultAvailableProgramsVersion;

		[JsonIgnore]
		internal bool FittingChanged
		{
			get { return fittingChanged; }
			set { fittingChanged = value; }
		}
		private bool fittingChanged = false;

	    /// <summary>Gets the last known instrument fitting ID.</summary>
	    [JsonProperty]
		public UInt64 LastFittedId
		{
			get { return lastFittedId; }
			set
			{
				lastFittedId = value;
				FittingChanged |= (State == HearingInstrumentState.Connecting); // Only care if we are connecting
				RaisePropertyChanged(() => LastFittedId);
			}
		}
		private UInt64 lastFittedId = DefaultLastFittedId;

		private Volume defaultMicrophoneVolume = Volume.Default();
	    /// <summary>Gets the factory default microphone volume.</summary>
        /// <remarks>This is only set when putting the hearing instrument in factory default mode with the G5 BLE scripting mode (dev only).</remarks>
	    [JsonProperty]
		public Volume DefaultMicrophoneVolume
		{
			get { return defaultMicrophoneVolume; }
			internal set
			{
				// The factory default is applied once: it must be the first non-default, unmuted
				// value received. It then fills in every program whose last unmuted attenuation is
				// still the placeholder default.
				if (defaultMicrophoneVolume == Volume.Default() && value != Volume.Default() && !value.Muted)
				{
					foreach (Program p in AllPrograms)
					{
						if (p.LastKnownUnmutedMicrophoneAttenuation == Volume.Default().CurrentVolume)
							p.LastKnownUnmutedMicrophoneAttenuation = value.CurrentVolume;
					}
				}
				defaultMicrophoneVolume = value;
				RaisePropertyChanged(() => DefaultMicrophoneVolume);
				RaisingDependentProperties = true;
				RaisePropertyChanged(() => MicrophoneVolume);
				RaisingDependentProperties = false;
			}
		}

		private Volume defaultDeviceVolume = Volume.Default();
	    /// <summary>Gets the factory default device volume.</summary>
        /// <remarks>This is only set when putting the hearing instrument in factory default mode with the G5 BLE scripting mode (dev only).</remarks>
	    [JsonProperty]
		public Volume DefaultDeviceVolume
		{
			get { return defaultDeviceVolume; }
			internal set
			{
				// The same one-time fill as for the microphone, applied to the device attenuation.
				if (defaultDeviceVolume == Volume.Default() && value != Volume.Default() && !value.Muted)
				{
					foreach (Program p in AllPrograms)
					{
						if (p.LastKnownUnmutedDeviceAttenuation == Volume.Default().CurrentVolume)
							p.LastKnownUnmutedDeviceAttenuation = value.CurrentVolume;
					}
				}

				defaultDeviceVolume = value;
				RaisePropertyChanged(() => DefaultDeviceVolume);
				RaisingDependentProperties = true;
				RaisePropertyChanged(() => DeviceVolume);
				RaisingDependentProperties = false;
			}
		}

		private Volume microphoneVolume = Volume.Default();

	    /// <summary>Gets or sets the microphone volume.</summary>
		[JsonIgnore]
		public Volume MicrophoneVolume
		{
			get
			{
				// Volume is copied when assigned, so changing it here leaves the stored value
				// unchanged. A muted reading is shown with the program's last unmuted level
				// instead.
				Volume volume = microphoneVolume;
				// Microphones don't have muting on this side, but the setMuteDevice command uses the microphone mute flag to mute the telecoil output, so here we unmute the mic.
				if (microphoneVolume.Muted)
				{
					var program = GetSelectedProgram() as Program;
					volume.CurrentVolume = program.LastKnownUnmutedMicrophoneAttenuation;
				}
				return volume;
			}
			set
			{
				var program = GetSelectedProgram() as Program;
				program.LastKnownMicrophoneVolume = value;
				if (!value.Muted)
					program.LastKnownUnmutedMicrophoneAttenuation = value.CurrentVolume;
				microphoneVolume = value;
				RaisePropertyChanged(() => MicrophoneVolume);
			}
		}

		internal void SetMicrophoneVolumeForProgram(ProgramIndex programIndex, Volume volume)
		{
			// Undefined means the currently selected program.
			if (programIndex == ProgramIndex.Undefined) programIndex = SelectedProgramIndex;
			var program = GetProgramForIndex(programIndex) as Program;
			program.LastKnownMicrophoneVolume = volume;
			if (!volume.Muted)
				program.LastKnownUnmutedMicrophoneAttenuation = volume.CurrentVolume;
			// The current microphone volume is overwritten even when programIndex isn't the
			// selected program.
			microphoneVolume = volume;

			RaisePropertyChanged(() => MicrophoneVolume);
		}

		private Volume deviceVolume = Volume.Default();

	    /// <summary>Gets or sets the device volume.</summary>
		[JsonIgnore]
		public Volume DeviceVolume
		{
			get
			{
				Volume volume = deviceVolume;
				// Device volume (device output) doesn't have muting on this side, but the setMuteDevice command uses the device mute flag to mute the device output, so here we unmute it.
				if (deviceVolume.Muted)
				{
					var program = GetSelectedProgram() as Program;
					volume.CurrentVolume = program.LastKnownUnmutedDeviceAttenuation;
				}
				return volume;
			}
			set
			{
				SetDeviceVolume(value);
			}
		}

		private void SetDeviceVolume(Volume value, bool fromOtherSide = false)
		{
			var selectedProgram = GetSelectedProgram() as Program;
			selectedProgram.LastKnownDeviceVolume = value;
			if (!value.Muted)
				selectedProgram.LastKnownUnmutedDeviceAttenuation = value.CurrentVolume;
			deviceVolume = value;

			// The fromOtherSide flag stops the mirror from bouncing back. The other side calls
			// SetDeviceVolume with true, which skips this forwarding.
			if (OwnerHS != null && !fromOtherSide)
				HandleTSGDeviceVolume(selectedProgram, deviceVolume);

			RaisePropertyChanged(() => DeviceVolume);
		}

		private void HandleTSGDeviceVolume(IProgram selectedProgram, Volume deviceVolume)
		{
			// The volume is mirrored to the other instrument only on D1 units. The other side must
			// be connected and on the same program, and its copy of that program must have TSG
			// disabled.
			if (selectedProgram.TSGEnabled && Info.IsD1 && OtherSide != null)
			{
				if (OtherSide?.State == HearingInstrumentState.Connected)
				{
					var otherSelectedProgram = OtherSide.GetSelectedProgram();
					if (selectedProgram.Index == otherSelectedProgram.Index && !otherSelectedProgram.TSGEnabled)
					{
						OtherSide.SetDeviceVolume(deviceVolume, true);
					}
				}
			}
		}
		/// <summary>
		/// This requires OwnerHS to be set. Callers check it before using this property.
		/// </summary>
		private HearingInstrument OtherSide => (Side == HearingInstrumentSide.Left ? OwnerHS.HIRight : OwnerHS.HILeft) as HearingInstrument;

		internal void SetDeviceVolumeForProgram(ProgramIndex programIndex, Volume volume)
		{
			var program = GetProgramForIndex(programIndex) as Program;
			program.LastKnownDeviceVolume = volume;
			if (!volume.Muted)
				program.LastKnownUnmutedDeviceAttenuation = volume.CurrentVolume;
			// Like the microphone variant, this overwrites the current device volume whatever
			// program is selected.
			deviceVolume = volume;

			RaisePropertyChanged(() => DeviceVolume);
		}

	    /// <summary>Indicates whether or not the currently selected program has a device library.</summary>
		[JsonIgnore]
		public bool HasDevice
		{
			get { return GetSelectedProgram().HasDevice; }
		}

	    /// <summary>Determines whether or not there is a connected device on the hearing instrument.</summary>
		[JsonIgnore]
		public bool IsDeviceConnected
		{
			get
			{
				if (State != HearingInstrumentState.Connected)
					return false;
				// Streaming while iPhone audio is mixed in counts as connected. Any other mix-in
				// counts as not connected.
				if (MixInState == HIMixInState.IPhoneMixIn && GetSelectedProgram().Category == ProgramCategory.DeviceStreamer) 
					return true;
				if (MixInState != HIMixInState.NoMixIn)
					return false;

				switch (GetSelectedProgram().Category)
				{
					case ProgramCategory.NoDevice:
						// Adaptive directionality, Clear Voice are advanced features, but they are 'no device' programs, so they need to be handled:
						return (Info.IsD1) ? GetSelectedProgram().TSGEnabled : false;

					case ProgramCategory.DeviceTelecoil:
					case ProgramCategory.DeviceAudioInput:
						return true;

					case ProgramCategory.DeviceStreamer:
						return isDeviceConnected; // Set depending upon other programs set previously for P1-P4, A, B, C.
				}
				// This works for P1-P4 programs:
				return (Info.IsD1) ? GetSelectedProgram().TSGEnabled : false;
			}
			internal set
			{
				isDeviceConnected = value;
				RaisePropertyChanged(() => IsDeviceConnected);
			}
		}
		private bool isDeviceConnected = false;

	    /// <summary>Indicates whether or not MixIn is supported.</summary>
		[JsonIgnore]
		public bool MixInSupported { get { return Info.IsD1; } }

	    /// <summary>Gets the current streamer audio state.</summary>
		[JsonIgnore]
		public HIMixInState MixInState
		{
			get { return mixInState; }
			set
			{
				if (mixInState != value)
				{
					mixInState = value;
					RaisePropertyChanged(() => MixInState);
					RaisingDependentProperties = true;
					RaisePropertyChanged(() => HasDevice);
					RaisePropertyChanged(() => IsDeviceConnected);
					RaisePropertyChanged(() => IsStreamingAudio);
					RaisingDependentProperties = false;
				}
			}
		}
		private HIMixInState mixInState = DefaultMixInState;

		private bool isStreamingAudio = DefaultIsStreamingAudio;

	    /// <summary>Gets whether or not the audio is being streamed.</summary>
		[JsonIgnore]
		public bool IsStreamingAudio
		{
			get
			{
				// Demo units and non-D1 units derive streaming from the selected program and the
				// mix-in state. Only D1 outside demo mode uses the stored flag.
				if (IsInDemoMode() || (!Info.IsD1))
				{
					var program = GetSelectedProgram() as Program;
					return program.IsStreamingProgram || (program.IsAutoProgram && (program.Index != ProgramIndex.AutoPhone)) || MixInState != HIMixInState.NoMixIn;
				}

				return isStreamingAudio;
			}
			set
			{
				if (isStreamingAudio != value)
				{
					isStreamingAudio = value;
					RaisePropertyChanged(() => IsStreamingAudio);
				}
			}
		}

		private bool isRemoteControlPaired;

	    /// <summary>Gets whether or not the hearing device has remote control pairing enabled.</summary>
	    [JsonProperty]
		public bool IsRemoteControlPaired
		{
			get { return isRemoteControlPaired; }
			internal set
			{
				isRemoteControlPaired = value;
				RaisePropertyChanged(() => IsRemoteControlPaired);
			}
		}

		private bool isBTBPaired;
	    /// <summary>Gets whether or not the hearing device has BTB pairing enabled.</summary>
	    [JsonProperty]
		public bool IsBTBPaired
		{
			get { return isBTBPaired; }
			internal set
			{
				isBTBPaired = value;
				RaisePropertyChanged(() => IsBTBPaired);
			}
		}

		private bool satisfyActivated = DefaultSatisfyActivated;
	    /// <summary>Gets whether or satisfy is currently activated.</summary>
	    [JsonProperty]
		public bool SatisfyActivated
		{
			get { return satisfyActivated; }
			internal set
			{
				satisfyActivated = value;
				 RaisePropertyChanged(() => SatisfyActivated);
				 RaisePropertyChanged(() =>  OngoingSatisfy);
			}
		}

		private ushort satisfyProgress = DefaultSatisfyProgress;

	    /// <summary>Gets the satisfy progress value.</summary>
	    [JsonProperty]
		public ushort SatisfyProgress
		{
			get { return satisfyProgress; }
			internal set
			{
				satisfyProgress = value;
				RaisePropertyChanged(() => SatisfyProgress);
				RaisePropertyChanged(() => OngoingSatisfy);
			}
		}

	    /// <summary>Gets whether or not the satisfy sound is currently ongoing (activated and the progress not complete).</summary>
		[JsonIgnore]
		public bool OngoingSatisfy { get { return SatisfyActivated && SatisfyProgress < DefaultSatisfyProgress; } }

		private bool gainInfoEnabled = DefaultGainInfoEnabled;
	    /// <summary>Determines whether or not the global volume control is enabled.</summary>
	    [JsonProperty]
		public bool GainInfoEnabled
		{
			get { return gainInfoEnabled; }
			internal set
			{
				gainInfoEnabled = value;
				RaisePropertyChanged(() => GainInfoEnabled);
			}
		}


		private GainInfo gainInfo = null;

		private GainInfo GainInfoDefault()
		{
			return Model.GainInfo.Default(info);
		}

		internal bool OngoingGainInfoAlignment = false;

		private bool suppressGainInfoMelody = false;

	    /// <summary>Gets or sets a GainInfo object that abstracts the volume control and exposes APIs for getting and setting volume.</summary>
		[JsonIgnore]
		public GainInfo GainInfo
		{
			// Reads return a copy. Before any value is set, they return a default built from the
			// current Info.
			get { return gainInfo != null ? gainInfo.Clone() : GainInfoDefault(); }
			set
			{
				if (value.CrossoverFrequencySelectorsSupported) // P6 platform
				{
					if (value.CrossoverFrequencyLowSelector == GainInfo.CrossoverFrequencySelectorType.Off
						&& value.CrossoverFrequencyHighSelector == GainInfo.CrossoverFrequencySelectorType.Freq250Hz)
					{
						// App does not 'default' the crossoverFrequencySelector, so ensure we set it to something
						// other than P4 program value when Emroconn does not send crossoverfrequency data
						value.CrossoverFrequencyLowSelector = GainInfo.CrossoverFrequencySelectorType.Freq1000Hz;
						value.CrossoverFrequencyHighSelector = GainInfo.CrossoverFrequencySelectorType.Freq3000Hz;
					}
				}
				if (!OngoingSatisfy)
				{
					var program = GetSelectedProgram() as Program;
					program.LastKnownGainInfo = value.Clone();
					// This is compared against the previously stored value. It must be evaluated
					// before gainInfo is overwritten below.
					var changed = value != GainInfo && !suppressGainInfoMelody;

					gainInfo = value.Clone();

					if (changed)
						Melody = HearingInstrumentMelody.VolumeChange;
				}
				else
				{
					// While satisfy is running, most updates are dropped. A value is accepted only
					// when it switches between the P4/P5 family and the P6/D1 family. It is then
					// stored without updating the program's last known gain and without playing a
					// melody.
					if ((GainInfo.IsP4P5 && (value.IsP6 || value.IsD1))
						|| ((GainInfo.IsP6 || GainInfo.IsD1) && value.IsP4P5)) // app is programmed in satisfy mode and the program type is the opposite from the current one
					{
						gainInfo = value.Clone();
					}
				}

				RaisePropertyChanged(() => GainInfo);
			}
		}

	    /// <summary>Allows the developer to set a GainInfo object and specify just what type of melody gets played.</summary>
	    /// <param name="gainInfoParam">The GainInfo object that is to be set.</param>
	    /// <param name="playMelody">Whether or not to play any melodies when executing this method.</param>
		public void SetGainInfo(GainInfo gainInfoParam, bool playMelody = true)
		{
			// Suppression is restored afterwards. If the GainInfo setter throws, the flag stays
			// set until the next call or a Reset.
			suppressGainInfoMelody = !playMelody;
			GainInfo = gainInfoParam;
			suppressGainInfoMelody = false;
		}


		private HearingInstrumentMelody melody = DefaultMelody;
	    /// <summary>Determines what type of melody or tone the hearing instrument will play.</summary>
	    [JsonIgnore]
		public HearingInstrumentMelody Melody
		{
			get { return melody; }
			set
			{
				melody = value;
				// The demo flow relies on this event to react to the low-battery melody.
				if (melody == HearingInstrumentMelody.LowBatteryWarning)
				{
					OnBatteryLowMelodyPlayed();
				}
				RaisePropertyChanged(() => Melody);
			}
		}
		/// <summary>Indicates if batterylow melody is played. Only used for Demo mode</summary>
		public event BatteryLowMelodyPlayed BatteryLowMelodyPlayed;

		public void OnBatteryLowMelodyPlayed()
		{
			BatteryLowMelodyPlayed?.Invoke();
		}

		private HearingInstrumentLed led = DefaultLed;

	    /// <summary>Gets the LED state.</summary>
	    [JsonIgnore]
		public HearingInstrumentLed Led
		{
			get { return led; }
			set
			{
				led = value;
				RaisePropertyChanged(() => Led);
			}
		}

		private bool isRFTEnabled = false;
	    /// <summary>Indicates if remote fine tuning is currently enabled on the hearing device.</summary>
	    [JsonProperty]
		public bool IsRFTEnabled
		{
			get { return isRFTEnabled; }
			internal set
			{
				isRFTEnabled = value;
				RaisePropertyChanged(() => IsRFTEnabled);
			}
		}
		private bool isRFUEnabled = false;
	    /// <summary>Indicates if remote fine tuning (read our the device history record) is currently enabled on the hearing device.</summary>
	    [JsonProperty]
		public bool IsRFUEnabled
		{
			get { return isRFUEnabled; }
			internal set
			{
				isRFUEnabled = value;
				RaisePropertyChanged(() => IsRFUEnabled);
			}
		}

		private bool gettingDeviceHistoryRecord = false;

	    /// <summary>Determines whether or not the device history record is being retrieved.</summary>
	    [JsonIgnore]
		public bool GettingDeviceHistoryRecord
		{
			get { return gettingDeviceHistoryRecord; }
			internal set
			{
				gettingDeviceHistoryRecord = value;
				RaisePropertyChanged(() => GettingDeviceHistoryRecord);
			}
		}

		private bool applyingRemoteFineTuningPackage = false;

	    /// <summary>Determines whether or not the hearing device is in the midst of applying the RFT (Remote Fine Tuning) package.</summary>
	    [JsonIgnore]
		public bool ApplyingRemoteFineTuningPackage
		{
			get { return applyingRemoteFineTuningPackage; }
			internal set
			{
				applyingRemoteFineTuningPackage = value;
				RaisePropertyChanged(() => ApplyingRemoteFineTuningPackage);
			}
		}

		private Place lastKnownLocation;
		/// <summary>Gets the last known GPS location place.</summary>
		[JsonProperty]
		public Place LastKnownLocation
		{
			get { return lastKnownLocation; }
			set
			{
				lastKnownLocation = value;
				RaisePropertyChanged(() => LastKnownLocation);
			}
		}

		public HearingInstrument(HearingInstrumentSide side)
		{
			// Side is set again through the property, which sets the flag too. The side must be
			// known before InitialisePrograms passes it to each program.
			sideDetermined = true;
			Side = side;
			lastKnownLocation = Place.Default();
			InitialisePrograms();
			SetProgramPropertyChangedListeners();
		}

		/// <summary>
		/// Json.NET fills allPrograms after this constructor runs. Wiring owners and listeners
		/// therefore happens in OnDeserialized, not here.
		/// </summary>
		[JsonConstructor]
		public HearingInstrument()
		{
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext streamingContext)
		{
            // Owners must be set before StdFeaturesPrograms is read. That property reads Info and
            // looks up programs by index.
            foreach (Program p in allPrograms)
                p.OwnerHI = this;

			foreach (Program p in StdFeaturesPrograms)
				p.InitialiseFeatureDescriptors();

			SetProgramPropertyChangedListeners();
		}

		public bool SanityCheck()
		{
			if (string.IsNullOrEmpty(uuid)) return false;
			if (!info.SanityCheck()) return false;

			// The count must match the 11 entries created in InitialisePrograms, because programs
			// are looked up by enum position.
			if (allPrograms == null || allPrograms.Count != 11) return false;
			foreach (var program in allPrograms)
				if (!program.SanityCheck()) return false;

			if (FittedPrograms.Count == 0 || AvailablePrograms.Count == 0) return false;

			// A zero or muted factory default means the defaults were never received, so the
			// stored data is rejected.
			if ((defaultMicrophoneVolume.CurrentVolume == 0) || defaultMicrophoneVolume.Muted
			  || (defaultDeviceVolume.CurrentVolume == 0) || defaultDeviceVolume.Muted) return false;

			if (satisfyProgress > DefaultSatisfyProgress) return false;

			return true;
		}

		internal bool IsInDemoMode() { return (UUID == "12345678-1234-1234-1234-000000000000" || UUID == "12345678-1234-1234-1234-111111111111"); }

		/// <summary>Resets all of the current attributes and returns them to their default values. Also raises a State property change if the hearing instrument was in use.</summary>
		/// <remarks>Should be called whenever HearingInstrument.UUID is set to null.</remarks>
		internal void Reset()
		{
			uuid = DefaultUUID;
			isSeeded = false;
			bimodallyPairedDeviceUUID = null;
			bimodallyPairedDeviceOwnId = null;
			// This must be read before state is cleared, because IsInUse is derived from it.
			var found = IsInUse;
			state = HearingInstrumentState.NotUsed;
			info = HearingInstrumentInfo.Default();
			batteryLevel = DefaultBatteryLevel;
			batteryChargerState = DefaultBatteryChargerState;
			bondState = DefaultLLBondState;
			availableProgramsVersion = DefaultAvailableProgramsVersion;
			lastFittedId = DefaultLastFittedId;
			selectedProgramIndex = DefaultSelectedProgramIndex;
			defaultMicrophoneVolume = Volume.Default();
			defaultDeviceVolume = Volume.Default();
			microphoneVolume = Volume.Default();
			deviceVolume = Volume.Default();
			isDeviceConnected = false;
			mixInState = DefaultMixInState;
			isStreamingAudio = DefaultIsStreamingAudio;
			isRemoteControlPaired = false;
			isBTBPaired = false;
			satisfyActivated = DefaultSatisfyActivated;
			satisfyProgress = DefaultSatisfyProgress;
			gainInfoEnabled = DefaultGainInfoEnabled;
			gainInfo = null;
			melody = DefaultMelody;
			led = DefaultLed;
			isRFTEnabled = false;
			isRFUEnabled = false;
			lastKnownLocation = Place.Default();

			rssiMovingAverage.Reset();
			ongoingProgramChange = false;
			suppressGainInfoMelody = false;
			OngoingGainInfoAlignment = false;

			// Fields are assigned directly, so no per-property notifications fire. Only State is
			// raised, and only if the instrument had been in use.
			RaisingDependentProperties = false;

			gettingDeviceHistoryRecord = false;
			applyingRemoteFineTuningPackage = false;

			// Programs are reset in place rather than recreated, so their owner links and change
			// listeners stay attached.
			foreach (Program p in allPrograms)
			{
				p.Reset();
			}

			if (found)
				RaisePropertyChanged(() => State);
		}

	    public IProgram GetProgramForIndex(ProgramIndex programIndex) { return allPrograms[(byte) programIndex]; }

	    /// <summary>Retrieves the currently selected program.</summary>
	    /// <returns>The IProgram object that corresponds to a hearing instrument's current program.</returns>
	    public IProgram GetSelectedProgram() { return allPrograms[(byte) SelectedProgramIndex]; }

	    /// <summary>Determines if the selected program is at fitted values. Fitted values are what the hearing instrument had when it was originally paired.</summary>
	    /// <remarks>Advanced features are not applicable.</remarks>
	    /// <returns>Boolean indicating whether or not the program is at fitted values.</returns>
	    public bool IsSelectedProgramAtFittedValues()
	    {
			if (GainInfo != GainInfoDefault())
				return false;

		    var program = GetSelectedProgram() as Program;
		    return !program.AnyChangedFeatures();
	    }

	    /// <summary>Resets the selected program values to what they were when the hearing instrument was originally paired.</summary>
	    /// <remarks>Optionally plays a melody.</remarks>
	    /// <returns>Void.</returns>
		public void ResetSelectedProgramToFittedValues(bool playMelody = true)
		{
			if (State == HearingInstrumentState.Connected)
			{
				bool resetAdvancedFeatures = false;
				var gainInfoDefault = GainInfoDefault();
				if (GainInfo != gainInfoDefault)
				{
					SetGainInfo(gainInfoDefault, false);
					resetAdvancedFeatures = true;
				}

				var program = GetSelectedProgram() as Program;
				if (program.AnyChangedSoundEnhancerFeatures())
				{
					program.ResetSoundEnhancerFeatures(false);
					resetAdvancedFeatures = true;
				}
				if (program.AnyChangedTinnitusManagerFeatures())
				{
					program.ResetTinnitusManagerFeatures(false);
					resetAdvancedFeatures = true;
				}

				if (resetAdvancedFeatures & playMelody)
					Melody = HearingInstrumentMelody.VolumeChange;
			}
		}

	    public uint[] GetNativeEnvironmentIdsArray()
	    {
		    // The layout is P1-P4 at slots 0-3, then AutoPhone, StreamerA and BTB at slots 4-6.
		    // The loop relies on P1..P4 having enum values 0..3.
		    uint[] nativeEnvIds = new uint[7];
		    for (int idx = (int) ProgramIndex.First; idx <= (int) ProgramIndex.Fourth; idx++)
		    {
			    nativeEnvIds[idx] = allPrograms[idx].NativeEnvironmentId;
		    }
		    nativeEnvIds[4] =
			    GetProgramForIndex(ProgramIndex.AutoPhone).NativeEnvironmentId;
		    nativeEnvIds[5] =
			    GetProgramForIndex(ProgramIndex.StreamerA).NativeEnvironmentId;
		    nativeEnvIds[6] = GetProgramForIndex(ProgramIndex.BTB).NativeEnvironmentId;
		    return nativeEnvIds;
	    }

		public byte[] GetAllStdFeaturesArray()
	    {
		    // The feature count is taken from P1 and assumed to be the same for every program.
		    // With 9 features the array covers P1 through StreamerC, otherwise P1-P4 only. Each
		    // program occupies the block at index × count; for example, P2 with 9 features starts
		    // at offset 9.
		    Program program = AllPrograms[0] as Program;
		    byte nbOfFeatures = (program.StandardFeatures).NbOfStandardFeatures;
		    int programCount = 0;
			if (nbOfFeatures == 9)
				programCount = (byte) ProgramIndex.StreamerC + 1;
			else
				programCount = (byte) ProgramIndex.Fourth + 1;
		    byte[] finalArray = new byte[programCount * nbOfFeatures];
		    foreach (Program pvm in AllPrograms)
		    {
			    if ((byte) pvm.Index < programCount)
			    {
				    var standardFeatures = pvm.StandardFeatures;
				    // A program with no features contributes a default block, so the array length
				    // stays fixed.
				    if (standardFeatures == null)
					    standardFeatures = StandardFeatures.Default(nbOfFeatures);
				    var arrayForProgram = standardFeatures.StandardFeaturesBLE.StandardFeaturesArray;
				    Array.Copy(arrayForProgram, 0, finalArray, ((byte) pvm.Index)*nbOfFeatures, nbOfFeatures);
			    }
		    }
		    return finalArray;
	    }

		/// <summary>Updates the hearing instrument with the state.</summary>
		/// <remarks>If demo mode, set the state to the desired state.</remarks>
		public void SetState(HearingInstrumentState stateParam) { if (IsInDemoMode()) State = stateParam; }

		/// <summary>Updates the hearing instrument with the connecting progress.</summary>
		/// <remarks>If demo mode, set the connecting progress to the desired double.</remarks>
		public void SetConnectingProgress(double progress) { if (IsInDemoMode()) ConnectingProgress = progress; }

		/// <summary>Updates the hearing instrument with the battery level.</summary>
		/// <remarks>If demo mode, set the state to the desired battery level (0-10).</remarks>
		public void SetBatteryLevel(byte batteryLevelParam) { if (IsInDemoMode()) BatteryLevel = batteryLevelParam; }

		/// <summary>Updates the hearing instrument with the battery charging state.</summary>
		/// <remarks>If demo mode, set the state to the desired enumerated battery charging state.</remarks>
		public void SetBatteryChargerState(HIBatteryChargerState batteryChargerStateParam) { if (IsInDemoMode()) BatteryChargerState = batteryChargerStateParam; }

		/// <summary>Updates the hearing instrument with a device connected flag.</summary>
		/// <remarks>If demo mode, set the state to true or false.</remarks>
		public void SetIsDeviceConnected(bool isDeviceConnectedParam) { if (IsInDemoMode()) IsDeviceConnected = isDeviceConnectedParam; }

		/// <summary>Updates the hearing instrument with mix in state.</summary>
		/// <remarks>If demo mode, set the state to the desired enumerated mix in type.</remarks>
		public void SetMixInState(HIMixInState mixInStateParam)
		{
			if (IsInDemoMode()) 
				MixInState = mixInStateParam;
		}

		/// <summary>Updates the hearing instrument with remote control pairing state.</summary>
		/// <remarks>If demo mode, set the state to the desired boolean.</remarks>
		public void SetIsRemoteControlPaired(bool isRemoteControlPairedParam) { if (IsInDemoMode()) IsRemoteControlPaired = isRemoteControlPairedParam; }

		/// <summary>Updates the hearing instrument with BTB pairing state.</summary>
		/// <remarks>If demo mode, set the state to the desired boolean.</remarks>
		public void SetIsBTBPaired(bool isBTBPairedParam)
		{
			if (IsInDemoMode())
				IsBTBPaired = isBTBPairedParam;
		}

		/// <summary>Updates the hearing instrument to set whether or not its battery is rechargeable.</summary>
		/// <remarks>If demo mode, set the state to the true for rechargeable (Dooku) or false for not (Kimera)</remarks>
		public void SetRechargeableStatus(bool isRechargeableParam) {
            if (IsInDemoMode()) { 
                var hii = Info;
                // In demo mode the device name is what makes the unit rechargeable or not.
                // BatteryChargingSupported reads the battery size from ProductInfo.
                hii.DeviceName = isRechargeableParam ? "RS.D1.Top.BeBTE45DWHO.0.0" : "RS.P6.Top.BeBTE13DWHO.0.0";
				Info = hii;
			}
		}

		/// <summary>Updates the hearing instrument with satisfy state.</summary>
		/// <remarks>If demo mode, set the state to true to turn it on or false to turn it off.</remarks>
		public void SetSatisfyActivated(bool satisfyActivatedParam) { if (IsInDemoMode()) SatisfyActivated = satisfyActivatedParam; }

		/// <summary>Updates the hearing instrument with a satisfy progress value.</summary>
		/// <remarks>If demo mode, set the state to the desired satisfy progress value (0-32767).</remarks>
		public void SetSatisfyProgress(ushort satisfyProgressParam) { if (IsInDemoMode()) SatisfyProgress = satisfyProgressParam; }

		/// <summary>Updates the hearing instrument with gain info enabled.</summary>
		/// <remarks>If demo mode, set the state to true or false.</remarks>
		public void SetGainInfoEnabled(bool gainInfoEnabledParam) { if (IsInDemoMode()) GainInfoEnabled = gainInfoEnabledParam; }

		/// <summary>Proxies the RaisePropertyChanged call for the AvailablePrograms property.</summary>
		/// <remarks>If demo mode, ensures that changes made to targetNativeEnvId propogate to the UI.</remarks>
		public void RaiseAvailableProgramsPropertyChanged() { if (IsInDemoMode()) RaisePropertyChanged(() => AvailablePrograms); }

		/// <summary>Intended for backwards compatibility (v12) only.</summary>
		public event GetAllGainDataArrayAsync OnGetAllGainDataArrayAsync;

		public async Task<byte[]> GetAllGainDataArrayAsync()
		{
			// Each of these readers returns null, or a default ADLInfo, when the instrument has no
			// platform binding or the resource can't be obtained.
			var connectionManager = await Singleton.Get<IConnectionManager>();
			var platformBinding = connectionManager.GetHIPlatformBindingForHI(this);
			var platform = platformBinding?.HIPlatform;
			if (platform != null)
			{
				var gNAllGainData = await platform.Get<GNAllGainData>(); // specifically getting this resource
				if (gNAllGainData != null)
					return await gNAllGainData.Read();
			}

			return null;
		}

		/// <summary>Intended for backwards compatibility (v12) only.</summary>
		public event GetADLInfoAsync OnGetADLInfoAsync;

		/// <summary>
		/// Returns ADL data and server timestamp for the ADL data (when app writes to reset ADL data).
		/// </summary>
		public async Task<ADLInfo> GetADLInfoAsync()
		{
			var adlInfo = ADLInfo.Default();

			var connectionManager = await Singleton.Get<IConnectionManager>();
			var platformBinding = connectionManager.GetHIPlatformBindingForHI(this);
			var platform = platformBinding?.HIPlatform;
			if (platform != null)
			{
				var gNReadADL = await platform.Get<GNReadADL>(); // specifically getting this resource
				if(gNReadADL != null)
				{
					adlInfo.ADLData = await gNReadADL.Read();
					adlInfo.Timestamp = gNReadADL.Timestamp;
				}
			}
			return adlInfo;
		}

		/// <summary>Intended for backwards compatibility (v12) only.</summary>
		public event GetChallengeResponseAsync OnGetChallengeResponseAsync;

		/// <summary>
		/// Returns formatted response for the corresponding hearing instrument.
		/// </summary>
		/// <param name="challenge">Challenge (defined in Hydra PI 04582 v 6.5)</param>
		/// <remarks>Use the asymmetric key from the CDF file to encrypt the challenge and send it to the hearing instrument.</remarks>
		public async Task<byte[]> GetChallengeResponseAsync(
			byte[] challenge
		)
		{
			if (challenge == null) throw new ArgumentNullException(nameof(challenge));

			var connectionManager = await Singleton.Get<IConnectionManager>();
			var platformBinding = connectionManager.GetHIPlatformBindingForHI(this);
			var platform = platformBinding?.HIPlatform;
			if (platform != null)
			{
				var challengeProperty = await platform.Get<GNCloudLogin>(); // specifically getting this resource
				if (challengeProperty != null)
					return await challengeProperty.Challenge(challenge);
			}
			return null;
		}

		/// <summary>Intended for backwards compatibility (v12) only.</summary>
		public event GetDeviceHistoryRecordAsync OnGetDeviceHistoryRecordAsync;

		/// <summary>
		/// Returns formatted dhr and event log for the corresponding hearing instrument.
		/// </summary>
		/// <param name="challenge">Challenge (defined in Hydra PI 04582 v 6.5)</param>
		/// <remarks>Use the asymmetric key from the CDF file to encrypt the challenge and send it to the hearing instrument.</remarks>
		public async Task<byte[]> GetDeviceHistoryRecordAsync(
			byte[] challenge
		)
		{
			if (challenge == null) throw new ArgumentNullException(nameof(challenge));
			try
			{
				// The retrieving flag is cleared in finally, so it resets after a null result and
				// after an exception alike.
				GettingDeviceHistoryRecord = true;
				var connectionManager = await Singleton.Get<IConnectionManager>();
				var platformBinding = connectionManager.GetHIPlatformBindingForHI(this);
				var platform = platformBinding?.HIPlatform;
				if (platform != null)
				{
					var dhr = await platform.Get<GNDHR>(); // specifically getting this resource
					if (dhr != null)
						return await dhr.GetDHR(challenge);
				}
			}
			finally
			{
				GettingDeviceHistoryRecord= false;
			}
			return null;
		}

		/// <summary>Intended for backwards compatibility (v12) only.</summary>
		/// <remarks>A handler assigned to this event is used to apply the remote fine tuning package.</remarks>
		public event ApplyRemoteFineTuningPackageAsync OnApplyRemoteFineTuningPackageAsync;

		/// <summary>
		/// Apply the RFT package to the hearing device
		/// </summary>
		public async Task ApplyRemoteFineTuningPackageAsync(
			byte[] rftInitialAuthenticationPackage, 
			byte[] encryptedFittingBlock,
			IProgress<double> progressObserver = null,
			CancellationToken? token = null)
		{
			if (rftInitialAuthenticationPackage == null) throw new ArgumentNullException(nameof(rftInitialAuthenticationPackage));
			if (encryptedFittingBlock == null) throw new ArgumentNullException(nameof(encryptedFittingBlock));
			// Only one package may be applied at a time. The check and the set that follows are
			// not atomic, so callers must not start packages concurrently.
			if (ApplyingRemoteFineTuningPackage) throw new InvalidStateException("Remote finetuning packages must be applied one at a time");
			// With no handler attached, the call completes without doing anything.
			if (OnApplyRemoteFineTuningPackageAsync != null)
			{
				ApplyingRemoteFineTuningPackage = true;
				try
				{
					await OnApplyRemoteFineTuningPackageAsync(rftInitialAuthenticationPackage, encryptedFittingBlock, progressObserver, token);
				}
				catch(Exception)
				{
					throw;
				}
				finally
				{
					ApplyingRemoteFineTuningPackage = false;
				}
			}
		}
	}
}
