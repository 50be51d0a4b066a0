/*
 * Fills a hearing instrument model with simulated values for demo mode, without talking to a
 * device. Attach stores its parameters, loads a DemoModeConfiguration from the JSON given at
 * construction, and compares the instrument's UUID with a fixed per-side demo UUID. Only when they
 * differ are persisted values overwritten: identity info, program flags, environment ids, input
 * modes, categories, accessory types, names, standard features and default volumes. Connection
 * state, RSSI, battery, streaming, current volumes, gain info, melody and LED are set on every
 * attach. Order matters: Info is set before standard features, which read the platform from it,
 * and accessory types are set before names, whose lookup takes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BLE.HI;
using Common;

namespace Model
{
	/// <summary>
	/// Binds the hearing instrument to the demo HI platform
	/// </summary>
	public class HIPlatformBindingDemo : HIPlatformBindingBase
	{
		#region Data members
		// indices in the standard features array
		const int DemoIndexPNR = 0;
		const int DemoIndexBeamwidthLevel = 1;
		const int DemoIndexBandsplitLevel = 2;
		const int DemoIndexWindNoiseReduction = 3;
		const int DemoIndexImpulseNoiseReduction = 8;

		/// <summary>
		/// The Tsg features use slots 4 to 7 and impulse noise reduction uses slot 8. Slot 8 only
		/// survives on instruments with more than 8 standard features, because
		/// ApplyProgramStandardFeatures drops any index at or beyond NbOfStandardFeatures.
		/// </summary>
		const int DemoIndexLowpassCutoffFrequency = 4;
		const int DemoIndexHighpassCutoffFrequency = 5;
		const int DemoIndexAmplitudeModulation = 6;
		const int DemoIndexNatucyveZos = 7;
		/// <summary>
		/// The JSON is parsed again on every attach through
		/// DemoModeConfiguration.LoadDemoModeConfiguration, not in the constructor.
		/// </summary>
		private string demoModeConfigurationJSON = "";
		#endregion

		#region Construction
		public HIPlatformBindingDemo(string demoModeConfigurationJSON)
		{
			this.demoModeConfigurationJSON = demoModeConfigurationJSON;
		}

		/// <summary>
		/// Finds the first runtime property of the type with exactly this name. It throws a generic
		/// Exception if there is no such property or if that property lacks an attribute of
		/// attrType, and returns nothing on success.
		/// </summary>
		public void CheckThatAttributeExistsForProperty(Type type, string propertyName, Type attrType)
		{
			#region Preconditions (programming by contract)
			var property = type.GetRuntimeProperties().FirstOrDefault(p => p.Name == propertyName);
			if(property == null)
				throw new Exception("Broken code assumption related to property !!!");
			var attr = property.GetCustomAttribute(attrType);
			if(attr == null)
				throw new Exception("Broken code assumption related to attribute !!!");
			#endregion
		}
		#endregion

		#region IHIPlatformBinding implementation
		/// <see cref="Model.IHIPlatformBinding.AttachHearingInstrumentToHIPlatform"/>
		public override async Task AttachHearingInstrumentToHIPlatform(IHearingInstrument hearingInstrumentParam, IHIPlatform hiPlatformParam, bool skipSecurityStatusCheckParam, string bimodallyPairedDeviceUUIDParam, string bimodallyPairedDeviceOwnIdParam, TrustedBondInformation? trustedBondInformationParam = null)
		{
			// Requires the concrete HearingInstrument type, because any other IHearingInstrument
			// implementation leaves this field null.
			hearingInstrument = hearingInstrumentParam as HearingInstrument;
			hiPlatform = hiPlatformParam;
			skipSecurityStatusCheck = skipSecurityStatusCheckParam;
			bimodallyPairedDeviceUUID = bimodallyPairedDeviceUUIDParam;
			bimodallyPairedDeviceOwnId = bimodallyPairedDeviceOwnIdParam;
			trustedBondInformation = trustedBondInformationParam;

			DemoModeConfiguration demoModeConfiguration = DemoModeConfiguration.LoadDemoModeConfiguration(demoModeConfigurationJSON);
			DemoHearingInstrumentDescriptor demoHearingInstrumentDescriptor = demoModeConfiguration.DemoHearingInstrumentDescriptor;

			string demoUUID = hearingInstrument.Side == HearingInstrumentSide.Left ? "12345678-1234-1234-1234-000000000000" : "12345678-1234-1234-1234-111111111111";
			// An instrument already carrying its side's demo UUID was filled by an earlier attach,
			// so its persisted values are kept. On a first attach, or with any other UUID, they
			// are rewritten.
			bool overwritePersistedProperties = (hearingInstrument.UUID != demoUUID);
			if (overwritePersistedProperties)
			{
				hearingInstrument.UUID = demoUUID;
				hearingInstrument.IsSeeded = false;
				hearingInstrument.BimodallyPairedDeviceUUID = null;
				hearingInstrument.BimodallyPairedDeviceOwnId = null;
			}

			hearingInstrument.State = HearingInstrumentState.Connected;
			hearingInstrument.SetRSSI(-32);
			if (overwritePersistedProperties)
			{
				// Identity values differ by side so the left and right demo instruments stay
				// distinct. Model number, device id and device name come from the configuration
				// descriptor.
				HearingInstrumentInfo demoHearingInstrumentInfo = HearingInstrumentInfo.Default();
				demoHearingInstrumentInfo.BluetoothAddress = hearingInstrument.Side == HearingInstrumentSide.Left ? (ulong)0x7CA15D2C0000 : 0x7CA15D2C0001;
				demoHearingInstrumentInfo.HIID = hearingInstrument.Side == HearingInstrumentSide.Left ? new byte[] { 0x8C, 0x76, 0xF5, 0x4B, 0xB6, 0xF4, 0x43, 0x08, 0xAA, 0x11, 0x91, 0xD8, 0x1C, 0xEE, 0xBB, 0x24, 0x00, 0x00, 0x00, 0x00 } : new byte[] { 0x52, 0xB4, 0xBE, 0x39, 0x50, 0xB6, 0xE8, 0x2C, 0xB2, 0x9C, 0xEE, 0xBD, 0x0C, 0xBF, 0x05, 0xAA, 0x00, 0x00, 0x00, 0x01 };
				demoHearingInstrumentInfo.FirmwareRevision = "L674P674C40";
				demoHearingInstrumentInfo.ModelNumber = demoHearingInstrumentDescriptor.ModelNumber;
				demoHearingInstrumentInfo.SerialNumber = hearingInstrument.Side == HearingInstrumentSide.Left ? "1600800000" : "1600800001";
				demoHearingInstrumentInfo.OwnId = "OwnId";
				demoHearingInstrumentInfo.OtherId = "OtherId";
				demoHearingInstrumentInfo.DeviceId = demoHearingInstrumentDescriptor.DeviceId;
                demoHearingInstrumentInfo.DeviceName = demoHearingInstrumentDescriptor.DeviceName;
				demoHearingInstrumentInfo.PrivateLabelId = 0;
				hearingInstrument.Info = demoHearingInstrumentInfo;
			}
			hearingInstrument.BatteryLevel = 10;
			hearingInstrument.BatteryChargerState = HIBatteryChargerState.NotCharging;
			hearingInstrument.MixInState = HIMixInState.NoMixIn;
			hearingInstrument.IsStreamingAudio = false;
			var demoProgramDescriptors = demoHearingInstrumentDescriptor.DemoProgramDescriptors;

			if (overwritePersistedProperties)
			{
				// The descriptor list must hold at least PROG_NUMBER_ALL_PROG entries, or this
				// indexing throws. The resulting FlagCount always matches what
				// ApplyProgramIsFitted requires.
				BitVector fittedPrograms = new BitVector((int)CommonGlobals.PROG_NUMBER_ALL_PROG);
				for(int i=0; i<(int)CommonGlobals.PROG_NUMBER_ALL_PROG; i++)
				{
					fittedPrograms[i] = demoProgramDescriptors[i].IsFitted;
				}
				ApplyProgramIsFitted(fittedPrograms);

				BitVector availablePrograms = new BitVector((int)CommonGlobals.PROG_NUMBER_ALL_PROG);
				for(int i=0; i<(int)CommonGlobals.PROG_NUMBER_ALL_PROG; i++)
				{
					// Indices 0 through Fourth are always available, StreamerA through StreamerC
					// only when fitted, and every other program is unavailable. The base helper
					// writes these flags only if the bit at PROG_SELECTED_NR1 is set.
					availablePrograms[i] = (i >= 0 && i <= (int)ProgramIndex.Fourth) || (i >= (int)ProgramIndex.StreamerA && i <= (int)ProgramIndex.StreamerC && (fittedPrograms[i]));
				}
				ApplyProgramIsAvailable(availablePrograms);

				// The base helper accepts only an array of length 7. It maps each of the 11
				// programs to its preset, so programs that share a preset get the same id.
				uint[] environmentIds = new uint[(int)PresetIndex.PRESET_NUMBER_OF_PRESET];
				for (int i = 0; i < 4; i++)
				{
					// Only the first four programs take their environment id from the descriptors;
					// the three presets below get fixed ids.
					environmentIds[(int)HearingGlobals.PresetIndexFromProgramIndex((ProgramIndex)i)] = demoProgramDescriptors[i].EnvironmentId;
				}
				environmentIds[(int)PresetIndex.AutoPhone] = 5;
				environmentIds[(int)PresetIndex.Streamer] = 10;
				environmentIds[(int)PresetIndex.MOBILEPHONE] = 11;
				ApplyProgramEnvironmentIds(environmentIds);

				// The array length equals the descriptor count, and the base helper writes one
				// program per element. Slots 5 to 10 are replaced with fixed modes whatever the
				// configuration says.
				var inputModes = demoProgramDescriptors.Select(p => (byte)p.InputMode).ToArray();
				inputModes[5] = (byte)ProgramInputMode.InputModeMicrophoneLeft;
				inputModes[6] = (byte)ProgramInputMode.InputModeTvStreamer;
				inputModes[7] = (byte)ProgramInputMode.InputModeTvStreamer;
				inputModes[8] = (byte)ProgramInputMode.InputModeTvStreamer;
				inputModes[9] = (byte)ProgramInputMode.InputModeTvStreamer;
				inputModes[10] = (byte)ProgramInputMode.InputModeTvStreamer;
				ApplyProgramInputModes(inputModes);

				// Descriptor categories are kept, except for the streamer, IPhone and BTB
				// programs, which get fixed categories.
				var categories = demoProgramDescriptors.Select(p => p.Category).ToList();
				categories[(int)ProgramIndex.StreamerA] = ProgramCategory.DeviceStreamer;
				categories[(int)ProgramIndex.StreamerB] = ProgramCategory.DeviceStreamer;
				categories[(int)ProgramIndex.StreamerC] = ProgramCategory.DeviceStreamer;
				categories[(int)ProgramIndex.IPhone] = ProgramCategory.NoDevice;
				categories[(int)ProgramIndex.BTB] = ProgramCategory.DeviceStreamer;
				ApplyProgramCategories(categories);

				// Accessory info
				var accessoryTypes = demoProgramDescriptors.Select(p => p.AccessoryType).ToList();
				ApplyProgramAccessoryTypes(accessoryTypes);

				var names = demoProgramDescriptors.Select(p => p.Name).ToList();
				ApplyProgramNames(names);

				// Standard features
				var standardFeaturesDescriptorList = demoProgramDescriptors.Select(p => p.StandardFeatures).ToList();
				ApplyProgramStandardFeatures(standardFeaturesDescriptorList);
				// These fixed values are written only on the overwrite path.
				hearingInstrument.AvailableProgramsVersion = 7;
				hearingInstrument.LastFittedId = 1481678200;
				hearingInstrument.SelectedProgramIndex = ProgramIndex.First;
				Volume defaultVolume = Volume.Default();
				// One default Volume gets the descriptor's DefaultAttenuation and is used as both
				// the microphone default and the device default.
				defaultVolume.CurrentVolume = demoHearingInstrumentDescriptor.DefaultAttenuation;
				hearingInstrument.DefaultMicrophoneVolume = defaultVolume;
				hearingInstrument.DefaultDeviceVolume = defaultVolume;
				hearingInstrument.IsRemoteControlPaired = true;
				hearingInstrument.IsBTBPaired = true;
			}

			// Current volumes are reset to the defaults on every attach, including when the
			// persisted defaults were kept.
			hearingInstrument.MicrophoneVolume = hearingInstrument.DefaultMicrophoneVolume;
			hearingInstrument.DeviceVolume = hearingInstrument.DefaultDeviceVolume;
			hearingInstrument.IsDeviceConnected = false;
			if (overwritePersistedProperties)
			{
				hearingInstrument.SatisfyActivated = false;
				// Int16.MaxValue cast to ushort gives 32767.
				hearingInstrument.SatisfyProgress = (ushort)Int16.MaxValue;
				hearingInstrument.GainInfoEnabled = true;
			}
			// Gain info is rebuilt from Info on every attach, so it follows whichever Info is
			// current.
			hearingInstrument.GainInfo = GainInfo.Default(hearingInstrument.Info);
			hearingInstrument.Melody = HearingInstrumentMelody.Program1Selected;
			hearingInstrument.Led = HearingInstrumentLed.Program1;
			if(overwritePersistedProperties)
			{
				hearingInstrument.IsRFTEnabled = true;
				hearingInstrument.IsRFUEnabled = true;
			}
		}

		/// <summary>
		/// Apply the program names in hearing instrument
		/// The name will be overwritten depending of its environment id, when running demo mode
		/// </summary>
		/// <param name="names">program names list</param>
		private void ApplyProgramNames(IList<string> names)
		{
			for(int i=0; i < (int)CommonGlobals.PROG_NUMBER_ALL_PROG; i++)
			{
				IProgram program = hearingInstrument.GetProgramForIndex((ProgramIndex)i);
				// Overwrite the program name when running in demo mode
				string programName = null;
				// When HearingModel supplies a demo name delegate, it is called with the program's
				// UnifiedEnvironmentId and AccessoryType. A non-null result takes priority over
				// the descriptor name at the same index.
				if (HearingModel.GetDemoModeProgramNameDeleg() != null)
				{
					programName = HearingModel.GetDemoModeProgramNameDeleg()((int)program.UnifiedEnvironmentId, program.AccessoryType);
				}
				program.Name = programName ?? names[i];
			}
		}

		/// <summary>
		/// Apply the program categories in hearing instrument
		/// </summary>
		/// <param name="categories">program category list</param>
		private void ApplyProgramCategories(IList<ProgramCategory> categories)
		{
			for(int i=0; i < (int)CommonGlobals.PROG_NUMBER_ALL_PROG; i++)
			{
				Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)i) as Program;
				program.Category = categories[i];
			}
		}

		/// <summary>
		/// Apply the program accessory types in hearing instrument
		/// </summary>
		/// <param name="accessoryTypes">program accessory type list</param>
		private void ApplyProgramAccessoryTypes(IList<ProgramAccessoryType> accessoryTypes)
		{
			for (int i = 0; i < (int)CommonGlobals.PROG_NUMBER_ALL_PROG; i++)
			{
				Program program = hearingInstrument.GetProgramForIndex((ProgramIndex)i) as Program;
				program.AccessoryType = accessoryTypes[i];
			}
		}

		/// <summary>
		/// Get the standarsd feature index for a specific feature name
		/// </summary>
		/// <param name="featureName">Lower layer feature name with dotts</param>
		/// <returns>Index in standardFeatures array, -1 if unknown</returns>
		private int GetStandardFeaturesIndexForFeatureWithName(string featureName)
		{
			// Maps a feature name from the configuration to its slot in the StandardFeatures
			// array. Any unlisted name yields -1, and the caller skips it.
			switch (featureName)
			{
				case "Pnr.Mode":
					return DemoIndexPNR;
				case "Directionality.BeamwidthLevel":
					return DemoIndexBeamwidthLevel;
				case "Directionality.BandsplitLevel":
					return DemoIndexBandsplitLevel;
				case "WindNoiseReduction":
					return DemoIndexWindNoiseReduction;
				case "ImpulseNoiseReductionModeRecipe":
					return DemoIndexImpulseNoiseReduction;

				case "Tsg.LowpassCutoffFrequency":
					return DemoIndexLowpassCutoffFrequency;
				case "Tsg.HighpassCutoffFrequency":
					return DemoIndexHighpassCutoffFrequency;
				case "Tsg.AmplitudeModulationAttenuation":
					return DemoIndexAmplitudeModulation;
				case "Tsg.NaturalSound":
					return DemoIndexNatucyveZos;
			}
			return -1;
		}

		/// <summary>
		/// Apply the standard features in hearing instrument
		/// </summary>
		/// <param name="standardFeaturesDescriptorList">standard features descriptor list
		/// Note, the list of descriptors might contain null objects</param>
		private void ApplyProgramStandardFeatures(List<Dictionary<string, string>> standardFeaturesDescriptorList)
		{
			ProductInformationPlatform productInformationPlatform = hearingInstrument.Info.ProductInfo.Platform;
			// For this platform the method returns at once, so no program's standard features or
			// TSGEnabled flag are changed.
			if (productInformationPlatform == ProductInformationPlatform.Palpatine4)
			{
				return;
			}

			IReadOnlyList<IProgram> stdFeaturesPrograms = hearingInstrument.StdFeaturesPrograms;
			FeatureDatabaseSession featureDatabaseSession = new FeatureDatabaseSession();
			// Queries the feature database with the unified environment ids of the
			// standard-feature programs. A result of 0 returns before any program is modified.
			int parseResult = featureDatabaseSession.PerformQueryForPlatform(productInformationPlatform, stdFeaturesPrograms.Select(p => p.UnifiedEnvironmentId).ToList());
			if (parseResult == 0)
			{
				return;
			}
			// The checker is obtained by blocking on the factory task and is given Info so it can
			// answer IsTinnitusManagerSupported.
			var hiCheckerTask = HearingModel.GetHearingInstrumentCheckerFactory().CreateInstance();
			hiCheckerTask.Wait();
			HearingInstrumentCheckerBase hearingInstrumentChecker = hiCheckerTask.Result;
			hearingInstrumentChecker.HearingInstrumentInfo = hearingInstrument.Info;
			foreach (Program program in stdFeaturesPrograms)
			{
				// Each program starts from platform defaults. When its descriptor is null it keeps
				// those defaults, and its TSGEnabled flag is left unchanged.
				StandardFeatures standardFeatures = StandardFeatures.Default(NbOfStandardFeatures);

				// The list is indexed by program.Index, so it must have an entry for the highest
				// index in StdFeaturesPrograms.
				var standardFeaturesDescriptor = standardFeaturesDescriptorList[(int)program.Index];

				if (standardFeaturesDescriptor != null)
				{
					bool isTinnitusFeatureSupportedInProgram = false;
					foreach (KeyValuePair<string, string> pair in standardFeaturesDescriptor)
					{
						string featureName = pair.Key;
						string featureValueName = pair.Value;

						#region Exclude ImpulseNoiseReductionModeRecipe demo overwrites for 8 std features instruments
						// Instruments with the NbOfStandardFeaturesP5P6 count ignore impulse noise
						// reduction entries from the configuration.
						if (featureName == "ImpulseNoiseReductionModeRecipe" && standardFeatures.NbOfStandardFeatures == StandardFeatures.NbOfStandardFeaturesP5P6)
						{
							continue;
						}
						#endregion

						#region Handle different sounds in Two Ear device
						if (featureName == "Tsg.NaturalSound")
						{
							// The configured NaturalSound value is converted to its unified name
							// and then back to the name that belongs to this instrument's side.
							var unifiedFeatureValue = AdvancedFeaturesGlobals.DeriveNatucyveZosUnifiedFeatureValueNameFromNatucyveZosFeatureValueName(featureValueName);
							featureValueName = AdvancedFeaturesGlobals.DeriveNatucyveZosFeatureValueNameFromNatucyveZosUnifiedFeatureValueName(unifiedFeatureValue, hearingInstrument.Side);
						}
						#endregion

						#region Set Tsg feature from demo mode configuration to program
						// TSG becomes enabled if any feature in the descriptor is a
						// tinnitus-manager feature. The check below switches it off again when the
						// checker reports no support.
						isTinnitusFeatureSupportedInProgram = isTinnitusFeatureSupportedInProgram || AdvancedFeaturesGlobals.FeatureNamesTinnitusManager.Contains(featureName);

						var index = GetStandardFeaturesIndexForFeatureWithName(featureName);
						// Example: impulse noise reduction maps to index 8. On an instrument with
						// 8 standard features, 8 < 8 is false, so that entry is dropped.
						if (index != -1 && index < standardFeatures.NbOfStandardFeatures)
						{
							// The slot stores the command id that the database returns for this
							// feature value in the program's environment, not the value name.
							standardFeatures[index] = featureDatabaseSession.GetFeatureValueCommandIdForFeatureName(productInformationPlatform, featureName, featureValueName, program.UnifiedEnvironmentId);
						}
						#endregion
					}

					if (isTinnitusFeatureSupportedInProgram && !hearingInstrumentChecker.IsTinnitusManagerSupported())
					{
						isTinnitusFeatureSupportedInProgram = false;
					}
					program.TSGEnabled = isTinnitusFeatureSupportedInProgram;
				}

				program.DefaultStandardFeatures = standardFeatures;
				program.StandardFeatures = standardFeatures;
			}
			// Releases the query result once every program has been processed.
			featureDatabaseSession.CleanupQueryResult();
		}

		/// <see cref="Model.IHIPlatformBinding.DetachHearingInstrumentFromHIPlatform"/>
		public override void DetachHearingInstrumentFromHIPlatform(bool forget)
		{
		}
		#endregion
	}
}
