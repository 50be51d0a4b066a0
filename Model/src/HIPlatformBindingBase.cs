using System;
using System.Linq;
using System.Threading.Tasks;
using BLE.HI;
using Common;

namespace Model
{
	/// <summary>
	/// Contains the functionality common to the various flavors of bindings
	/// </summary>
	public abstract class HIPlatformBindingBase : IHIPlatformBinding
	{
		#region Data members
		protected HearingInstrument hearingInstrument;
		protected IHIPlatform hiPlatform;
		protected bool skipSecurityStatusCheck;
		protected string bimodallyPairedDeviceUUID;
		protected string bimodallyPairedDeviceOwnId;
		protected TrustedBondInformation? trustedBondInformation;
		protected int currentProgressStep;
		protected int totalProgressSteps;
		protected int skippedProgressSteps;
		#endregion

		#region Construction
		protected HIPlatformBindingBase()
		{
		}
		#endregion

		#region IHIPlatformBinding
		/// <see cref="Model.IHIPlatformBinding.AttachHearingInstrumentToHIPlatform"/>
		public abstract Task AttachHearingInstrumentToHIPlatform(IHearingInstrument hearingInstrumentParam, IHIPlatform hiPlatformParam, bool skipSecurityStatusCheckParam, string bimodallyPairedDeviceUUIDParam, string bimodallyPairedDeviceOwnIdParam, TrustedBondInformation? trustedBondInformationParam = null);

		/// <see cref="Model.IHIPlatformBinding.DetachHearingInstrumentFromHIPlatform"/>
		public abstract void DetachHearingInstrumentFromHIPlatform(bool forget);
		#endregion

		#region Properties
		/// <summary>
		/// Get the hearing instrument
		/// </summary>
		public IHearingInstrument HearingInstrument { get { return hearingInstrument; } }

		/// <summary>
		/// Get the HI platform
		/// </summary>
		public IHIPlatform HIPlatform { get { return hiPlatform; } }
		#endregion

		#region Helpers
		/// <summary>
		/// Apply the state to the hearing instrument
		/// </summary>
		/// <param name="state">state</param>
		protected void ApplyHearingInstrumentState(HearingInstrumentState state)
		{
			// ongoingModelUpdate is set around every model write so handlers on the hearing
			// instrument can tell device-reported changes from user changes. The flag is not reset
			// if the setter throws, so it stays true after an exception.
			ongoingModelUpdate = true;
			hearingInstrument.State = state;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the progress to the hearing instrument
		/// </summary>
		/// <param name="stepsIncrement">The number of progress steps to increment with</param>
		protected void ApplyHearingInstrumentConnectingProgress(int stepsIncrement)
		{
			// The connecting progress is computed as currentProgressStep / totalProgressSteps, and
			// skipped steps are taken off the total so the bar still reaches 1.0. Skipped steps
			// are drained in batches, at most 5 per call, so the bar does not jump. For example,
			// with total 40, current 10 and 16 skipped, the total becomes 35 and skipped 11. The
			// next calls take off 3, 3, 3, then the last 2.
			currentProgressStep += stepsIncrement;
			if (skippedProgressSteps >= 15)
			{
				totalProgressSteps -= 5;
				skippedProgressSteps -= 5;
			}
			else if (skippedProgressSteps >= 3)
			{
				totalProgressSteps -= 3;
				skippedProgressSteps -= 3;
			}
			else if (skippedProgressSteps > 0)
			{
				totalProgressSteps -= skippedProgressSteps;
				skippedProgressSteps = 0;
			}
			// The current step is clamped to the shrunken total so the progress never exceeds 1.0.
			// If totalProgressSteps reaches zero, the division yields NaN or infinity rather than
			// throwing, because it is done in double.
			if (currentProgressStep > totalProgressSteps)
			{
				currentProgressStep = totalProgressSteps;
			}
			double progress = (double)currentProgressStep / (double)totalProgressSteps;
			ongoingModelUpdate = true;
			hearingInstrument.ConnectingProgress = progress;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the rssi to the hearing instrument
		/// </summary>
		/// <param name="rssi"></param>
		protected void ApplyHearingInstrumentRSSI(int rssi)
		{
			ongoingModelUpdate = true;
			hearingInstrument.SetRSSI(rssi);
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the UUID to the hearing instrument
		/// </summary>
		/// <param name="uuid">UUID</param>
		protected void ApplyHearingInstrumentUUID(string uuid)
		{
			ongoingModelUpdate = true;
			hearingInstrument.UUID = uuid;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the is seeded flag to the hearing instrument
		/// </summary>
		/// <param name="isSeeded">is seeded true of false</param>
		protected void ApplyHearingInstrumentIsSeeded(bool isSeeded)
		{
			ongoingModelUpdate = true;
			hearingInstrument.IsSeeded = isSeeded;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the bimodal pairing device UUID to the hearing instrument
		/// </summary>
		/// <param name="bimodallyPairedDeviceUUID">UUID</param>
		protected void ApplyHearingInstrumentBimodallyPairedDeviceUUID(string bimodallyPairedDeviceUUID)
		{
			ongoingModelUpdate = true;
			hearingInstrument.BimodallyPairedDeviceUUID = bimodallyPairedDeviceUUID;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the bimodal pairing device own Id to the hearing instrument
		/// </summary>
		/// <param name="bimodallyPairedDeviceOwnId"></param>
		protected void ApplyHearingInstrumentBimodallyPairedDeviceOwnId(string bimodallyPairedDeviceOwnId)
		{
			ongoingModelUpdate = true;
			hearingInstrument.BimodallyPairedDeviceOwnId = bimodallyPairedDeviceOwnId;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the HI info to the hearing instrument
		/// </summary>
		/// <param name="info">HI info</param>
		protected void ApplyHearingInstrumentInfo(HearingInstrumentInfo info)
		{
			ongoingModelUpdate = true;
			hearingInstrument.Info = info;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the battery level to the hearing instrument ,from 0 to 10
		/// </summary>
		/// <param name="batteryLevel">level</param>
		protected void ApplyHearingInstrumentBatteryLevel(byte batteryLevel)
		{
			ongoingModelUpdate = true;
			hearingInstrument.BatteryLevel = batteryLevel;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the battery charger state to the hearing instrument
		/// </summary>
		/// <param name="inCharger">in charger</param>
		protected void ApplyHearingInstrumentBatteryChargerState(bool inCharger)
		{
			ongoingModelUpdate = true;
			hearingInstrument.BatteryChargerState = inCharger ? HIBatteryChargerState.Charging : HIBatteryChargerState.NotCharging;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the last fitted id to the hearing instrument
		/// </summary>
		/// <param name="lastFittedId">id</param>
		protected void ApplyHearingInstrumentLastFittedId(ulong lastFittedId)
		{
			ongoingModelUpdate = true;
			hearingInstrument.LastFittedId = lastFittedId;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the selected program index to the hearing instrument
		/// </summary>
		/// <param name="programIndex">program index</param>
		protected void ApplyHearingInstrumentSelectedProgramIndex(ProgramIndex programIndex)
		{
			ongoingModelUpdate = true;
			hearingInstrument.SelectedProgramIndex = programIndex;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the default microphone attenuation and streamer attenuation to the hearing instrument
		/// </summary>
		/// <param name="defaultMicrophoneAttenuation">default microphone attenuation</param>
		/// <param name="defaultStreamerAttenuation">default streamer attenuation</param>
		protected void ApplyHearingInstrumentDefaultVolumes(byte defaultMicrophoneAttenuation, byte defaultStreamerAttenuation)
		{
			// An attenuation of 0 is treated as the flag passed as the second Volume argument. The
			// same rule is applied to microphone, streamer and per-program volumes.
			Volume defaultMicrophoneVolume = new Volume(defaultMicrophoneAttenuation, defaultMicrophoneAttenuation == 0);
			Volume defaultStreamerVolume = new Volume(defaultStreamerAttenuation, defaultStreamerAttenuation == 0);
			ongoingModelUpdate = true;
			hearingInstrument.DefaultMicrophoneVolume = defaultMicrophoneVolume;
			hearingInstrument.DefaultDeviceVolume = defaultStreamerVolume;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the microphone attenuation to the hearing instrument
		/// </summary>
		/// <param name="programIndexParam">program index; 255 = active program</param>
		/// <param name="attenuation">attenuation</param>
		protected void ApplyHearingInstrumentMicrophoneVolume(byte programIndexParam, byte attenuation)
		{
			ProgramIndex programIndex;
			// The identifier for the active program (255, per the parameter doc) is resolved to
			// the currently selected program. Apply the selected program index before the volumes,
			// or the volume lands on the stale program.
			if (programIndexParam == HICommonGlobals.PROGRAM_IDENTIFIER_FOR_ACTIVE_PROGRAM)
			{
				programIndex = hearingInstrument.SelectedProgramIndex;
			}
			else
			{
				// Any other byte is cast straight to ProgramIndex without a range check.
				programIndex = (ProgramIndex)programIndexParam;
			}
			Volume microphoneVolume = new Volume(attenuation, attenuation == 0);
			ongoingModelUpdate = true;
			hearingInstrument.SetMicrophoneVolumeForProgram(programIndex, microphoneVolume);
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the device attenuation to the hearing instrument
		/// </summary>
		/// <param name="programIndexParam">program index; 255 = active program</param>
		/// <param name="attenuation">attenuation</param>
		protected void ApplyHearingInstrumentDeviceVolume(byte programIndexParam, byte attenuation)
		{
			ProgramIndex programIndex;
			if (programIndexParam == HICommonGlobals.PROGRAM_IDENTIFIER_FOR_ACTIVE_PROGRAM)
			{
				programIndex = hearingInstrument.SelectedProgramIndex;
			}
			else
			{
				programIndex = (ProgramIndex)programIndexParam;
			}
			Volume deviceVolume = new Volume(attenuation, attenuation == 0);
			ongoingModelUpdate = true;
			hearingInstrument.SetDeviceVolumeForProgram(programIndex, deviceVolume);
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the is device connected flag to the hearing instrument
		/// </summary>
		/// <param name="isConnected">is device connected</param>
		protected void ApplyHearingInstrumentIsDeviceConnected(bool isConnected)
		{
			ongoingModelUpdate = true;
			hearingInstrument.IsDeviceConnected = isConnected;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the mix-in state to the hearing instrument
		/// </summary>
		/// <param name="streamType">stream type</param>
		protected void ApplyHearingInstrumentMixInState(StreamType streamType)
		{
			// Stream types other than Iphone and BTB, including none, map to NoMixIn.
			HIMixInState mixInState = HIMixInState.NoMixIn;
			if (streamType == StreamType.Iphone)
			{
				mixInState = HIMixInState.IPhoneMixIn;
			}
			else if (streamType == StreamType.BTB)
			{
				mixInState = HIMixInState.BTBMixIn;
			}
			ongoingModelUpdate = true;
			hearingInstrument.MixInState = mixInState;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the streaming state to the hearing instrument
		/// </summary>
		/// <param name="isStreamingAudio">isStreamingAudio</param>
		protected void ApplyHearingInstrumentIsStreamingAudio(bool isStreamingAudio)
		{
			ongoingModelUpdate = true;
			hearingInstrument.IsStreamingAudio = isStreamingAudio;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the satisfy activated flag to the hearing instrument
		/// </summary>
		/// <param name="satisfyActivated">satisfy activated</param>
		protected void ApplyHearingInstrumentSatisfyActivated(bool satisfyActivated)
		{
			ongoingModelUpdate = true;
			hearingInstrument.SatisfyActivated = satisfyActivated;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the satisfy progress to the hearing instrument
		/// </summary>
		/// <param name="satisfyProgress">satisfy progress</param>
		protected void ApplyHearingInstrumentSatisfyProgress(ushort satisfyProgress)
		{
			ongoingModelUpdate = true;
			hearingInstrument.SatisfyProgress = satisfyProgress;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the gain info enabled flag to the hearing instrument
		/// </summary>
		/// <param name="gainInfoEnabled">gain info enabled</param>
		protected void ApplyHearingInstrumentGainInfoEnabled(bool gainInfoEnabled)
		{
			ongoingModelUpdate = true;
			hearingInstrument.GainInfoEnabled = gainInfoEnabled;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the gain info to the hearing instrument
		/// </summary>
		/// <param name="gainInfoBLE">gain info</param>
		protected void ApplyHearingInstrumentGainInfo(GainInfoBLE gainInfoBLE)
		{
			GainInfo gainInfo;
			if (gainInfoBLE.IsP4P5)
			{
				gainInfo = new GainInfo(gainInfoBLE.Bass, gainInfoBLE.Treble, (GainInfo.CutoffFrequencySelectorType)gainInfoBLE.CutoffFrequencySelector);
			}
			else
			{
				gainInfo = new GainInfo(gainInfoBLE.Bass, gainInfoBLE.Middle, gainInfoBLE.Treble, (GainInfo.CrossoverFrequencySelectorType)gainInfoBLE.CrossoverFrequencyLowSelector, (GainInfo.CrossoverFrequencySelectorType)gainInfoBLE.CrossoverFrequencyHighSelector, gainInfoBLE.GainHandles.ToList());
			}
			ongoingModelUpdate = true;
			hearingInstrument.GainInfo = gainInfo;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the melody to the hearing instrument
		/// </summary>
		/// <param name="melody">melody</param>
		protected void ApplyHearingInstrumentMelody(byte melody)
		{
			// Unknown device codes fall back to Idle instead of an undefined enum value.
			int enumValue = (int)melody;
			HearingInstrumentMelody hearingInstrumentMelody = HearingInstrumentMelody.Idle;
			if (Enum.IsDefined(typeof(HearingInstrumentMelody), enumValue))
			{
				hearingInstrumentMelody = (HearingInstrumentMelody)enumValue;
			}
			ongoingModelUpdate = true;
			hearingInstrument.Melody = hearingInstrumentMelody;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the LED to the hearing instrument
		/// </summary>
		/// <param name="led">LED</param>
		protected void ApplyHearingInstrumentLed(byte led)
		{
			int enumValue = (int)led;
			HearingInstrumentLed hearingInstrumentLed = HearingInstrumentLed.Idle;
			if (Enum.IsDefined(typeof(HearingInstrumentLed), enumValue))
			{
				hearingInstrumentLed = (HearingInstrumentLed)enumValue;
			}
			ongoingModelUpdate = true;
			hearingInstrument.Led = hearingInstrumentLed;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the available programs version to the hearing instrument
		/// </summary>
		/// <param name="availableProgramsVersion">available programs version</param>
		protected void ApplyHearingInstrumentAvailableProgramsVersion(uint availableProgramsVersion)
		{
			ongoingModelUpdate = true;
			hearingInstrument.AvailableProgramsVersion = availableProgramsVersion;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the is RFT enabled flag to the hearing instrument
		/// </summary>
		/// <param name="isRFTEnabled">is RFT enabled</param>
		protected void ApplyHearingInstrumentIsRFTEnabled(bool isRFTEnabled)
		{
			ongoingModelUpdate = true;
			hearingInstrument.IsRFTEnabled = isRFTEnabled;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the is RFU enabled flag to the hearing instrument
		/// </summary>
		/// <param name="isRFUEnabled">is RFU enabled</param>
		protected void ApplyHearingInstrumentIsRFUEnabled(bool isRFUEnabled)
		{
			ongoingModelUpdate = true;
			hearingInstrument.IsRFUEnabled = isRFUEnabled;
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Reset the IsAutoDAIManualProgram flag of the hearing instrument
		/// </summary>
		protected void ResetIsAutoDAIManualProgram()
		{
			ongoingModelUpdate = true;
			// Only the first four program indices are reset.
			for (int programIndexByte = 0; programIndexByte < 4; programIndexByte++)
			{
				Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)programIndexByte) as Program;
				program.IsAutoDAIManualProgram = false;
			}
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the program is fitted flag in hearing instrument
		/// </summary>
		/// <param name="fittedPrograms">fitted programs</param>
		protected void ApplyProgramIsFitted(BitVector fittedPrograms)
		{
			ongoingModelUpdate = true;
			// The update is applied only when the vector has exactly one flag per program.
			// Otherwise the existing values are kept.
			if (fittedPrograms != null && fittedPrograms.FlagCount == (int)CommonGlobals.PROG_NUMBER_ALL_PROG)
			{
				hearingInstrument.ApplyFittedPrograms(fittedPrograms);
			}
			else
			{
				// do not update, values remain from constructor
			}
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the program is available flag in hearing instrument
		/// </summary>
		/// <param name="availablePrograms">available programs</param>
		protected void ApplyProgramIsAvailable(BitVector availablePrograms)
		{
			ongoingModelUpdate = true;
			if (availablePrograms != null && availablePrograms.FlagCount == (int)CommonGlobals.PROG_NUMBER_ALL_PROG)
			{
				// When the PROG_SELECTED_NR1 flag is clear, the availability flags are ignored
				// entirely and every program keeps its previous IsAvailable value.
				if (availablePrograms[(int)CommonGlobals.PROG_SELECTED_NR1])
				{
					for (int byteForProgramIndex = 0; byteForProgramIndex < (int)CommonGlobals.PROG_NUMBER_ALL_PROG; byteForProgramIndex++)
					{
						Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)byteForProgramIndex) as Program;
						program.IsAvailable = availablePrograms[byteForProgramIndex];
					}
				}
			}
			else
			{
				// do not update, values remain from constructor
			}
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the program environment id
		/// </summary>
		/// <param name="environmentIds">environment ids</param>
		protected void ApplyProgramEnvironmentIds(uint[] environmentIds)
		{
			ongoingModelUpdate = true;
			// Exactly 7 ids are expected, one per preset. The 11 programs are mapped onto presets,
			// so several programs can share one preset's environment id.
			if (environmentIds != null && environmentIds.Length == 7)
			{
				for (int programIndexByte = 0; programIndexByte < 11; programIndexByte++)
				{
					Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)programIndexByte) as Program;
					PresetIndex presetIndex = HearingGlobals.PresetIndexFromProgramIndex((ProgramIndex)programIndexByte);
					program.NativeEnvironmentId = environmentIds[(int)presetIndex];
				}
			}
			else
			{
				// do not update, values remain from constructor
			}
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the program input mode
		/// </summary>
		/// <param name="inputModes">input modes</param>
		protected void ApplyProgramInputModes(byte[] inputModes)
		{
			ongoingModelUpdate = true;
			if (inputModes != null)
			{
				// The number of programs updated follows the array length, and a longer array than
				// the program count reaches GetProgramForIndex with out-of-range indices. An
				// undefined mode is caught and stored as NoInputMode.
				for (int programIndexByte = 0; programIndexByte < inputModes.Length; programIndexByte++)
				{
					Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)programIndexByte) as Program;
					try
					{
						program.InputMode = (ProgramInputMode)inputModes[programIndexByte];
					}
					catch (Exception)
					{
						program.InputMode = ProgramInputMode.NoInputMode;
					}
				}
			}
			else
			{
				// do not update, values remain from constructor
			}
			ongoingModelUpdate = false;
		}

        /// <summary>
        /// Apply the program name
        /// </summary>
        /// <param name="program">program</param>
        /// <param name="name">name</param>
        protected void ApplyProgramName(Program program, string name)
        {
            ongoingModelUpdate = true;
            program.Name = name;
            ongoingModelUpdate = false;
        }


		/// <summary>
		/// Apply the program category
		/// </summary>
		/// <param name="program">program</param>
		/// <param name="category">category</param>
		protected void ApplyProgramCategory(Program program, byte category)
		{
			int enumValue = (int)category;
			// Unknown category bytes fall back to NoDevice.
			ProgramCategory programCateggory = ProgramCategory.NoDevice;
			if (Enum.IsDefined(typeof(ProgramCategory), enumValue))
			{
				programCateggory = (ProgramCategory)enumValue;
			}
			ongoingModelUpdate = true;
			program.Category = programCateggory;
			ongoingModelUpdate = false;
		}

		#region NbOfStandardFeatures depending on the instrument type
		/// <summary>
		/// The Dooku1 platform has 9 standard features per program, and all others have 8.
		/// </summary>
		protected byte NbOfStandardFeatures { get { return hearingInstrument.Info.ProductInfo.Platform == ProductInformationPlatform.Dooku1 ? (byte)9 : (byte)8; } }

		// Create the disabled standard features, and take into account the platform
		private static StandardFeaturesBLE[] DisabledStandardFeaturesBLEs(byte nbOfStandardFeatures)
		{
			// 9-feature platforms get 9 disabled entries, and others only 4. Programs beyond the
			// array length get null features in the apply methods.
			int nbStdFeaturesBLEs = (nbOfStandardFeatures == 9 ? 9 : 4);
			StandardFeaturesBLE[] disabledStdFeaturesBLEs = new StandardFeaturesBLE[nbStdFeaturesBLEs];
			for (int index = 0; index < nbStdFeaturesBLEs; index++)
				disabledStdFeaturesBLEs[index] = StandardFeaturesBLE.Default(nbOfStandardFeatures);
			return disabledStdFeaturesBLEs;
		}
		#endregion

		/// <summary>
		/// Apply the program default standard features
		/// </summary>
		/// <param name="defaultStandardFeaturesBLEs">default standard features BLE</param>
		protected void ApplyProgramDefaultStandardFeatures(StandardFeaturesBLE[] defaultStandardFeaturesBLEs = null)
		{
			if (defaultStandardFeaturesBLEs == null)
				defaultStandardFeaturesBLEs = DisabledStandardFeaturesBLEs(NbOfStandardFeatures);

			ongoingModelUpdate = true;
			// Arrays longer than 11 are ignored, leaving the previous features in place.
			if (defaultStandardFeaturesBLEs.Length <= 11)
			{
				for (int programIndexByte = 0; programIndexByte < 11; programIndexByte++)
				{
					Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)programIndexByte) as Program;
					// Program index 4 never carries standard features and is always set to null.
					if (programIndexByte != 4 && programIndexByte < defaultStandardFeaturesBLEs.Length)
					{
						program.DefaultStandardFeatures = new StandardFeatures(defaultStandardFeaturesBLEs[programIndexByte]);
					}
					else
					{
						program.DefaultStandardFeatures = null;
					}
				}
			}
			else
			{
				// do not update, values remain from constructor
			}
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the program standard features
		/// </summary>
		/// <param name="standardFeaturesBLEs">standard features BLE</param>
		protected void ApplyProgramStandardFeatures(StandardFeaturesBLE[] standardFeaturesBLEs = null)
		{
			if (standardFeaturesBLEs == null)
				standardFeaturesBLEs = DisabledStandardFeaturesBLEs(NbOfStandardFeatures);

			ongoingModelUpdate = true;
			// Mirrors ApplyProgramDefaultStandardFeatures. Arrays longer than 11 are ignored,
			// index 4 and indices beyond the array length get null, and a null argument means all
			// features are disabled.
			if (standardFeaturesBLEs.Length <= 11)
			{
				for (int programIndexByte = 0; programIndexByte < 11; programIndexByte++)
				{
					Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)programIndexByte) as Program;
					if (programIndexByte != 4 && programIndexByte < standardFeaturesBLEs.Length)
					{
						program.StandardFeatures = new StandardFeatures(standardFeaturesBLEs[programIndexByte]);
					}
					else
					{
						program.StandardFeatures = null;
					}
				}
			}
			else
			{
				// do not update, values remain from constructor
			}
			ongoingModelUpdate = false;
		}

		/// <summary>
		/// Apply the program TSG enables flag
		/// </summary>
		/// <param name="program">program</param>
		/// <param name="tsgEnabled">TSG enabled</param>
		protected void ApplyProgramTSGEnabled(Program program, bool tsgEnabled)
		{
			ongoingModelUpdate = true;
			program.TSGEnabled = tsgEnabled;
			ongoingModelUpdate = false;
		}
		#endregion

		protected bool ongoingModelUpdate = false;
	}
}
