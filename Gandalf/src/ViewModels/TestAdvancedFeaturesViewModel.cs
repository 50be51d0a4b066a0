/*
 * Backs a page of advanced hearing-instrument features. For each named Sound Enhancer or Tinnitus
 * Manager feature, it exposes whether the label and the modify button are enabled and the display
 * name of the current value. Every getter reads live from the selected programs of the current
 * hearing system's instruments, and nothing is cached. Commands either reset a whole feature group
 * or step one feature to its next value on each connected instrument. The view model subscribes to
 * the hearing model, to both instruments and to their programs, and any relevant change raises
 * notifications for every property so that all bindings re-read.
 */
using System;
using MvvmCross.Platform;
using MvvmCross.Core.ViewModels;
using Model;
using System.ComponentModel;
using Common;

namespace Gandalf.ViewModels
{
	public class TestAdvancedFeaturesViewModel : MvxViewModel, IDisposable
	{
		public MvxCommand OnResetSoundEnhancerCommand { get; private set; }
		public MvxCommand OnModifySoundEnhancerPNRCommand { get; private set; }
		public MvxCommand OnModifySoundEnhancerBeamwidthLevelCommand { get; private set; }
		public MvxCommand OnModifySoundEnhancerBandsplitLevelCommand { get; private set; }
		public MvxCommand OnModifySoundEnhancerSpeechFocusCommand { get; private set; }
		public MvxCommand OnModifySoundEnhancerWindNoiseReductionCommand { get; private set; }
		public MvxCommand OnResetTinnitusManagerCommand { get; private set; }
		public MvxCommand OnModifyTinnitusManagerAmplitudeModulationCommand { get; private set; }
		public MvxCommand OnModifyTinnitusManagerHighpassCutoffFrequencyCommand { get; private set; }
		public MvxCommand OnModifyTinnitusManagerLowpassCutoffFrequencyCommand { get; private set; }
		public MvxCommand OnModifyTinnitusManagerNatureSoundsUnifiedCommand { get; private set; }

		IHearingModel hearingModel;
		IHearingSystem hearingSystem;
		IHearingInstrument hiLeft;
		IHearingInstrument hiRight;

		/// <summary>
		/// Applies the predicate to the selected program of the instrument from
		/// GetConnectedHearingInstrument. When that call returns null the result is false, so with
		/// nothing connected both reset buttons report not allowed.
		/// </summary>
		private bool EvaluateSelectedProgram(Func<IProgram, bool> predicate)
		{
			var hi = hearingSystem.GetConnectedHearingInstrument();
			if (hi != null)
			{
				if (predicate(hi.GetSelectedProgram()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A feature counts as enabled only when the system is fully connected and, if binaural,
		/// both instruments have the same selected program index. The given side's selected program
		/// must then report a non-null current value name for the feature. Example: binaural with
		/// left on program 1 and right on program 2 gives false for every feature, even one that
		/// both programs support.
		/// </summary>
		private bool IsFeatureEnabled(string featureName, HearingInstrumentSide side)
		{
			if (hearingSystem.HearingSystemFullyConnected())
			{
				var hearingSystemConfiguration = hearingSystem.GetHearingSystemConfiguration();
				if (hearingSystemConfiguration != HearingSystemConfiguration.Binaural || hiLeft.SelectedProgramIndex == hiRight.SelectedProgramIndex)
				{
					var program = hearingSystem.GetHearingInstrumentForSide(side).GetSelectedProgram();
					if (program.GetCurrentFeatureValueNameForFeatureWithName(featureName) != null)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Takes the side from GetConnectedHearingInstrument and defers to the side-specific
		/// overload. It returns false when no instrument is connected.
		/// </summary>
		private bool IsFeatureEnabled(string featureName)
		{
			var hi = hearingSystem.GetConnectedHearingInstrument();
			if (hi != null)
			{
				return IsFeatureEnabled(featureName, hi.Side);
			}
			return false;
		}

		/// <summary>
		/// Returns the feature's current value name on the given side, or "N/A" in four cases.
		/// These are a None configuration, a connected binaural pair on different program indexes,
		/// an instrument that is only Paired, or a program with no value for the feature. It checks
		/// instrument states itself rather than calling HearingSystemFullyConnected.
		/// </summary>
		private string GetCurrentFeatureValueNameForFeature(string featureName, HearingInstrumentSide side)
		{
			var hearingSystemConfiguration = hearingSystem.GetHearingSystemConfiguration();
			if (hearingSystemConfiguration != HearingSystemConfiguration.None)
			{
				// The program-index match is required only when the system is binaural and both
				// instruments are Connected. If either side is in another state, the requested
				// side's program is read whatever the other side has selected.
				if (!(hearingSystemConfiguration == HearingSystemConfiguration.Binaural && hiLeft.State == HearingInstrumentState.Connected && hiRight.State == HearingInstrumentState.Connected) || hiLeft.SelectedProgramIndex == hiRight.SelectedProgramIndex)
				{
					var hi = hearingSystem.GetHearingInstrumentForSide(side);
					if (hi.State != HearingInstrumentState.Paired)
					{
						var program = hi.GetSelectedProgram();
						string featureValueName = program.GetCurrentFeatureValueNameForFeatureWithName(featureName);
						if (featureValueName != null) return featureValueName;
					}
				}
			}
			return "N/A";
		}

		/// <summary>
		/// Chooses the side from the instrument with the best available state. If even that
		/// instrument is only Paired, the result is "N/A" without calling the overload.
		/// </summary>
		private string GetCurrentFeatureValueNameForFeature(string featureName)
		{
			var hi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
			if (hi.State != HearingInstrumentState.Paired) return GetCurrentFeatureValueNameForFeature(featureName, hi.Side);
			return "N/A";
		}

		#region Sound Enhancer

		/// <summary>
		/// Each feature below has three properties. ValueLabelEnabled and ModifyAllowed both call
		/// IsFeatureEnabled, and CurrentValue calls GetCurrentFeatureValueNameForFeature, all with
		/// the same feature-name string. That string must match the one in the feature's OnModify
		/// handler so that the button steps the feature the label shows.
		/// </summary>
		public bool ResetSoundEnhancerAllowed
		{
			get
			{
				return EvaluateSelectedProgram((p) => p.AnyChangedSoundEnhancerFeatures());
			}
		}

		public bool SoundEnhancerPNRValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Pnr.Mode");
			}
		}

		public string SoundEnhancerPNRCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Pnr.Mode");
			}
		}

		public bool ModifySoundEnhancerPNRAllowed
		{
			get
			{
				return IsFeatureEnabled("Pnr.Mode");
			}
		}

		public bool SoundEnhancerBeamwidthLevelValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Directionality.BeamwidthLevel");
			}
		}

		public string SoundEnhancerBeamwidthLevelCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Directionality.BeamwidthLevel");
			}
		}

		public bool ModifySoundEnhancerBeamwidthLevelAllowed
		{
			get
			{
				return IsFeatureEnabled("Directionality.BeamwidthLevel");
			}
		}

		public bool SoundEnhancerBandsplitLevelValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Directionality.BandsplitLevel");
			}
		}

		public string SoundEnhancerBandsplitLevelCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Directionality.BandsplitLevel");
			}
		}

		public bool ModifySoundEnhancerBandsplitLevelAllowed
		{
			get
			{
				return IsFeatureEnabled("Directionality.BandsplitLevel");
			}
		}

		public bool SoundEnhancerSpeechFocusValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Speech.Focus");
			}
		}

		public string SoundEnhancerSpeechFocusCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Speech.Focus");
			}
		}

		public bool ModifySoundEnhancerSpeechFocusAllowed
		{
			get
			{
				return IsFeatureEnabled("Speech.Focus");
			}
		}

		public bool SoundEnhancerWindNoiseReductionValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("WindNoiseReduction");
			}
		}

		public string SoundEnhancerWindNoiseReductionCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("WindNoiseReduction");
			}
		}

		public bool ModifySoundEnhancerWindNoiseReductionAllowed
		{
			get
			{
				return IsFeatureEnabled("WindNoiseReduction");
			}
		}

		#endregion

		#region Tinnitus Manager

		/// <summary>
		/// Reset is offered when the selected program of the connected instrument reports any
		/// changed Tinnitus Manager feature.
		/// </summary>
		public bool ResetTinnitusManagerAllowed
		{
			get
			{
				return EvaluateSelectedProgram((p) => p.AnyChangedTinnitusManagerFeatures());
			}
		}

		public bool TinnitusManagerAmplitudeModulationValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Tsg.AmplitudeModulationAttenuation");
			}
		}

		public string TinnitusManagerAmplitudeModulationCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Tsg.AmplitudeModulationAttenuation");
			}
		}

		public bool ModifyTinnitusManagerAmplitudeModulationAllowed
		{
			get
			{
				return IsFeatureEnabled("Tsg.AmplitudeModulationAttenuation");
			}
		}

		public bool TinnitusManagerHighpassCutoffFrequencyValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Tsg.HighpassCutoffFrequency");
			}
		}

		public string TinnitusManagerHighpassCutoffFrequencyCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Tsg.HighpassCutoffFrequency");
			}
		}

		public bool ModifyTinnitusManagerHighpassCutoffFrequencyAllowed
		{
			get
			{
				return IsFeatureEnabled("Tsg.HighpassCutoffFrequency");
			}
		}

		public bool TinnitusManagerLowpassCutoffFrequencyValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Tsg.LowpassCutoffFrequency");
			}
		}

		public string TinnitusManagerLowpassCutoffFrequencyCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Tsg.LowpassCutoffFrequency");
			}
		}

		public bool ModifyTinnitusManagerLowpassCutoffFrequencyAllowed
		{
			get
			{
				return IsFeatureEnabled("Tsg.LowpassCutoffFrequency");
			}
		}

		/// <summary>
		/// Nature sounds are read per side, each from that side's own selected program. Modifying
		/// them goes through the separate "Tsg.NaturalSound.Unified" feature, checked on the
		/// connected instrument's side.
		/// </summary>
		public bool TinnitusManagerNatureSoundsLeftValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Tsg.NaturalSound", HearingInstrumentSide.Left);
			}
		}

		public bool TinnitusManagerNatureSoundsRightValueLabelEnabled
		{
			get
			{
				return IsFeatureEnabled("Tsg.NaturalSound", HearingInstrumentSide.Right);
			}
		}

		public string TinnitusManagerNatureSoundsLeftCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Tsg.NaturalSound", HearingInstrumentSide.Left);
			}
		}

		public string TinnitusManagerNatureSoundsRightCurrentValue
		{
			get
			{
				return GetCurrentFeatureValueNameForFeature("Tsg.NaturalSound", HearingInstrumentSide.Right);
			}
		}

		public bool ModifyTinnitusManagerNatureSoundsUnifiedAllowed
		{
			get
			{
				return IsFeatureEnabled("Tsg.NaturalSound.Unified");
			}
		}

		#endregion

		/// <summary>
		/// Stores the new system and both of its instruments in the fields that the getters read.
		/// It then subscribes to each instrument's property changes and to both change events of
		/// every program in AllPrograms. Finally it raises all properties so the view shows the new
		/// system's state.
		/// </summary>
		private void AttachToHearingSystem(IHearingSystem newHearingSystem)
		{
			hearingSystem = newHearingSystem;
			hiLeft = hearingSystem.HILeft;
			hiRight = hearingSystem.HIRight;

			hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
			foreach (var program in hiLeft.AllPrograms)
			{
				program.DefaultFeatureValuesChanged += ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged += ProgramOnCurrentFeatureValuesChanged;
			}

			hiRight.PropertyChanged += HearingInstrumentPropertyChanged;
			foreach (var program in hiRight.AllPrograms)
			{
				program.DefaultFeatureValuesChanged += ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged += ProgramOnCurrentFeatureValuesChanged;
			}

			RaiseAllPropertiesChanged();
		}

		/// <summary>
		/// Removes the same handlers that AttachToHearingSystem adds. It reads the instruments from
		/// the argument rather than from the fields, and it leaves the fields unchanged.
		/// </summary>
		private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
		{
			oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
			foreach (var program in oldHearingSystem.HILeft.AllPrograms)
			{
				program.DefaultFeatureValuesChanged -= ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged -= ProgramOnCurrentFeatureValuesChanged;
			}

			oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
			foreach (var program in oldHearingSystem.HIRight.AllPrograms)
			{
				program.DefaultFeatureValuesChanged -= ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged -= ProgramOnCurrentFeatureValuesChanged;
			}
		}

		/// <summary>
		/// Creates the commands first, then subscribes to the model's CurrentHearingSystemChanged,
		/// and finally attaches to the current system. The handler is kept in hearingSystemChanged
		/// so that Dispose can remove that exact delegate. On each switch the handler detaches from
		/// the old system and attaches to the new one.
		/// </summary>
		public TestAdvancedFeaturesViewModel()
		{
			OnResetSoundEnhancerCommand = new MvxCommand(OnResetSoundEnhancer);
			OnModifySoundEnhancerPNRCommand = new MvxCommand(OnModifySoundEnhancerPNR);
			OnModifySoundEnhancerBeamwidthLevelCommand = new MvxCommand(OnModifySoundEnhancerBeamwidthLevel);
			OnModifySoundEnhancerBandsplitLevelCommand = new MvxCommand(OnModifySoundEnhancerBandsplitLevel);
			OnModifySoundEnhancerSpeechFocusCommand = new MvxCommand(OnModifySoundEnhancerSpeechFocus);
			OnModifySoundEnhancerWindNoiseReductionCommand = new MvxCommand(OnModifySoundEnhancerWindNoiseReduction);

			OnResetTinnitusManagerCommand = new MvxCommand(OnResetTinnitusManager);
			OnModifyTinnitusManagerAmplitudeModulationCommand = new MvxCommand(OnModifyTinnitusManagerAmplitudeModulation);
			OnModifyTinnitusManagerHighpassCutoffFrequencyCommand = new MvxCommand(OnModifyTinnitusManagerHighpassCutoffFrequency);
			OnModifyTinnitusManagerLowpassCutoffFrequencyCommand = new MvxCommand(OnModifyTinnitusManagerLowpassCutoffFrequency);
			OnModifyTinnitusManagerNatureSoundsUnifiedCommand = new MvxCommand(OnModifyTinnitusManagerNatureSoundsUnified);

			hearingModel = Mvx.GetSingleton<IHearingModel>();
			hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (oldHearingSystem, newHearingSystem) =>
			{
				DetachFromHearingSystem(oldHearingSystem);
				AttachToHearingSystem(newHearingSystem);
			};
			AttachToHearingSystem(hearingModel.CurrentHearingSystem);
		}

		/// <summary>
		/// Runs only if Dispose was not called, because Dispose suppresses finalization. It
		/// detaches from whatever system the field holds at that moment.
		/// </summary>
		~TestAdvancedFeaturesViewModel()
		{
			DetachFromHearingSystem(hearingSystem);
		}

		/// <summary>
		/// Holds the exact delegate that was subscribed. A new lambda with the same body would be a
		/// different delegate and would not remove the subscription.
		/// </summary>
		CurrentHearingSystemChanged hearingSystemChanged;

		/// <summary>
		/// The page's view disposes it when the page is closed: the model's and the instruments'
		/// handlers are released then, as they keep the finalizer from ever running.
		/// </summary>
		public void Dispose()
		{
			hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
			DetachFromHearingSystem(hearingSystem);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Refreshes every binding when an instrument's State, SelectedProgramIndex or
		/// ApplyingRemoteFineTuningPackage changes, and ignores all other property changes. The
		/// names come from property expressions, so they follow renames of those properties.
		/// </summary>
		private void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var hi = sender as IHearingInstrument;
			if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State) ||
				e.PropertyName == PropertyUtility.GetPropertyName(() => hi.SelectedProgramIndex) || 
				e.PropertyName == PropertyUtility.GetPropertyName(() => hi.ApplyingRemoteFineTuningPackage))
			{
				RaiseAllPropertiesChanged();
			}
		}

		/// <summary>
		/// A program's default or current values feed the labels, the values and the reset checks,
		/// so any change to them refreshes everything.
		/// </summary>
		private void ProgramOnDefaultFeatureValuesChanged()
		{
			RaiseAllPropertiesChanged();
		}

		private void ProgramOnCurrentFeatureValuesChanged()
		{
			RaiseAllPropertiesChanged();
		}

		/// <summary>
		/// Resets the Sound Enhancer features on the selected program of each connected instrument,
		/// not just one side.
		/// </summary>
		private void ResetSoundEnhancer()
		{
			foreach (var hiconnected in hearingSystem.GetConnectedHearingInstruments())
			{
				var program = hiconnected.GetSelectedProgram();
				program.ResetSoundEnhancerFeatures(true);
			}
		}

		/// <summary>
		/// Does the same as ResetSoundEnhancer for the Tinnitus Manager features of each connected
		/// instrument's selected program.
		/// </summary>
		private void ResetTinnitusManager()
		{
			foreach (var hiconnected in hearingSystem.GetConnectedHearingInstruments())
			{
				var program = hiconnected.GetSelectedProgram();
				program.ResetTinnitusManagerFeatures(true);
			}
		}

		/// <summary>
		/// Steps a feature one value forward, wrapping back to the first. The index and the value
		/// count come from the first connected instrument's selected program. Example: with 3
		/// values and current index 2, (2 + 1) % 3 = 0. The new index is written to every connected
		/// instrument, so both sides end up on the same value. Nothing changes if there is no
		/// descriptor or the index is -1. The first line dereferences
		/// GetConnectedHearingInstrument, so an instrument must be connected.
		/// </summary>
		private void ModifyFeatureWithName(string featureName)
		{
			var program = hearingSystem.GetConnectedHearingInstrument().GetSelectedProgram();
			var descriptor = program.GetFeatureDescriptorForFeatureWithName(featureName);
			if (descriptor != null)
			{
				var i = program.GetIndexOfCurrentFeatureValueForFeatureWithName(featureName);
				if (i != -1)
				{
					i = (i + 1) % descriptor.FeatureValueDescriptors.Count;
					foreach (var hiConnected in hearingSystem.GetConnectedHearingInstruments())
					{
						hiConnected.GetSelectedProgram().SetCurrentFeatureValueToFeatureValueWithIndex(featureName, i, true);
					}
				}
			}
		}

		/// <summary>
		/// The On* handlers are the command bodies wired in the constructor. Each passes the same
		/// feature name that its properties use.
		/// </summary>
		private void OnResetSoundEnhancer()
		{
			ResetSoundEnhancer();
		}

		private void OnModifySoundEnhancerPNR()
		{
			ModifyFeatureWithName("Pnr.Mode");
		}

		private void OnModifySoundEnhancerBeamwidthLevel()
		{
			ModifyFeatureWithName("Directionality.BeamwidthLevel");
		}

		private void OnModifySoundEnhancerBandsplitLevel()
		{
			ModifyFeatureWithName("Directionality.BandsplitLevel");
		}

		private void OnModifySoundEnhancerSpeechFocus()
		{
			ModifyFeatureWithName("Speech.Focus");
		}

		private void OnModifySoundEnhancerWindNoiseReduction()
		{
			ModifyFeatureWithName("WindNoiseReduction");
		}

		private void OnResetTinnitusManager()
		{
			ResetTinnitusManager();
		}

		private void OnModifyTinnitusManagerAmplitudeModulation()
		{
			ModifyFeatureWithName("Tsg.AmplitudeModulationAttenuation");
		}

		private void OnModifyTinnitusManagerHighpassCutoffFrequency()
		{
			ModifyFeatureWithName("Tsg.HighpassCutoffFrequency");
		}

		private void OnModifyTinnitusManagerLowpassCutoffFrequency()
		{
			ModifyFeatureWithName("Tsg.LowpassCutoffFrequency");
		}

		private void OnModifyTinnitusManagerNatureSoundsUnified()
		{
			ModifyFeatureWithName("Tsg.NaturalSound.Unified");
		}
	}
}
