/*
 * Translates between the state of the paired hearing instruments and key-value messages for a
 * watch, in both directions. The build methods read the left and right instruments, the program
 * and favorite definitions and the stored user settings, and write them into a Message from the
 * device protocol. They can send the whole model, as BuildCompleteModelMessage does, or one key at
 * a time, as the partial builders do. Programs and favorites are addressed by their position in a
 * list that reaches the watch under string keys "0", "1" and so on. UpdateModelFromMessage goes
 * the other way: it writes received values to both instruments, the program manager and the
 * smart-adjustment manager, and reports each change to WatchTracker. Positions must be counted the
 * same way in every direction, which GetPrograms, WatchProgramDefinitions and PositionOfProgram
 * share.
 */
using System;
using System.Collections.Generic;
using Gandalf.Home;
using Gandalf.Home.SmartAdjust;
using Common;
using Common.Tracking;
using Gandalf.Managers;
using Gandalf.Managers.CallManager;
using Gandalf.Utils;
using Model;
using MvvmCross.Platform;
using Plugin.Geolocator.Abstractions;
using Gandalf.Classes;
using System.Linq;

namespace Gandalf.Wearables
{
	public class ModelMapper
	{
		private IDeviceManager deviceManager;
		private IDeviceProtocol deviceProtocol;
		private IHearingSystem hearingSystem;
		private Persistence.IPersistenceManager persistenceManager;
		private ISmartAdjustmentManager smartManager;
		private ProgramManager programManager;
		private FavoriteManager favoriteManager;

		/// <summary>
		/// Value that stands for "no smart adjustment selected". SmartAdjustmentsForProgramIndex
		/// leaves its ref argument untouched when no definition matches, so callers start from this
		/// value, and it reaches the watch as the program's selection or guards the undo branch in
		/// UpdateModelFromMessage.
		/// </summary>
		private const int smartAdjustmentDisabled = -1;

		/// <summary>
		/// All collaborators are resolved once, here. The device manager, protocol and persistence
		/// manager come from Singleton.Get through its Result, and the rest come from the Mvx
		/// container. The mapper must therefore be built after these services are registered, and
		/// it keeps whatever instances they returned at that moment.
		/// </summary>
		public ModelMapper(IHearingSystem hi)
		{
			this.hearingSystem = hi;
			this.deviceManager = Singleton.Get<IDeviceManager>().Result;
			this.deviceProtocol = Singleton.Get<IDeviceProtocol>().Result;
			this.persistenceManager = Singleton.Get<Persistence.IPersistenceManager>().Result;
			this.smartManager = Mvx.GetSingleton<ISmartAdjustmentManager>();
			this.programManager = Mvx.GetSingleton<ProgramManager>();
			this.favoriteManager = Mvx.GetSingleton<FavoriteManager>();
		}

		/// <summary>
		/// True when nothing is paired, or when the paired instruments are neither connecting nor
		/// connected. Example: two paired instruments with one still connecting give false, and two
		/// paired instruments that are both idle give true.
		/// </summary>
		private bool GetInErrorStatus() => !this.hearingSystem.AnyPairedHearingInstruments() ||
			(!this.hearingSystem.AnyConnectingHearingInstruments() && !this.hearingSystem.AnyConnectedHearingInstruments());

		/// <summary>
		/// The nullable getter lets a setting that was never stored count as false, so a preference
		/// the user never touched reaches the watch as off.
		/// </summary>
		private bool GetWatchSettingsValue(string key)
		{
			var result = this.persistenceManager.GetUserSettingAsBoolNullable(key);
			return result != null && result == true;
		}

		/// <summary>
		/// Loops over the connected instruments only. Any level from 0 to 4, or any value below -1,
		/// sets the flag, while levels of 5 and above and the value -1 are skipped. Example: levels
		/// 7 and 3 give true, levels 6 and -1 give false, and no connected instruments at all gives
		/// false.
		/// </summary>
		private bool GetBatteryLowStatus()
		{
			bool batteryStatus = false;
			var instruments = this.hearingSystem.GetConnectedHearingInstruments();
			foreach (var item in instruments)
			{
				int lvl = item.BatteryLevel; 
				//5 is 50% and below, 4 is 40% and below. from phone app definition.
				//Battery popup for instrument off state.
				if (lvl >= 5 || lvl == -1)
				{
					continue;
				}
				else
				{
					batteryStatus = true;
				}
			}
			return batteryStatus;
		}

		private bool GetDemoMode() => DemoModeHelper.IsInDemoMode;

		/// <summary>
		/// Sends the left mix-in state as its integer enum value under MixInStateIndex0.
		/// GetMixInStateRight does the same for MixInStateIndex1. Both read HILeft and HIRight
		/// directly, whatever the configuration is.
		/// </summary>
		private int GetMixInStateLeft()
		{
			int mixInState = (int)this.hearingSystem.HILeft.MixInState;
			return mixInState;
		}

		private int GetMixInStateRight()
		{
			int mixInState = (int)this.hearingSystem.HIRight.MixInState;
			return mixInState;
		}

		/// <summary>
		/// The call manager is looked up on every call instead of in the constructor. When the
		/// lookup yields null, the method reports that no call is active.
		/// </summary>
		private bool GetInCallState()
		{
			ICallManager callManager = Mvx.GetSingleton<ICallManager>();
			if (callManager != null)
				return callManager.IsInCall;
			return false;
		}

		/// <summary>
		/// True only when every connected instrument is muted. With no connected instruments, the
		/// count 0 equals the muted counter 0, so the method also returns true. Example: one
		/// instrument muted and one not gives false.
		/// </summary>
		private bool IsMicrophoneVolumeMuted()
		{
			bool isMuted = false;

			var instruments = this.hearingSystem.GetConnectedHearingInstruments();
			int mutedCounter = 0;
			foreach (HearingInstrument item in instruments)
			{
				if (item.MicrophoneVolume.Muted)
				{
					mutedCounter++;
				}
			}
			if (instruments.Count == mutedCounter)
			{
				isMuted = true;
			}
			return isMuted;
		}

		/// <summary>
		/// Counts only instruments that have a device which is currently connected. It returns true
		/// when all of those are muted, and also when none exist, because 0 equals 0. Example: left
		/// has a muted connected device and right has no device, which gives true.
		/// </summary>
		private bool IsStreamerVolumeMuted()
		{
			bool isMuted = false;

			var instruments = this.hearingSystem.GetConnectedHearingInstruments();
			int mutedCounter = 0;
			int deviceCounter = 0;
			foreach (HearingInstrument item in instruments)
			{
				if (item.HasDevice && item.IsDeviceConnected)
				{
					deviceCounter++;
					if (item.DeviceVolume.Muted == true)
					{
						mutedCounter++;
					}
				}
			}
			if (deviceCounter == mutedCounter)
			{
				isMuted = true;
			}
			return isMuted;
		}

		/// <summary>
		/// Reduces the two microphone volumes to one value for the watch. Connected instruments
		/// running an auto program take precedence. Between two equal candidates, the unmuted side
		/// wins when exactly one is muted, and the lower volume wins when the mute states match.
		/// Trace with volumes 120 and 90: both connected on manual programs and both unmuted gives
		/// 90, while left connected on auto and right on manual gives 120.
		/// </summary>
		private byte GetMicrophoneVolume()
		{
			// The starting value 1 is overwritten on every branch below, so it never reaches the
			// caller.
			byte vol = 1;
			IHearingInstrument hi0 = this.hearingSystem.GetHearingInstrumentForSide(HearingInstrumentSide.Left);
			IHearingInstrument hi1 = this.hearingSystem.GetHearingInstrumentForSide(HearingInstrumentSide.Right);
			bool connected0 = hi0.State == HearingInstrumentState.Connected;
			bool connected1 = hi1.State == HearingInstrumentState.Connected;
			Volume microphone0 = hi0.MicrophoneVolume;
			Volume microphone1 = hi1.MicrophoneVolume;

			IProgram program0 = hi0.GetSelectedProgram();
			IProgram program1 = hi1.GetSelectedProgram();

			// Only an auto program on a connected side counts. A disconnected side's program is
			// not consulted, because the connected flag is checked first.
			if ((connected0 && program0.IsAutoProgram) || (connected1 && program1.IsAutoProgram))
			{
				if (connected0 && connected1 && program0.IsAutoProgram && program1.IsAutoProgram)
				{
					if (microphone0.Muted == microphone1.Muted)
					{
						vol = GetLowestVolume(microphone0.CurrentVolume, microphone1.CurrentVolume);
					}
					else if (microphone0.Muted)
					{
						vol = microphone1.CurrentVolume;
					}
					else
					{
						vol = microphone0.CurrentVolume;
					}
				}
				else if (connected0 && program0.IsAutoProgram)
				{
					vol = microphone0.CurrentVolume;
				}
				else
				{
					vol = microphone1.CurrentVolume;
				}
			}
			else if (connected0 && connected1 && microphone0.Muted == microphone1.Muted)
			{
				vol = GetLowestVolume(microphone0.CurrentVolume, microphone1.CurrentVolume);
			}
			else if ((connected0 && microphone1.Muted) || !connected1)
			{
				vol = microphone0.CurrentVolume;
			}
			else
			{
				vol = microphone1.CurrentVolume;
			}

			return vol;
		}

		/// <summary>
		/// Works like GetMicrophoneVolume but reads device volume. Phone-style programs come first:
		/// an auto program on the AutoPhone slot, or a telecoil or streamer category. After them
		/// come available streaming programs on connected sides. Example: left on a telecoil
		/// program and right on a streaming program returns left's device volume, because only left
		/// counts as a phone program.
		/// </summary>
		private byte GetStreamerVolume()
		{
			byte vol = 1;
			IHearingInstrument hi0 = this.hearingSystem.GetHearingInstrumentForSide(HearingInstrumentSide.Left);
			IHearingInstrument hi1 = this.hearingSystem.GetHearingInstrumentForSide(HearingInstrumentSide.Right);
			bool connected0 = hi0.State == HearingInstrumentState.Connected;
			bool connected1 = hi1.State == HearingInstrumentState.Connected;
			Volume microphone0 = hi0.MicrophoneVolume;
			Volume microphone1 = hi1.MicrophoneVolume;
			IProgram program0 = hi0.GetSelectedProgram();
			IProgram program1 = hi1.GetSelectedProgram();
			bool connectedAndStreamer0 = connected0 && program0.IsStreamingProgram && program0.IsAvailable;
			bool connectedAndStreamer1 = connected1 && program1.IsStreamingProgram && program1.IsAvailable;
			// A side counts as a phone program only while it is connected. So a disconnected side
			// never takes part in the first branch, even if its last selected program would match.
			bool phoneProgram0 = connected0 && ((program0.IsAutoProgram && hi0.SelectedProgramIndex == ProgramIndex.AutoPhone) || program0.Category == ProgramCategory.DeviceTelecoil || program0.Category == ProgramCategory.DeviceStreamer);
			bool phoneProgram1 = connected1 && ((program1.IsAutoProgram && hi1.SelectedProgramIndex == ProgramIndex.AutoPhone) || program1.Category == ProgramCategory.DeviceTelecoil || program1.Category == ProgramCategory.DeviceStreamer);

			if (phoneProgram0 || phoneProgram1)
			{
				if (phoneProgram0 && phoneProgram1)
				{
					if (hi0.DeviceVolume.Muted == hi1.DeviceVolume.Muted)
					{
						vol = GetLowestVolume(hi0.DeviceVolume.CurrentVolume, hi1.DeviceVolume.CurrentVolume);
					}
					else if (hi0.DeviceVolume.Muted)
					{
						vol = hi1.DeviceVolume.CurrentVolume;
					}
					else
					{
						vol = hi0.DeviceVolume.CurrentVolume;
					}
				}
				else if (phoneProgram0)
				{
					vol = hi0.DeviceVolume.CurrentVolume;
				}
				else
				{
					vol = hi1.DeviceVolume.CurrentVolume;
				}
			}
			else if (connectedAndStreamer0 && connectedAndStreamer1 && hi0.DeviceVolume.Muted == hi1.DeviceVolume.Muted)
			{
				vol = GetLowestVolume(hi0.DeviceVolume.CurrentVolume, hi1.DeviceVolume.CurrentVolume);
			}
			else if ((connectedAndStreamer0 && hi1.DeviceVolume.Muted) || !connectedAndStreamer1)
			{
				vol = hi0.DeviceVolume.CurrentVolume;
			}
			else
			{
				vol = hi1.DeviceVolume.CurrentVolume;
			}
			return vol;
		}

		/// <summary>
		/// Returns the smaller of the two values. Because it starts from 255, two inputs of 255
		/// give 255. Example: 40 and 70 give 40.
		/// </summary>
		private byte GetLowestVolume(byte leftVolume, byte rightVolume)
		{
			byte vol = 255;
			if (leftVolume < vol)
			{
				vol = leftVolume;
			}
			if (rightVolume < vol)
			{
				vol = rightVolume;
			}
			return vol;
		}

		/// <summary>
		/// The lowest device volume across connected instruments that have a connected device. It
		/// stays at 255 when no instrument qualifies.
		/// </summary>
		private byte GetLowestStreamerVolume()
		{
			byte vol = 255;
			IReadOnlyList<IHearingInstrument> instruments = this.hearingSystem.GetConnectedHearingInstruments();

			foreach (HearingInstrument item in instruments)
			{
				if (item.HasDevice && item.IsDeviceConnected)
				{
					byte currentVol = item.DeviceVolume.CurrentVolume;
					if (currentVol < vol)
					{
						vol = currentVol;
					}
				}
			}
			return vol;
		}

		/// <summary>
		/// Builds the program list sent under Programs. There is one entry for each non-favorite
		/// definition whose Index matches a program on the best-state instrument, keyed "0", "1"
		/// and onward in definition order. The key counter only advances when an entry is written,
		/// so a favorite or an unmatched definition leaves no gap. The watch later addresses
		/// programs by these keys, and PositionOfProgram counts them the same way.
		/// </summary>
		private Dictionary<string, object> GetPrograms()
		{
			var programInfos = programManager.AvailableProgramDefinitions;
			var programs = new Dictionary<string, object>();
			int programIndex = 0;
			if (programInfos.Count == 0)
			{
				programInfos = programManager.AvailableProgramDefinitions;
			}
			foreach (var item in programInfos)
			{
				if (item.Favorite == null)
				{
					var program = new Dictionary<string, object>();
					// The best-state instrument and its program list are fetched again for each
					// definition. An entry is produced for every program on that instrument whose
					// index matches the definition.
					var hiPrograms = this.hearingSystem.GetHearingInstrumentWithBestAvailableState().AllPrograms;
					foreach (var hiProgram in hiPrograms)
					{
						if (item.Index == (int)hiProgram.Index)
						{
							// Each entry combines two sources. The name and the TSG flag come from
							// the definition, while the type, environment, index, streamer flag
							// and feature models come from the instrument's program.
							program[ModelKey.ProgramType.RawValue] = ProgramType.TypeFromProgram(hiProgram);
							program[ModelKey.ProgramName.RawValue] = item.NameHi;
							program[ModelKey.ProgramEnvironment.RawValue] = hiProgram.UnifiedEnvironmentId;
							program[ModelKey.ProgramIndex.RawValue] = (int)hiProgram.Index;
							program[ModelKey.ProgramHasStreamer.RawValue] = hiProgram.HasDevice;
                            program[ModelKey.ProgramHasTsg.RawValue] = programManager.IsTSGEnabled(item);
                            program[ModelKey.AdvancedFeatures.RawValue] = AdvancedFeatureModelsForProgram(hiProgram);

                            //Smart Adjust
                            int selectedSmartAdjustment = smartAdjustmentDisabled;
							// The selection is passed by ref starting at -1. It stays -1 when the
							// program's adjustment has no selected definition.
							program[ModelKey.SmartAdjustments.RawValue] = SmartAdjustmentsForProgramIndex((int)hiProgram.Index, ref selectedSmartAdjustment);
							program[ModelKey.ProgramSmartAdjustmentSelection.RawValue] = selectedSmartAdjustment;

							programs[programIndex.ToString()] = program;
							programIndex++;
						}
					}
				}
			}
			return programs; 
		}

		/// <summary>
		/// Negates the connection setting and converts it to an integer.
		/// DisconnectWhenGoingToBackground true is sent as 0 and false as 1.
		/// </summary>
		private int GetDisconnectWhenGoingToBackground() => Convert.ToInt32(!Mvx.GetSingleton<IConnectionManagerConfiguration>().DisconnectWhenGoingToBackground);

		/*
		 * Create a complete model
		 */
		public Message BuildCompleteModelMessage()
		{
			// If no instrument is paired, the freshly created message is returned without any
			// keys.
			var message = this.deviceProtocol.CreateMessage();

			if (this.hearingSystem.AnyPairedHearingInstruments())
			{
				var piHIs = this.hearingSystem.GetPairedHearingInstruments();

				if (piHIs.Count > 0)
				{
					var programInfos = programManager.AvailableProgramDefinitions;

					// The left index and state are read unconditionally. The right values keep
					// their defaults of -1 and false unless HIRight is present.
					var piSelectedLeftProgramIndex = (int)this.hearingSystem.HILeft.SelectedProgramIndex;
					var piSelectedLeftProgramIsConnected = this.hearingSystem.HILeft.State >= HearingInstrumentState.Connected;

					//Setup variables with default values
					int piSelectedRightProgramIndex= -1;
					bool piSelectedRightProgramIsConnected = false;

					//Retreive info from HIs
					var piHearingSystemConfiguration = this.hearingSystem.GetHearingSystemConfiguration();

					//Write info to model
					message.AddInt(ModelKey.HearingSystemConfiguration, (int)piHearingSystemConfiguration);
					message.AddInt(ModelKey.ProductInfoPlatformLeft, (int)this.hearingSystem.HILeft.Info.ProductInfo.Platform);
					message.AddInt(ModelKey.ProductInfoPlatformRight, (int)this.hearingSystem.HIRight.Info.ProductInfo.Platform);

					if (this.hearingSystem.HIRight != null)
					{
						piSelectedRightProgramIndex = (int)this.hearingSystem.HIRight.SelectedProgramIndex;
						piSelectedRightProgramIsConnected = this.hearingSystem.HIRight.State >= HearingInstrumentState.Connected;
					}

					//Note: our cloud doesn't have a concept of streaming program 
					//and HI has no syncing setting attribute
					//so we need to update selectedProgramIndex0 and selectedProgramIndex1 based on the sync program setting.
					//This handles the use case that HI has a previous sync program and has an existing different right program.
					//E.g. user syncs e1 left and e1 right, then update right to e2, 
					//then update binaural control to only stream left switch program to e1 (update for sync settings both program can be thea same)
					if (piHearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralLeft)
					{
						// Mono left sends the left program in slot 0, and mono right sends the
						// right program in slot 0. In both cases slot 1 is -1. Binaural sends both
						// instrument indices as they are, unlike the partial SelectedProgramIndex1
						// branch, which sends -1 when the two sides match.
						message.AddInt(ModelKey.SelectedProgramIndex0, piSelectedLeftProgramIndex);
						message.AddInt(ModelKey.SelectedProgramIndex1, -1);
					}
					else if (piHearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralRight)
					{
						message.AddInt(ModelKey.SelectedProgramIndex0, piSelectedRightProgramIndex);
						message.AddInt(ModelKey.SelectedProgramIndex1, -1);
					}
					else //Model.HearingSystemConfiguration.Binaural
					{
						message.AddInt(ModelKey.SelectedProgramIndex0, piSelectedLeftProgramIndex);
						message.AddInt(ModelKey.SelectedProgramIndex1, piSelectedRightProgramIndex);
					}

					// The byte volume is sent widened to an int. The muted flag travels
					// separately, so a muted side still reports its stored volume.
					byte microphoneVolume = GetMicrophoneVolume();
					message.AddInt(ModelKey.MicrophoneAttenuation, microphoneVolume);
					message.AddBool(ModelKey.MicrophoneAttenuationMuted, IsMicrophoneVolumeMuted());

					//Change to true if any HI has a device connected
					message.AddBool(ModelKey.StreamerConnected, this.hearingSystem.AnyConnectedDevices());
					byte streamerVolume = GetStreamerVolume();
					message.AddInt(ModelKey.StreamerAttenuation, streamerVolume);
					message.AddBool(ModelKey.StreamerAttenuationMuted, IsStreamerVolumeMuted());

					// Bass and treble come only from the best-state instrument and are not
					// combined with the other side.
					var gain = this.hearingSystem.GetHearingInstrumentWithBestAvailableState().GainInfo;
					message.AddInt(ModelKey.Bass, gain.Bass);
					message.AddInt(ModelKey.Treble, gain.Treble);
					message.AddInt(ModelKey.Brand, (int)this.hearingSystem.HILeft.Info.ProductInfo.Brand);

					message.AddInt(ModelKey.DisconnectWhenGoingToBackground, this.GetDisconnectWhenGoingToBackground());

					var currentProgram = this.hearingSystem.GetHearingInstrumentWithBestAvailableState().GetSelectedProgram();
					// Each advanced feature is sent as the index of its current value within the
					// selected program of the best-state instrument, using the same feature names
					// as the update branches.
					message.AddInt(ModelKey.SpeechFocus, currentProgram.GetIndexOfCurrentFeatureValueForFeatureWithName("Speech.Focus"));
					message.AddInt(ModelKey.NoiseReduction, currentProgram.GetIndexOfCurrentFeatureValueForFeatureWithName("Pnr.Mode"));
					message.AddInt(ModelKey.WindFilter, currentProgram.GetIndexOfCurrentFeatureValueForFeatureWithName("WindNoiseReduction"));

                    //Look for programs on slots with the right parameters
                    bool pnrSupported = false;
                    // Looks for the Pnr.Mode descriptor on the first non-favorite definition whose
                    // matching instrument program is manual. The inner break runs as soon as one
                    // lookup is made, even if it returns null. The outer break stops the search
                    // once a descriptor has been found.
                    FeatureDescriptor pnrFeatureDescriptor = null;
                    int pnrMaxValue = 0;
                    foreach (var programInfo in programInfos)
                    {
                        if (programInfo.Favorite == null)
                        {


                            var piPrograms = this.hearingSystem.GetHearingInstrumentWithBestAvailableState().AllPrograms;
                            foreach (var program in piPrograms)
                            {
                                if (programInfo.Index == (int)program.Index)
                                {
                                    if (program.IsManualProgram)
                                    {
                                        if (pnrFeatureDescriptor == null)
                                        {
                                            pnrFeatureDescriptor = AdvancedFeatureForProgram(program, "Pnr.Mode");
                                            break;
                                        }
                                    }
                                }
                            }

                            if(pnrFeatureDescriptor != null)
                            { 
                                break;
                            }
                        }
                    }

                    if(pnrFeatureDescriptor != null)
                    {
                        pnrMaxValue = pnrFeatureDescriptor.FeatureValueDescriptors.Count;
                    }

                    // AdvancedFeaturePerEnvironment is set only when the descriptor lists exactly
                    // 8 values and every instrument the configuration uses is on the Niagara
                    // platform. Example: a binaural system with 8 values, a left Niagara and a
                    // right instrument on another platform gives false.
                    if (pnrMaxValue == 8)
                    {
                        if(piHearingSystemConfiguration ==Model.HearingSystemConfiguration.MonauralLeft)
                        {
                            if(this.hearingSystem.HILeft.Info.ProductInfo.Platform == Model.ProductInformationPlatform.Niagara)
                            { 
                                pnrSupported = true;
                            }
                        }
                        else if (piHearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralRight)
                        {
                            if(this.hearingSystem.HIRight.Info.ProductInfo.Platform == Model.ProductInformationPlatform.Niagara)
                            {
                                pnrSupported = true;
                            }
                        }
                        else
                        {
                            if((this.hearingSystem.HILeft.Info.ProductInfo.Platform == Model.ProductInformationPlatform.Niagara) &&
                                (this.hearingSystem.HIRight.Info.ProductInfo.Platform == Model.ProductInformationPlatform.Niagara))
                            {
                                pnrSupported = true;
                            }
                        }
                    }

					message.AddBool(ModelKey.AdvancedFeaturePerEnvironment, pnrSupported);

					message.AddBool(ModelKey.Connecting, this.hearingSystem.AnyConnectingHearingInstruments());
					// The entry-flow flag uses the non-nullable getter, unlike the three watch
					// preferences below, which go through GetWatchSettingsValue.
					message.AddBool(ModelKey.EntryFlowCompleted, this.persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed"));
					message.AddBool(ModelKey.InError, GetInErrorStatus());
					message.AddBool(ModelKey.SettingsCrownUsed, GetWatchSettingsValue("crown_adjustment_preference"));
					message.AddBool(ModelKey.SettingsCrownHapticFeedback, GetWatchSettingsValue("haptic_feedback_preference"));
					message.AddBool(ModelKey.SettingsShowSoundEnhancer, GetWatchSettingsValue("sound_enhancer_preference"));
					message.AddBool(ModelKey.BatteryLow, GetBatteryLowStatus());
					message.AddBool(ModelKey.DemoMode, GetDemoMode());

					/*Set battery level on watch?*/
					if (piHearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralLeft)
					{
						// A side that the configuration does not use is reported as -1. The
						// BatteryLow branch of BuildPartialModelMessageForKey uses the same
						// scheme, so the watch sees consistent values from either path.
						message.AddInt(ModelKey.BatteryLevelLeft, this.hearingSystem.HILeft.BatteryLevel);
						message.AddInt(ModelKey.BatteryLevelRight, -1);
					}
					else if (piHearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralRight)
					{
						message.AddInt(ModelKey.BatteryLevelLeft, -1);
						message.AddInt(ModelKey.BatteryLevelRight, this.hearingSystem.HIRight.BatteryLevel);
					}
					else //Model.HearingSystemConfiguration.Binaural
					{

						message.AddInt(ModelKey.BatteryLevelLeft, this.hearingSystem.HILeft.BatteryLevel);
						message.AddInt(ModelKey.BatteryLevelRight, this.hearingSystem.HIRight.BatteryLevel);
					}

					// Mix-in, charger state and charging support are sent for both sides whatever
					// the configuration, read directly from HILeft and HIRight.
					message.AddInt(ModelKey.MixInStateIndex0, GetMixInStateLeft());
					message.AddInt(ModelKey.MixInStateIndex1, GetMixInStateRight());

					message.AddInt(ModelKey.BatteryChargerStateLeft, (int)this.hearingSystem.HILeft.BatteryChargerState);
					message.AddInt(ModelKey.BatteryChargerStateRight, (int)this.hearingSystem.HIRight.BatteryChargerState);
                    message.AddBool(ModelKey.BatteryChargingSupportedLeft, this.hearingSystem.HILeft.BatteryChargingSupported);
                    message.AddBool(ModelKey.BatteryChargingSupportedRight, this.hearingSystem.HIRight.BatteryChargingSupported);                   

					message.AddBool(ModelKey.InCall, GetInCallState());
					message.AddBool(ModelKey.DeviceIsVisible, this.hearingSystem.GetDeviceVisibility(true));
					// The program list is built by GetPrograms, so its keys match the positions
					// that BuildPartialProgramMessageForKey and the update path use.
					message.AddModel(ModelKey.Programs, GetPrograms());

					// Favorites are keyed by their own counter over the program manager's
					// definitions that carry a Favorite, in that order. The FavoriteIsSelected
					// branch of UpdateModelFromMessage counts the same way to turn a received
					// position back into a definition.
					var favoriteDicts = new Dictionary<string, object>();
					int favoriteIndex = 0;
					foreach(var item in programManager.AvailableProgramDefinitions)
					{
						var favorite = item.Favorite;
						if (favorite != null)
						{
							var favoriteDict = new Dictionary<string, object>();
							favoriteDict[ModelKey.FavoriteId.RawValue] = favorite.Id;
							favoriteDict[ModelKey.FavoriteName.RawValue] = favorite.FriendlyName;
							favoriteDict[ModelKey.FavoriteProgramIndex.RawValue] = favorite.ProgramIndex;
							favoriteDict[ModelKey.FavoriteIsSelected.RawValue] = favorite.IsSelected;
							favoriteDicts[favoriteIndex.ToString()] = favoriteDict;
							favoriteIndex++;
						}
					}

					message.AddModel(ModelKey.Favorites, favoriteDicts);
				}
			}

			return message;
		}

		/*
		 * Create a partial model
		 */
		public Message BuildPartialModelMessageForKey(ModelKey key, Message message = null)
		{
			// When a message is passed in, values are added to it, so a caller can collect several
			// keys into one message. Otherwise a new one is created.
			if (message == null)
			{
				message = this.deviceProtocol.CreateMessage();
			}

			// If GetPairedHearingInstrument returns null, no key is written and the message comes
			// back unchanged. Keys not handled below are ignored in the same way.
			bool hasPairedHIs = true;
			var hi = this.hearingSystem.GetPairedHearingInstrument();
			if (hi == null)
			{
				hasPairedHIs = false;
			}

			if (hasPairedHIs)
			{
				// This program is used only by the three feature keys. It comes from the paired
				// instrument rather than the best-state instrument that the complete model uses.
				var program = hi.GetSelectedProgram(); //Use paired for now

				if (key == ModelKey.HearingSystemConfiguration)
				{
					var piHearingSystemConfiguration = this.hearingSystem.GetHearingSystemConfiguration();
					message.AddInt(ModelKey.HearingSystemConfiguration, (int)piHearingSystemConfiguration);
				}
				else if (key == ModelKey.ProductInfoPlatformLeft)
				{
					message.AddInt(ModelKey.ProductInfoPlatformLeft, (int)this.hearingSystem.HILeft.Info.ProductInfo.Platform);
				}
				else if (key == ModelKey.ProductInfoPlatformRight)
				{
					message.AddInt(ModelKey.ProductInfoPlatformRight, (int)this.hearingSystem.HIRight.Info.ProductInfo.Platform);
				}
				//Note: our cloud doesn't have a concept of streaming program 
				//and HI has no syncing setting attribute
				//so we need to update selectedProgramIndex0 and selectedProgramIndex1 based on the sync program setting.
				//This handles the use case that HI has a previous sync program and has an existing different right program.
				//E.g. user syncs e1 left and e1 right, then update right to e2, 
				//then update binaural control to only stream left switch program to e1 (update for sync settings both program can be thea same)
				else if (key == ModelKey.SelectedProgramIndex0)
				{
					// Unlike the complete model, which reads the instruments, the selected indices
					// here come from the program manager's left and right program information.
					message.AddInt(key, this.programManager.AvailableProgramInformationLeft.Index);
				}
				else if (key == ModelKey.SelectedProgramIndex1)
				{
					var leftIndex = this.programManager.AvailableProgramInformationLeft.Index;
					var rightIndex = this.programManager.AvailableProgramInformationRight.Index;
					// The right slot carries -1 when both sides use the same definition index.
					// Example: left 2 and right 2 send -1, while left 2 and right 5 send 5.
					var comparedIndex = (leftIndex == rightIndex) ? -1 : rightIndex;
					message.AddInt(key, comparedIndex);
				}
				else if (key == ModelKey.MicrophoneAttenuation)
				{
					byte microphoneVolume = GetMicrophoneVolume();
					message.AddInt(key, microphoneVolume);
				}
				else if (key == ModelKey.MicrophoneAttenuationMuted)
				{
					message.AddBool(key, IsMicrophoneVolumeMuted());
				}
				else if (key == ModelKey.StreamerAttenuation)
				{
					byte streamerVolume = GetStreamerVolume();
					message.AddInt(key, streamerVolume);
				}
				else if (key == ModelKey.StreamerAttenuationMuted)
				{
					message.AddBool(key, IsStreamerVolumeMuted());
				}
				else if (key == ModelKey.StreamerConnected)
				{
					message.AddBool(ModelKey.StreamerConnected, this.hearingSystem.AnyConnectedDevices());
				}
				else if (key == ModelKey.Bass)
				{
					message.AddInt(ModelKey.Bass, this.hearingSystem.GetHearingInstrumentWithBestAvailableState().GainInfo.Bass);
				}
				else if (key == ModelKey.Treble)
				{
					message.AddInt(ModelKey.Treble, this.hearingSystem.GetHearingInstrumentWithBestAvailableState().GainInfo.Treble);
				}
				else if (key == ModelKey.SpeechFocus)
				{
					var speechFocusValue = program.GetIndexOfCurrentFeatureValueForFeatureWithName("Speech.Focus");
					message.AddInt(ModelKey.SpeechFocus, speechFocusValue);
				}
				else if (key == ModelKey.NoiseReduction)
				{
					var noiseReductionValue = program.GetIndexOfCurrentFeatureValueForFeatureWithName("Pnr.Mode");
					message.AddInt(ModelKey.NoiseReduction, noiseReductionValue);
				}
				else if (key == ModelKey.WindFilter)
				{
					var windNoiseReductionValue = program.GetIndexOfCurrentFeatureValueForFeatureWithName("WindNoiseReduction");
					message.AddInt(ModelKey.WindFilter, windNoiseReductionValue);
				}
				else if (key == ModelKey.Connecting)
				{
					message.AddBool(ModelKey.Connecting, this.hearingSystem.AnyConnectingHearingInstruments());
				}
				else if (key == ModelKey.EntryFlowCompleted)
				{
					message.AddBool(ModelKey.EntryFlowCompleted, this.persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed"));
				}
				else if (key == ModelKey.InError)
				{
					message.AddBool(key, GetInErrorStatus());
				}
				else if (key == ModelKey.SettingsCrownUsed)
				{
					message.AddBool(key, GetWatchSettingsValue("crown_adjustment_preference"));
				}
				else if (key == ModelKey.SettingsCrownHapticFeedback)
				{
					message.AddBool(key, GetWatchSettingsValue("haptic_feedback_preference"));
				}
				else if (key == ModelKey.SettingsShowSoundEnhancer)
				{
					message.AddBool(key, GetWatchSettingsValue("sound_enhancer_preference"));
				}
				else if (key == ModelKey.BatteryLow)
				{
					// BatteryLow also carries both battery levels, so one key refreshes the
					// warning and the levels together. A side the configuration does not use is
					// sent as -1.
					message.AddBool(key, GetBatteryLowStatus());

					var piHearingSystemConfiguration = this.hearingSystem.GetHearingSystemConfiguration();
					if (piHearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralLeft)
					{
						message.AddInt(ModelKey.BatteryLevelLeft, this.hearingSystem.HILeft.BatteryLevel);
						message.AddInt(ModelKey.BatteryLevelRight, -1);
					}
					else if (piHearingSystemConfiguration == Model.HearingSystemConfiguration.MonauralRight)
					{
						message.AddInt(ModelKey.BatteryLevelLeft, -1);
						message.AddInt(ModelKey.BatteryLevelRight, this.hearingSystem.HIRight.BatteryLevel);
					}
					else //Model.HearingSystemConfiguration.Binaural
					{
						message.AddInt(ModelKey.BatteryLevelLeft, this.hearingSystem.HILeft.BatteryLevel);
						message.AddInt(ModelKey.BatteryLevelRight, this.hearingSystem.HIRight.BatteryLevel);
					}
				}
				else if (key == ModelKey.BatteryChargerStateLeft)
				{
					message.AddInt(ModelKey.BatteryChargerStateLeft, (int)this.hearingSystem.HILeft.BatteryChargerState);
				}
				else if (key == ModelKey.BatteryChargerStateRight)
				{
					message.AddInt(ModelKey.BatteryChargerStateRight, (int)this.hearingSystem.HIRight.BatteryChargerState);
				}
                else if (key == ModelKey.BatteryChargingSupportedLeft)
                {
                    message.AddBool(ModelKey.BatteryChargingSupportedLeft, this.hearingSystem.HILeft.BatteryChargingSupported);
                }
                else if (key == ModelKey.BatteryChargingSupportedRight)
                {
                    message.AddBool(ModelKey.BatteryChargingSupportedRight, this.hearingSystem.HIRight.BatteryChargingSupported);
                }
                else if (key == ModelKey.DemoMode)
				{
					message.AddBool(key, GetDemoMode());
				}
				else if (key == ModelKey.MixInStateIndex0)
				{
					message.AddInt(key, GetMixInStateLeft());
				}
				else if (key == ModelKey.MixInStateIndex1)
				{
					message.AddInt(key, GetMixInStateRight());
				}
				else if (key == ModelKey.InCall)
				{
					message.AddBool(key, GetInCallState());
				}
				else if (key == ModelKey.Programs)
				{
					// The whole program list is rebuilt and sent, not just the entries that
					// changed.
					message.AddModel(ModelKey.Programs, GetPrograms());
				}
				else if (key == ModelKey.DisconnectWhenGoingToBackground)
				{
					message.AddInt(ModelKey.DisconnectWhenGoingToBackground, this.GetDisconnectWhenGoingToBackground());
				}
				else if (key == ModelKey.DeviceIsVisible)
				{
					message.AddBool(key, this.hearingSystem.GetDeviceVisibility(true));
				}
			}

			return message;
		}

		/// <summary>
		/// Handles keys stored inside one program entry. The message is addressed by the path
		/// Programs, then position, then key, where position is counted the way GetPrograms keys
		/// entries. For these three keys the passed-in message is replaced rather than appended to.
		/// For a null program or any other key, the given or newly created message is returned
		/// unchanged.
		/// </summary>
		public Message BuildPartialProgramMessageForKey(ModelKey key, IProgram program, Message message = null)
		{
			if (message == null)
			{
				message = this.deviceProtocol.CreateMessage();
			}

			if (key == ModelKey.ProgramSmartAdjustmentSelection)
			{
				if (program != null)
				{
					// PositionOfProgram returns -1 when the program is not among the listed
					// definitions, and that value goes into the path as it is.
					var position = PositionOfProgram(program);
					// The selected definition index is looked up by both program index and
					// environment id, and sent as the entry's selection.
					var adjustment = this.smartManager.GetAdjustmentFromEnvironment((int)program.Index, (int)program.UnifiedEnvironmentId);
					var index = adjustment.SelectedDefinitionIndex;
					message = this.deviceProtocol.CreateMessage(new string[] { ModelKey.Programs.RawValue, position.ToString(), key.RawValue }, index);
				}
			}
			else if (key == ModelKey.SmartAdjustments)
			{
				if (program != null)
				{
					var position = PositionOfProgram(program);
					int selectedSmartAdjustment = smartAdjustmentDisabled;
					// Only the dictionary is sent. The selection that is written back through ref
					// is not used by this branch.
					var smartAdjustments = SmartAdjustmentsForProgramIndex((int)program.Index, ref selectedSmartAdjustment);
					message = this.deviceProtocol.CreateMessage(new string[] { ModelKey.Programs.RawValue, position.ToString(), key.RawValue }, smartAdjustments);
				}
			}
			else if (key == ModelKey.ProgramHasStreamer)
			{
				if (program != null)
                {
					var position = PositionOfProgram(program);
					var hasStreamer = program.HasDevice;
					// The streamer flag is sent as 1 or 0.
					message = this.deviceProtocol.CreateMessage(new string[] { ModelKey.Programs.RawValue, position.ToString(), key.RawValue }, Convert.ToInt32(hasStreamer));
				}
			}

			return message;
		}

        /// <summary>
        /// Finds the favorite's position in the favorite manager's list and appends a Favorites,
        /// position, FavoriteIsSelected entry. Because it appends, the caller's message keeps its
        /// earlier content. An unknown id gives position -1, so FavoriteAtPosition returns null and
        /// nothing is appended.
        /// </summary>
        public Message BuildPartialFavoriteMessageForKey(ModelKey key, int favoriteId, Message message = null)
		{
			if (message == null)
			{
				message = this.deviceProtocol.CreateMessage();
			}

			if (key == ModelKey.FavoriteIsSelected)
			{
				var position = PositionOfFavoriteId(favoriteId);
				var favorite = FavoriteAtPosition(position);
				if (favorite != null) 
				{
					var isSelected = favorite.IsSelected;
					var partialMessage = this.deviceProtocol.CreateMessage(new string[] { ModelKey.Favorites.RawValue, position.ToString(), key.RawValue }, isSelected);
					message.Append(partialMessage);
				}
			}

			return message;
		}

        /// <summary>
        /// Same path as the id overload, but this one replaces the message instead of appending to
        /// it. Nothing changes when the favorite is null or is not in the favorite manager's list.
        /// </summary>
        public Message BuildPartialFavoriteMessageForKey(ModelKey key, Favorite favorite, Message message = null)
        {
            if (message == null)
            {
                message = this.deviceProtocol.CreateMessage();
            }
            if (key == ModelKey.FavoriteIsSelected)
            {
                if(favorite != null)
                {
                    var favoriteIndex = PositionOfFavorite(favorite);
                    if(favoriteIndex != -1)
                    {
                        var isSelected = favorite.IsSelected;

                        message = this.deviceProtocol.CreateMessage(new string[] { ModelKey.Favorites.RawValue, favoriteIndex.ToString(), key.RawValue }, isSelected);
                    }
                }      
            }         

            return message;
        }

        /// <summary>
        /// Applies a received message to the instruments and managers. The index is -1 for a
        /// top-level call. When UpdateFromArrayMessage calls it, index is the entry's position
        /// under Programs or Favorites, which the ProgramSmartAdjustmentSelection and
        /// FavoriteIsSelected branches need. Observer notifications are disabled while the keys are
        /// applied and re-enabled after the loop. When nothing is paired, the whole message is
        /// ignored.
        /// </summary>
        public void UpdateModelFromMessage(Message message, int index = -1)
		{
			var piHIs = this.hearingSystem.GetPairedHearingInstruments();
			if (piHIs.Count > 0)
			{
				var notifier = this.deviceManager.ModelObserver;
				notifier.DisableUpdateNotifications();

				var keys = message.Keys;
				foreach (var key in keys)
				{
					if (key == ModelKey.SelectedProgramIndex0)
					{
                        // Only a non-favorite definition with a matching Index is selected, and
                        // the tracker is told the resulting selection. An index with no match
                        // leaves the current program unchanged.
                        var programIndex = message.GetInt(ModelKey.SelectedProgramIndex0);
                        foreach (var item in programManager.AvailableProgramDefinitions)
                        {
                            if (item.Favorite == null)
                            {
                                if (item.Index == programIndex)
                                {
                                    this.programManager.ChangeSelectedProgram(item, true);
                                    WatchTracker.ProgramChanged((int)programManager.GetCurrentSelectedProgramIndex(), programManager.GetCurrentSelectedEnvironmentID(), programManager.IsInFavorite);
                                    break;
                                }
                            }
                        }
					}
					else if (key == ModelKey.MicrophoneAttenuation)
					{
						// The received value is cast to byte and written to both instruments,
						// without checking connection state or configuration.
						var volume = message.GetInt(key);

						//p = prev volume in ui, m= current volume from ui slider, c = current volume in HI
						var p = VolumeMapper.FromVolumeToUi(this.hearingSystem.HILeft.MicrophoneVolume.CurrentVolume);

						// The volume is read, changed and assigned back to the instrument
						// property, so the property setter receives the new value.
						var hiVolumeLeft = this.hearingSystem.HILeft.MicrophoneVolume;
						hiVolumeLeft.CurrentVolume = (byte)volume;
						this.hearingSystem.HILeft.MicrophoneVolume = hiVolumeLeft;

						var hiVolumeRight = this.hearingSystem.HIRight.MicrophoneVolume;
						hiVolumeRight.CurrentVolume = (byte)volume;
						this.hearingSystem.HIRight.MicrophoneVolume = hiVolumeRight;

						//converted back from UI number to slider position. See VolumeTypeConverter TransformFromItem
						var m = ((float)volume / 254) - 1;

						// Example of the slider conversion: a volume of 127 gives 127/254 - 1 =
						// -0.5, 254 gives 0 and 0 gives -1. The tracker receives the earlier UI
						// value p and the new UI value.
						WatchTracker.MicrophoneVolume(p, VolumeMapper.FromSliderToUi(m), programManager.GetCurrentSelectedEnvironmentID(), (int)programManager.GetCurrentSelectedProgramIndex(), "Volume", programManager.IsInFavorite);

					}
					else if (key == ModelKey.MicrophoneAttenuationMuted)
					{
						var muted = message.GetBool(key);

						var hiVolumeLeft = this.hearingSystem.HILeft.MicrophoneVolume;
						hiVolumeLeft.Muted = muted;
						this.hearingSystem.HILeft.MicrophoneVolume = hiVolumeLeft;

						var hiVolumeRight = this.hearingSystem.HIRight.MicrophoneVolume;
						hiVolumeRight.Muted = muted;
						this.hearingSystem.HIRight.MicrophoneVolume = hiVolumeRight;
						
						WatchTracker.MicrophoneMute(muted, (uint)programManager.GetCurrentSelectedProgramIndex(), (int)programManager.GetCurrentSelectedEnvironmentID(), programManager.IsInFavorite);
					}
					else if (key == ModelKey.StreamerAttenuation)
					{
						var volume = message.GetInt(key);

						// The previous UI value is taken before either side is overwritten, so the
						// tracker can compare it with the new one.
						var previousDeviceVolume = VolumeMapper.FromVolumeToUi(this.hearingSystem.HILeft.DeviceVolume.CurrentVolume);
						var hiVolumeLeft = this.hearingSystem.HILeft.DeviceVolume;
						hiVolumeLeft.CurrentVolume = (byte)volume;
						this.hearingSystem.HILeft.DeviceVolume = hiVolumeLeft;

						var hiVolumeRight = this.hearingSystem.HIRight.DeviceVolume;
						hiVolumeRight.CurrentVolume = (byte)volume;
						this.hearingSystem.HIRight.DeviceVolume = hiVolumeRight;

                        //converted back from UI number to slider position. See VolumeTypeConverter TransformFromItem
                        var m = ((float)volume / 254) - 1;
                        // The device type for tracking is taken from the program manager's
                        // selected program.
                        WatchTracker.StreamerVolume(previousDeviceVolume, VolumeMapper.FromSliderToUi(m), programManager.GetCurrentSelectedEnvironmentID(), (int)programManager.GetCurrentSelectedProgramIndex(), programManager.GetCurrentSelectedProgram().DeviceType.ToString(), programManager.IsInFavorite);
					}
					else if (key == ModelKey.StreamerAttenuationMuted)
					{
						var muted = message.GetBool(key);

						var hiVolumeLeft = this.hearingSystem.HILeft.DeviceVolume;
						hiVolumeLeft.Muted = muted;
						this.hearingSystem.HILeft.DeviceVolume = hiVolumeLeft;

						var hiVolumeRight = this.hearingSystem.HIRight.DeviceVolume;
						hiVolumeRight.Muted = muted;
						this.hearingSystem.HIRight.DeviceVolume = hiVolumeRight;

                        WatchTracker.StreamerMute(muted, (uint)programManager.GetCurrentSelectedProgramIndex(), (int)programManager.GetCurrentSelectedEnvironmentID(), programManager.GetCurrentSelectedProgram().DeviceType.ToString(), programManager.IsInFavorite);
					}
					else if (key == ModelKey.Bass)
					{
						// The same bass value goes to both sides. The tracker call comes before
						// the values are assigned back to HILeft and HIRight.
						var bass = message.GetInt(key);

						var hiBassLeft = this.hearingSystem.HILeft.GainInfo;
						hiBassLeft.Bass = bass;

						var hiBassRight = this.hearingSystem.HIRight.GainInfo;
						hiBassRight.Bass = bass;
						WatchTracker.Bass(this.hearingSystem.HILeft.GainInfo.Bass, hiBassLeft.Bass, this.hearingSystem.HIRight.GainInfo.Bass, hiBassRight.Bass, programManager.GetCurrentSelectedEnvironmentID(), (uint)programManager.GetCurrentSelectedProgramIndex(), programManager.IsInFavorite);
						this.hearingSystem.HILeft.GainInfo = hiBassLeft;
						this.hearingSystem.HIRight.GainInfo = hiBassRight;
					}
					else if (key == ModelKey.Treble)
					{
						// Handled the same way as bass, including the order of the tracker call
						// and the assignments back.
						var treble = message.GetInt(key);

						var hiTrebleLeft = this.hearingSystem.HILeft.GainInfo;
						hiTrebleLeft.Treble = treble;

						var hiTrebleRight = this.hearingSystem.HIRight.GainInfo;
						hiTrebleRight.Treble = treble;

						WatchTracker.Treble(this.hearingSystem.HILeft.GainInfo.Treble, hiTrebleLeft.Treble, this.hearingSystem.HIRight.GainInfo.Treble, hiTrebleRight.Treble, programManager.GetCurrentSelectedEnvironmentID(), (uint)programManager.GetCurrentSelectedProgramIndex(), programManager.IsInFavorite);
						this.hearingSystem.HILeft.GainInfo = hiTrebleLeft;
						this.hearingSystem.HIRight.GainInfo = hiTrebleRight;
					}
					else if (key == ModelKey.SpeechFocus)
					{
						// The feature value is an index into the feature's value list, matching
						// what GetIndexOfCurrentFeatureValueForFeatureWithName sends.
						var value = message.GetInt(key);

						var hiSpeechFocusLeft = this.hearingSystem.HILeft;
						var hiSpeechFocusRight = this.hearingSystem.HIRight;
						// The feature is set only on instruments in the Connected state. A side
						// that is connecting or disconnected keeps its value.
						if (hiSpeechFocusLeft.State == HearingInstrumentState.Connected)
							hiSpeechFocusLeft.GetSelectedProgram().SetCurrentFeatureValueToFeatureValueWithIndex("Speech.Focus", value, true);
						if (hiSpeechFocusRight.State == HearingInstrumentState.Connected)
							hiSpeechFocusRight.GetSelectedProgram().SetCurrentFeatureValueToFeatureValueWithIndex("Speech.Focus", value, true);

						// After setting, tracking reads the feature's value name from the paired
						// instrument's selected program.
						var piHI = this.hearingSystem.GetPairedHearingInstrument();
						var program = piHI.GetSelectedProgram();
						WatchTracker.Speech(program.GetCurrentFeatureValueNameForFeatureWithName("Speech.Focus"), programManager.GetCurrentSelectedEnvironmentID(), (uint)programManager.GetCurrentSelectedProgramIndex(), programManager.IsInFavorite);

					}
					else if (key == ModelKey.NoiseReduction)
					{
						var value = message.GetInt(key);

						var hiPnrLeft = this.hearingSystem.HILeft;
						var hiPnrRight = this.hearingSystem.HIRight;
						if (hiPnrLeft.State == HearingInstrumentState.Connected)
							hiPnrLeft.GetSelectedProgram().SetCurrentFeatureValueToFeatureValueWithIndex("Pnr.Mode", value, true);
						if (hiPnrRight.State == HearingInstrumentState.Connected)
							hiPnrRight.GetSelectedProgram().SetCurrentFeatureValueToFeatureValueWithIndex("Pnr.Mode", value, true);

						var piHI = this.hearingSystem.GetPairedHearingInstrument();
						var program = piHI.GetSelectedProgram();
						WatchTracker.Noise(program.GetCurrentFeatureValueNameForFeatureWithName("Pnr.Mode"), programManager.GetCurrentSelectedEnvironmentID(), (uint)programManager.GetCurrentSelectedProgramIndex(), programManager.IsInFavorite);

					}
					else if (key == ModelKey.WindFilter)
					{
						var value = message.GetInt(key);

						var hiWfLeft = this.hearingSystem.HILeft;
						var hiWfRight = this.hearingSystem.HIRight;
						if (hiWfLeft.State == HearingInstrumentState.Connected)
							hiWfLeft.GetSelectedProgram().SetCurrentFeatureValueToFeatureValueWithIndex("WindNoiseReduction", value, true);
						if (hiWfRight.State == HearingInstrumentState.Connected)
							hiWfRight.GetSelectedProgram().SetCurrentFeatureValueToFeatureValueWithIndex("WindNoiseReduction", value, true);

						var piHI = this.hearingSystem.GetPairedHearingInstrument();
						var program = piHI.GetSelectedProgram();
						WatchTracker.Wind(program.GetCurrentFeatureValueNameForFeatureWithName("WindNoiseReduction"), programManager.GetCurrentSelectedEnvironmentID(), (uint)programManager.GetCurrentSelectedProgramIndex(), programManager.IsInFavorite);

					}
					else if (key == ModelKey.Programs)
					{
						// Each entry in the Programs array is applied recursively, with its key as
						// the index.
						var programsMessage = message.GetMessage(ModelKey.Programs);
						this.UpdateFromArrayMessage(programsMessage);
					}
					else if (key == ModelKey.ProgramSmartAdjustmentSelection)
					{
                        // A top-level call with index -1 is ignored here, because the selection
                        // only makes sense inside a program entry.
                        if (index != -1)
                        {
                            // Here index is the array position of the program entry, so it is
                            // counted over the same definitions that GetPrograms emitted.
                            var programInfo = WatchProgramDefinitions().ElementAt(index);
                            var selectedIndexValue = message.GetInt(ModelKey.ProgramSmartAdjustmentSelection);
                            
                            int selectedSmartAdjustment = smartAdjustmentDisabled;
                            // Only the ref result is used, to learn which definition is currently
                            // selected. The returned dictionary is discarded.
                            this.SmartAdjustmentsForProgramIndex(programInfo.Index, ref selectedSmartAdjustment);

                            var adjustment = this.smartManager.GetAdjustmentFromEnvironment((int)programInfo.Index);
                            // There are three cases. Receiving -1 while something is selected
                            // undoes that definition on both sides and clears the selection. A
                            // different value within range applies that definition on both sides
                            // and selects it. An equal or out-of-range value does nothing. Example
                            // with definition 1 selected: receiving 1 does nothing, 0 applies
                            // definition 0, and -1 undoes definition 1.
                            if (selectedIndexValue == -1 && selectedSmartAdjustment != smartAdjustmentDisabled)
                            {
                                WatchTracker.QuickButton(adjustment.Adjustments[selectedSmartAdjustment].EnvironmentId, (int)programInfo.Index, adjustment.Adjustments[selectedSmartAdjustment].Id, false);
                                this.smartManager.ApplyUndoAdjustmentToInstrument(this.hearingSystem.HILeft, adjustment, adjustment.Adjustments[selectedSmartAdjustment]);
                                this.smartManager.ApplyUndoAdjustmentToInstrument(this.hearingSystem.HIRight, adjustment, adjustment.Adjustments[selectedSmartAdjustment]);
                                adjustment.SelectDefinitionWithIndex(-1);
                            }
                            else if (selectedIndexValue != selectedSmartAdjustment && selectedIndexValue != -1)
                            {
                                if (0 <= selectedIndexValue && selectedIndexValue < adjustment.Adjustments.Count)
                                {
                                    var adjustmentDef = adjustment.Adjustments[selectedIndexValue];
                                    this.smartManager.ApplyAdjustmentToInstrument(this.hearingSystem.HILeft, adjustment, adjustmentDef);
                                    this.smartManager.ApplyAdjustmentToInstrument(this.hearingSystem.HIRight, adjustment, adjustmentDef);
                                    adjustment.SelectDefinitionWithIndex(selectedIndexValue);
                                    WatchTracker.QuickButton(adjustmentDef.EnvironmentId, (int)programInfo.Index, adjustmentDef.Id, true);
                                }
                            }
                        }
					}
					else if (key == ModelKey.Favorites)
					{
						var favoritesMessage = message.GetMessage(ModelKey.Favorites);
						this.UpdateFromArrayMessage(favoritesMessage);
					} 
                    else if(key == ModelKey.FavoriteIsSelected)
                    {
                        // A false value is ignored. A true value selects the definition at
                        // position index, counted over definitions that carry a Favorite, the same
                        // way the complete model keys favorites.
                        var isSelected = message.GetBool(ModelKey.FavoriteIsSelected);
                        if(isSelected)
                        {
                            var favoriteIndex = 0;
                            foreach (var item in programManager.AvailableProgramDefinitions)
                            {
                                if (item.Favorite != null)
                                {
                                    if (index == favoriteIndex)
                                    {
                                        this.programManager.ChangeSelectedProgram(item, true);
                                        WatchTracker.ProgramChanged((int)programManager.GetCurrentSelectedProgramIndex(), programManager.GetCurrentSelectedEnvironmentID(), programManager.IsInFavorite);
										break;
                                    }
                                    favoriteIndex++;
                                }
                            }
                        }            
                    }
                }

				// Notifications are enabled again only after every key in this message has been
				// applied.
				notifier.EnableUpdateNotifications();
			}
		}

		/// <summary>
		/// Every raw key must parse as a decimal integer, because int.Parse throws otherwise. Each
		/// value is read as a nested message and applied with its key as the index.
		/// </summary>
		private void UpdateFromArrayMessage(Message arrayMessage)
		{
			foreach (var rawKey in arrayMessage.RawKeys)
			{
				var itemMessage = arrayMessage.GetMessage(rawKey);
				this.UpdateModelFromMessage(itemMessage, int.Parse(rawKey));
			}
		}
		
		/// <summary>
		/// The definitions in the order GetPrograms keys them: no favorites, and only those matched
		/// on the best-state instrument.
		/// </summary>
		private IEnumerable<ProgramInformation> WatchProgramDefinitions()
		{
			// The best-state instrument's programs are read once and then reused by the lazy
			// filter.
			var hiPrograms = this.hearingSystem.GetHearingInstrumentWithBestAvailableState().AllPrograms;
			return programManager.AvailableProgramDefinitions.Where(item => item.Favorite == null && hiPrograms.Any(hiProgram => item.Index == (int)hiProgram.Index));
		}

		/// <summary>
		/// Returns the program's position in the watch list, or -1 for null or no match. Example:
		/// the definitions P0, a favorite and P3, with P0 and P3 both present on the instrument,
		/// put P3 at position 1.
		/// </summary>
		private int PositionOfProgram(IProgram program)
		{
			if (program != null)
			{
				// Positions are counted as GetPrograms keys them.
				var index = 0;
				foreach (var item in WatchProgramDefinitions())
				{
					if (item.Index == (int)program.Index)
                    {
						return index;
                    }
					index++;
				}
			}
			return -1;
		}

		/// <summary>
		/// Matches by Id in the favorite manager's list order. It returns -1 when the favorite is
		/// null or absent.
		/// </summary>
		private int PositionOfFavorite(Favorite favorite)
		{
			if(favorite != null)
			{
				var index = 0;
				foreach (var item in favoriteManager.Favorites)
                {
					if(item.Id == favorite.Id)
					{
						return index;
					}
					index++;
                }
			}
			return -1;
		}

		/// <summary>
		/// A favoriteId of -1 returns -1 without searching. Any other id is matched in the favorite
		/// manager's list order.
		/// </summary>
		private int PositionOfFavoriteId(int favoriteId)
        {
			if(favoriteId != -1)
            {
				var index = 0;
				foreach (var item in favoriteManager.Favorites)
                {
					if(item.Id == favoriteId)
                    {
						return index;
                    }
					index++;
                }
            }
			return -1;
        }

		/// <summary>
		/// Returns the first favorite with that id, or null when none matches.
		/// </summary>
		private Favorite FavoriteWithId(int favoriteId)
		{
			foreach (var item in favoriteManager.Favorites)
			{
				if (item.Id == favoriteId)
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Any position other than -1 indexes the list directly. It relies on callers passing
		/// positions from PositionOfFavoriteId.
		/// </summary>
		private Favorite FavoriteAtPosition(int position)
		{
			if(position != -1)
            {
				return favoriteManager.Favorites[position];
			}

			return null;
		}	

        /// <summary>
        /// Produces up to three entries, for speech focus, noise reduction and wind, keyed
        /// contiguously from "0". A feature the program does not describe is left out.
        /// </summary>
        private Dictionary<string, object> AdvancedFeatureModelsForProgram(IProgram program)
            {
                var features = new Dictionary<string, object>();
                var index = 0;
                AdvancedFeatureModelForProgram(program, ref index, FeatureType.Speech, "Speech.Focus", features);
                AdvancedFeatureModelForProgram(program, ref index, FeatureType.Noise, "Pnr.Mode", features);
                AdvancedFeatureModelForProgram(program, ref index, FeatureType.Wind, "WindNoiseReduction", features);
                return features;
            }
            
            private void AdvancedFeatureModelForProgram(IProgram program, ref int index, FeatureType type, string featureName, Dictionary<string, object> featureModels)
            {
                var featureDescriptor = AdvancedFeatureForProgram(program, featureName);
                if (featureDescriptor != null)
                {
                    
                    var featureModel = new Dictionary<string, object>();
                    var indexOfCurrentFeatureValue = program.GetIndexOfCurrentFeatureValueForFeatureWithName(featureName);
                    var featureValueCount = featureDescriptor.FeatureValueDescriptors.Count;
                    featureModel[ModelKey.AdvancedFeatureType.RawValue] = type.RawValue;
                    featureModel[ModelKey.AdvancedFeatureValue.RawValue] = indexOfCurrentFeatureValue;
                    featureModel[ModelKey.AdvancedFeatureSpan.RawValue] = featureValueCount;
                    featureModels[index.ToString()] = featureModel;
                    // The counter advances only when an entry is written. Example: a program with
                    // no speech focus descriptor puts noise at "0" and wind at "1".
                    index = index + 1;
                }
            }
            
            /// <summary>
            /// True when the program has a descriptor for that feature name.
            /// </summary>
            private bool IsAdvancedFeatureEnabledForProgram(IProgram program, string featureName)
            {
                return (AdvancedFeatureForProgram(program, featureName) != null);
            }
    
        /// <summary>
        /// Every feature lookup in this class goes through this wrapper, both for building the
        /// feature models and for the Pnr.Mode search.
        /// </summary>
        private FeatureDescriptor AdvancedFeatureForProgram(IProgram program, string featureName)
        {
            return program.GetFeatureDescriptorForFeatureWithName(featureName);
        }

        /// <summary>
        /// Produces one entry for each adjustment definition of the program, titled with the
        /// resource string for the definition's Key in the resource culture. The ref value is set
        /// to the position where SelectedDefinition compares equal with ==. It is left untouched
        /// otherwise, so callers pre-set it to -1.
        /// </summary>
        private Dictionary<string, object> SmartAdjustmentsForProgramIndex(int programIndex, ref int selectedSmartAdjustment)
		{
			var smartAdjustments = new Dictionary<string, object>();
			int index = 0;

			var adjustment = this.smartManager.GetAdjustmentFromEnvironment(programIndex);
			foreach (var smartAdjustment in adjustment.Adjustments)
			{
				var smartAdjustmentModel = new Dictionary<string, object>();

				smartAdjustmentModel[ModelKey.SmartAdjustmentTitle.RawValue] = Resources.Strings.ResourceManager.GetString(smartAdjustment.Key, Resources.Strings.Culture);
				if (adjustment.SelectedDefinition == smartAdjustment)
				{
					selectedSmartAdjustment = index;
				}
				smartAdjustments[index.ToString()] = smartAdjustmentModel;
				index++;
			}

			return smartAdjustments;
		}
	}
}
