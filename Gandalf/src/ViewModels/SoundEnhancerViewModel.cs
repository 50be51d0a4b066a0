/*
 * Exposes the state of three sound enhancer features ("Pnr.Mode", "Speech.Focus" and
 * "WindNoiseReduction") in the current hearing system's selected program for binding, and turns
 * slider and reset commands into writes on the connected instruments. The constructor subscribes
 * to the hearing model and attaches to both instruments of the current hearing system and to every
 * program on them. When the model switches systems, it detaches from the old one and attaches to
 * the new. Any relevant change raises notifications for all properties, so every getter recomputes
 * from the instruments on each read. Cleanup removes these subscriptions, and the finalizer calls
 * it if it has not run.
 */
using System;
using Common;
using Gandalf.Classes;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Model;

namespace Gandalf.ViewModels
{
	public class SoundEnhancerViewModel : MvxViewModel
	{
		/// <summary>
		/// Returned by the value-name getters whenever no name can be read for the feature.
		/// </summary>
		public const string NotApplicable = "N/A";

		/// <summary>
		/// Sentinel index meaning no current value can be read; SetFeatureValueForFeature compares
		/// against it to decide whether to write.
		/// </summary>
		public const int IndexForCurrentValueNotAvailable = -1;

		private IHearingModel hearingModel;

		internal IHearingSystem hearingSystem;

		public IHearingInstrument HiLeft { get; set; }

		public IHearingInstrument HiRight { get; set; }

		/// <summary>
		/// True only when an instrument is connected, the system is fully connected, binaural sides
		/// (if binaural) share a program index, and that program has an enabled high-level feature.
		/// </summary>
		public bool ShouldSoundEnhancerBeShown
		{
			get
			{ 
				return IsSoundEnhancerEnabled (); 
			}
		}

		/// <summary>
		/// False when no instrument is connected; otherwise asks the connected instrument's
		/// selected program whether any feature was changed.
		/// </summary>
		public bool ResetSoundEnhancerAllowed
		{
			get
			{
				return EvaluateSelectedProgram (p => p.AnyChangedSoundEnhancerFeatures());
			}
		}

		/// <summary>
		/// Inverted: true when the connected side's selected program has no current value name for
		/// the feature, or when the connection checks in IsFeatureEnabled fail.
		/// </summary>
		public bool ModifySoundEnhancerPNRNotAllowed
		{
			get 
			{ 
				return !IsFeatureEnabled ("Pnr.Mode"); 
			}
		}

		/// <summary>
		/// True when the best-state instrument is in use and any of its programs, not only the
		/// selected one, has a current value for the feature.
		/// </summary>
		public bool HideSoundEnhancerPNRSlider
		{
			get
			{ 
				return ShouldHideSliderForFeature ("Pnr.Mode");
			}
		}

		public string SoundEnhancerPNRCurrentValue
		{
			get
			{ 
				return GetCurrentFeatureValueNameForFeature ("Pnr.Mode"); 
			}
		}

		public int SoundEnhancerPNRCurrentIndex
		{
			get
			{ 
				return GetCurrentFeatureValueIndexForFeature ("Pnr.Mode");
			}
		}

		/// <summary>
		/// The current index scaled to the range 0 to 1 over the descriptor's value count; -1 when
		/// no descriptor is found.
		/// </summary>
		public float SoundEnhancerPNRCurrentFloat
		{
			get
			{ 
				return GetCurrentFeatureValueFloatForFeature ("Pnr.Mode"); 
			}
		}

		public FeatureDescriptor PNRDescriptor
		{ 
			get
			{ 
				return GetFeatureDescriptorForSelectedProgram ("Pnr.Mode"); 
			}
		}

		public string SoundEnhancerPNRDefaultValue
		{
			get
			{ 
				return GetDefaultFeatureValueNameForFeature ("Pnr.Mode"); 
			}
		}

		public bool ModifySoundEnhancerSpeechFocusNotAllowed
		{
			get
			{ 
				return !IsFeatureEnabled ("Speech.Focus"); 
			}
		}

		public bool HideSoundEnhancerSpeechFocusSlider
		{
			get
			{ 
				return ShouldHideSliderForFeature ("Speech.Focus");
			}
		}

		public string SoundEnhancerSpeechFocusCurrentValue
		{
			get
			{ 
				return GetCurrentFeatureValueNameForFeature ("Speech.Focus");
			}
		}

		public int SoundEnhancerSpeechFocusCurrentIndex
		{
			get
			{ 
				return GetCurrentFeatureValueIndexForFeature ("Speech.Focus");
			}
		}

		public float SoundEnhancerSpeechFocusCurrentFloat
		{
			get
			{ 
				return GetCurrentFeatureValueFloatForFeature ("Speech.Focus");
			}
		}

		public FeatureDescriptor SpeechFocusDescriptor
		{ 
			get
			{ 
				return GetFeatureDescriptorForSelectedProgram ("Speech.Focus");
			}
		}

		public string SoundEnhancerSpeechFocusDefaultValue
		{
			get
			{ 
				return GetDefaultFeatureValueNameForFeature ("Speech.Focus");
			}
		}

		public bool ModifySoundEnhancerWindNoiseReductionNotAllowed
		{
			get
			{ 
				return !IsFeatureEnabled ("WindNoiseReduction"); 
			}
		}

		public bool HideSoundEnhancerWindNoiseSlider
		{
			get
			{ 
				return ShouldHideSliderForFeature ("WindNoiseReduction"); 
			}
		}

		public string SoundEnhancerWindNoiseReductionCurrentValue
		{
			get
			{ 
				return GetCurrentFeatureValueNameForFeature ("WindNoiseReduction");
			}
		}

		public int SoundEnhancerWindNoiseCurrentIndex
		{
			get
			{ 
				return GetCurrentFeatureValueIndexForFeature ("WindNoiseReduction");
			}
		}

		public float SoundEnhancerWindNoiseCurrentFloat
		{
			get
			{ 
				return GetCurrentFeatureValueFloatForFeature ("WindNoiseReduction");
			}
		}

		public FeatureDescriptor WindNoiseDescriptor
		{ 
			get
			{ 
				return GetFeatureDescriptorForSelectedProgram ("WindNoiseReduction");
			}
		}

		public string SoundEnhancerWindNoiseDefaultValue
		{
			get
			{ 
				return GetDefaultFeatureValueNameForFeature ("WindNoiseReduction");
			}
		}

		/// <summary>
		/// The Changing commands run empty handlers; only the Changed commands and the reset
		/// command write to the instruments.
		/// </summary>
		public MvxCommand OnResetSoundEnhancerCommand { get; private set; }

		public MvxCommand<float> OnNoiseSliderChangingCommand { get; private set; }

		public MvxCommand<float> OnNoiseSliderChangedCommand { get; private set; }

		public MvxCommand<float> OnSpeechFocusSliderChangingCommand { get; private set; }

		public MvxCommand<float> OnSpeechFocusSliderChangedCommand { get; private set; }

		public MvxCommand<float> OnWindSliderChangingCommand { get; private set; }

		public MvxCommand<float> OnWindSliderChangedCommand { get; private set; }

		/// <summary>
		/// Set by Cleanup so the finalizer does not detach a second time.
		/// </summary>
		private bool isCleanedUp = false;

		public SoundEnhancerViewModel (IHearingModel hearingModel)
		{
			OnResetSoundEnhancerCommand = new MvxCommand (OnResetSoundEnhancer);
			OnNoiseSliderChangingCommand = new MvxCommand<float> (NoiseSliderChangingCommand);
			OnNoiseSliderChangedCommand = new MvxCommand<float> (NoiseSliderChangedCommand);
			OnSpeechFocusSliderChangingCommand = new MvxCommand<float> (SpeechFocusSliderChangingCommand);
			OnSpeechFocusSliderChangedCommand = new MvxCommand<float> (SpeechFocusSliderChangedCommand);
			OnWindSliderChangingCommand = new MvxCommand<float> (WindSliderChangingCommand);
			OnWindSliderChangedCommand = new MvxCommand<float> (WindSliderChangedCommand);

			this.hearingModel = hearingModel;
			// The model events are subscribed before attaching, and AttachToHearingSystem ends by
			// raising all properties so bindings read the initial state.
			this.hearingModel.PropertyChanged += HearingModelPropertyChanged;
			this.hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
			AttachToHearingSystem (this.hearingModel.CurrentHearingSystem);
		}

		~SoundEnhancerViewModel()
		{
			if (!isCleanedUp) {
				Cleanup ();
			}
		}

		/// <summary>
		/// Detaches from the system held in hearingSystem at that moment; after a switch that is
		/// the new system, because the old one was already detached.
		/// </summary>
		public void Cleanup()
		{
			DetachFromHearingSystem (hearingSystem);
			this.hearingModel.PropertyChanged -= HearingModelPropertyChanged;
			this.hearingModel.CurrentHearingSystemChanged -= OnCurrentHearingSystemChanged;
			isCleanedUp = true;
		}

		/// <summary>
		/// Stores the system and both instruments, then subscribes to each instrument's property
		/// changes and to both feature-value events of every program in its AllPrograms. Only
		/// programs present at this call are subscribed.
		/// </summary>
		private void AttachToHearingSystem (IHearingSystem newHearingSystem)
		{
			hearingSystem = newHearingSystem;
			HiLeft = hearingSystem.HILeft;
			HiRight = hearingSystem.HIRight;

			HiLeft.PropertyChanged += HiPropertyChanged;
			foreach (var program in HiLeft.AllPrograms) {
				program.DefaultFeatureValuesChanged += ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged += ProgramOnCurrentFeatureValuesChanged;
			}

			HiRight.PropertyChanged += HiPropertyChanged;
			foreach (var program in HiRight.AllPrograms) {
				program.DefaultFeatureValuesChanged += ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged += ProgramOnCurrentFeatureValuesChanged;
			}

			RaiseAllPropertiesChanged ();
		}

		/// <summary>
		/// Mirrors AttachToHearingSystem event for event; the -= calls only match if the
		/// instruments and programs are the same ones that were subscribed. HiLeft and HiRight keep
		/// their old values until the next attach.
		/// </summary>
		private void DetachFromHearingSystem (IHearingSystem oldHearingSystem)
		{
			oldHearingSystem.HILeft.PropertyChanged -= HiPropertyChanged;
			foreach (var program in oldHearingSystem.HILeft.AllPrograms) {
				program.DefaultFeatureValuesChanged -= ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged -= ProgramOnCurrentFeatureValuesChanged;
			}

			oldHearingSystem.HIRight.PropertyChanged -= HiPropertyChanged;
			foreach (var program in oldHearingSystem.HIRight.AllPrograms) {
				program.DefaultFeatureValuesChanged -= ProgramOnDefaultFeatureValuesChanged;
				program.CurrentFeatureValuesChanged -= ProgramOnCurrentFeatureValuesChanged;
			}
		}

		private void OnCurrentHearingSystemChanged (IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
		{
			// Detach must come first, because attach overwrites hearingSystem, HiLeft and HiRight
			// with the new system's values.
			DetachFromHearingSystem (oldHearingSystem);
			AttachToHearingSystem (newHearingSystem);
		}

		private void HearingModelPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Of the model's properties, only DemoMode triggers a refresh.
			if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingModel.DemoMode)) {
				updateAndRaise ();
			}
		}

		private void HiPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			var hi = sender as IHearingInstrument;
			// Only State, IsDeviceConnected and SelectedProgramIndex changes trigger a refresh;
			// all three do the same thing.
			if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State)) {
				updateAndRaise ();
			} else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.IsDeviceConnected)) {
				updateAndRaise ();
			} else if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.SelectedProgramIndex)) {
				updateAndRaise ();
			}
		}

		private void ProgramOnDefaultFeatureValuesChanged()
		{
			updateAndRaise ();
		}

		private void ProgramOnCurrentFeatureValuesChanged()
		{
			updateAndRaise ();
		}

		private void updateAndRaise()
		{
			RaiseAllPropertiesChanged ();
		}

		/// <summary>
		/// Only the instrument returned by GetConnectedHearingInstrument is consulted; with none,
		/// the result is false without calling the predicate.
		/// </summary>
		private bool EvaluateSelectedProgram(Func<IProgram, bool> predicate)
		{
			var hi = hearingSystem.GetConnectedHearingInstrument ();
			if (hi != null) {
				if (predicate (hi.GetSelectedProgram ())) {
					return true;
				}
			}

			return false; 
		}

		/// <summary>
		/// Unlike the name and index getters, this has no fallback to a paired instrument: with no
		/// connected instrument it returns null, and so do the float getter and every Changed
		/// command that depends on it.
		/// </summary>
		private FeatureDescriptor GetFeatureDescriptorForSelectedProgram(string featureName)
		{
			if (featureName == null) {
				return null;
			}

			var hi = hearingSystem.GetConnectedHearingInstrument();
			if (hi != null) {
				return hi.GetSelectedProgram().GetFeatureDescriptorForFeatureWithName(featureName);
			}

			return null;
		}

		private bool IsSoundEnhancerEnabled()
		{
			var hi = hearingSystem.GetConnectedHearingInstrument();
			if (hi != null) {
				if (hearingSystem.HearingSystemFullyConnected ()) {
					var systemConfiguration = hearingSystem.GetHearingSystemConfiguration ();
					// A non-binaural configuration skips the program check. In binaural, the left
					// and right selected program indexes must match, or the enhancer is hidden.
					if (systemConfiguration != HearingSystemConfiguration.Binaural || HiLeft.SelectedProgramIndex == HiRight.SelectedProgramIndex) {
						// The program is read through the instrument looked up by the connected
						// instrument's side, not from hi directly.
						var selectedProgram = hearingSystem.GetHearingInstrumentForSide (hi.Side).GetSelectedProgram ();
						return selectedProgram.AnyEnabledHighLevelSoundEnhancerFeatures();
					}
				}
			}

			return false;
		}

		/// <summary>
		/// A feature counts as enabled when the selected program on the given side has a non-null
		/// current value name for it. The system must be fully connected, and binaural sides must
		/// share a program.
		/// </summary>
		private bool IsFeatureEnabled(string featureName, HearingInstrumentSide side) 
		{
			if (featureName == null) {
				return false;
			}

			if (hearingSystem.HearingSystemFullyConnected ()) {
				var systemConfiguration = hearingSystem.GetHearingSystemConfiguration ();
				if (systemConfiguration != HearingSystemConfiguration.Binaural || HiLeft.SelectedProgramIndex == HiRight.SelectedProgramIndex) {
					var selectedProgram = hearingSystem.GetHearingInstrumentForSide (side).GetSelectedProgram ();
					if (selectedProgram.GetCurrentFeatureValueNameForFeatureWithName(featureName) != null) {
						return true;
					}
				}
			}
			return false; 
		}

		private bool IsFeatureEnabled(string featureName)
		{
			if (featureName == null) {
				return false;
			}

			var hi = hearingSystem.GetConnectedHearingInstrument ();
			if (hi != null) {
				return IsFeatureEnabled (featureName, hi.Side);
			}

			return false;
		}

		/// <summary>
		/// Returns -1 when the configuration is None, when both binaural sides are Connected but on
		/// different programs, or when the chosen side is only Paired. Example: binaural, left
		/// Connected on program 2 and right Paired: the condition passes because right is not
		/// Connected, so the left side's index is read.
		/// </summary>
		private int GetCurrentFeatureValueIndexForFeature(string featureName, HearingInstrumentSide side)
		{
			var systemConfiguration = hearingSystem.GetHearingSystemConfiguration ();
			if (systemConfiguration != HearingSystemConfiguration.None) {
				if (systemConfiguration != HearingSystemConfiguration.Binaural || HiLeft.State != HearingInstrumentState.Connected || HiRight.State != HearingInstrumentState.Connected || HiLeft.SelectedProgramIndex == HiRight.SelectedProgramIndex) {
					var hi = hearingSystem.GetHearingInstrumentForSide (side);
					if (hi.State != HearingInstrumentState.Paired) {
						var selectedProgram = hi.GetSelectedProgram ();
						int currentFeatureIndex = selectedProgram.GetIndexOfCurrentFeatureValueForFeatureWithName(featureName);
						return currentFeatureIndex;
					}
				}
			}
			return IndexForCurrentValueNotAvailable; 
		}

		/// <summary>
		/// Prefers the connected instrument's side and falls back to the paired instrument's side;
		/// with neither, returns -1.
		/// </summary>
		private int GetCurrentFeatureValueIndexForFeature(string featureName)
		{
			var hi = hearingSystem.GetConnectedHearingInstrument ();
			if (hi != null) {
				return GetCurrentFeatureValueIndexForFeature (featureName, hi.Side);
			}

			var pairedPrimary = hearingSystem.GetPairedHearingInstrument();
			if (pairedPrimary != null) {
				return GetCurrentFeatureValueIndexForFeature (featureName, pairedPrimary.Side);
			}

			return IndexForCurrentValueNotAvailable;
		}

		private float GetCurrentFeatureValueFloatForFeature(string featureName)
		{
			var descriptor = GetFeatureDescriptorForSelectedProgram (featureName);
			if (descriptor != null) {
				var numberOfFeatureValues = descriptor.FeatureValueDescriptors.Count;

				var hi = hearingSystem.GetConnectedHearingInstrument();
				if (hi != null) {
					var answerInt = GetCurrentFeatureValueIndexForFeature(featureName, hi.Side);
					// Maps the index evenly onto 0 to 1. With 3 values, index 0 gives 0, index 1
					// gives 0.5 and index 2 gives 1.0; the sentinel -1 gives -0.5. With one value
					// the divisor is zero, and float division yields infinity, or NaN for index 0,
					// rather than throwing.
					return answerInt * (1.0f / (numberOfFeatureValues - 1)) * 1.0f;
				}

				var pairedPrimary = hearingSystem.GetPairedHearingInstrument();
				if (pairedPrimary != null) {
					var answerInt = GetCurrentFeatureValueIndexForFeature(featureName, pairedPrimary.Side);
					return answerInt * (1.0f / (numberOfFeatureValues - 1)) * 1.0f;
				}
			}

			return -1.0f;
		}

		/// <summary>
		/// Converts a feature value name to a slider position through that feature's mapper: name
		/// to integer, then integer to float. A null name or value gives 0, and only the three
		/// known feature names select a mapper.
		/// </summary>
		public float GetFeatureValueFloatForFeature(string featureName, string featureValue)
		{
			if (featureName == null || featureValue == null) {
				return 0.0f;
			}

			AdvancedFeaturesValueMapping mapper = null;
			if (featureName.Equals ("Pnr.Mode")) {
				mapper = new NoiseSliderAdvancedFeaturesValueMapping ();
			} else if (featureName.Equals ("Speech.Focus")) {
				mapper = new SpeechSliderAdvancedFeaturesValueMapping ();
			} else if (featureName.Equals ("WindNoiseReduction")) {
				mapper = new WindSliderAdvancedFeaturesValueMapping ();
			}

			var intValue = mapper.FeatureToValueMapping [featureValue];
			var result = mapper.SliderValueFloatFromFeatureInteger(intValue);

			// A mapper result equal to Single.MaxValue is reported as 0.
			if (Math.Abs (Single.MaxValue - result) < Single.Epsilon) {
				result = 0.0f;
			}

			return result;
		}

		/// <summary>
		/// Speech focus position derived from a beam width and band split pair. The program turns
		/// the pair into an index, and the speech mapper turns that into a float; a null, empty or
		/// whitespace input gives 0.
		/// </summary>
		public float GetFeatureValueFloatForFeature(IProgram program, string beamWidthValue, string bandSplitValue)
		{
			if (String.IsNullOrWhiteSpace(beamWidthValue) || String.IsNullOrWhiteSpace(bandSplitValue)) {
				return 0.0f;
			}

			SpeechSliderAdvancedFeaturesValueMapping mapper = new SpeechSliderAdvancedFeaturesValueMapping ();
			var intValue = program.DeriveIndexOfSpeechFocusFeatureValue(beamWidthValue, bandSplitValue);
			var result = mapper.SliderValueFloatFromFeatureInteger(intValue);

			if (Math.Abs (Single.MaxValue - result) < Single.Epsilon) {
				result = 0.0f;
			}

			return result;
		}

		/// <summary>
		/// Uses the same gating as the index getter, and also returns N/A when the selected program
		/// has no current value name for the feature.
		/// </summary>
		private string GetCurrentFeatureValueNameForFeature(string featureName, HearingInstrumentSide side)
		{
			var systemConfiguration = hearingSystem.GetHearingSystemConfiguration ();
			if (systemConfiguration != HearingSystemConfiguration.None) {
				if (systemConfiguration != HearingSystemConfiguration.Binaural || HiLeft.State != HearingInstrumentState.Connected || HiRight.State != HearingInstrumentState.Connected || HiLeft.SelectedProgramIndex == HiRight.SelectedProgramIndex) {
					var hi = hearingSystem.GetHearingInstrumentForSide (side);
					if (hi.State != HearingInstrumentState.Paired) {
						var selectedProgram = hi.GetSelectedProgram ();
						string currentFeatureValueName = selectedProgram.GetCurrentFeatureValueNameForFeatureWithName(featureName);
						if (currentFeatureValueName != null) {
							return currentFeatureValueName;
						}
					}
				}
			}
			return NotApplicable; 
		}

		public string GetCurrentFeatureValueNameForFeature(string featureName)
		{
			var hi = hearingSystem.GetConnectedHearingInstrument ();
			if (hi != null) {
				return GetCurrentFeatureValueNameForFeature (featureName, hi.Side);
			}

			var pairedPrimary = hearingSystem.GetPairedHearingInstrument();
			if (pairedPrimary != null) {
				return GetCurrentFeatureValueNameForFeature (featureName, pairedPrimary.Side);
			}

			return NotApplicable; 
		}

		/// <summary>
		/// Same side choice as the current-name getter, but reads the program's default value name.
		/// </summary>
		public string GetDefaultFeatureValueNameForFeature(string featureName)
		{
			if (featureName == null) {
				return NotApplicable;
			}

			var hi = hearingSystem.GetConnectedHearingInstrument();
			if (hi != null) {
				return GetDefaultFeatureValueNameForFeature (featureName, hi.Side);
			}

			var pairedPrimary = hearingSystem.GetPairedHearingInstrument();
			if (pairedPrimary != null) {
				return GetDefaultFeatureValueNameForFeature (featureName, pairedPrimary.Side);
			}
			return NotApplicable; 
		}

		private string GetDefaultFeatureValueNameForFeature(string featureName, HearingInstrumentSide side)
		{
			var systemConfiguration = hearingSystem.GetHearingSystemConfiguration ();
			if (systemConfiguration != HearingSystemConfiguration.None) {
				if (systemConfiguration != HearingSystemConfiguration.Binaural || HiLeft.State != HearingInstrumentState.Connected || HiRight.State != HearingInstrumentState.Connected || HiLeft.SelectedProgramIndex == HiRight.SelectedProgramIndex) {
					var hi = hearingSystem.GetHearingInstrumentForSide (side);
					if (hi.State != HearingInstrumentState.Paired) {
						var selectedProgram = hi.GetSelectedProgram ();
						string defaultFeatureValueNameForFeature = selectedProgram.GetDefaultFeatureValueNameForFeatureWithName (featureName);
						if (defaultFeatureValueNameForFeature != null) {
							return defaultFeatureValueNameForFeature;
						}
					}
				}
			}
			return NotApplicable; 
		}

		/// <summary>
		/// The best-state instrument is used without a null check.
		/// </summary>
		private bool ShouldHideSliderForFeature(string featureName)
		{
			if (featureName == null) {
				return false;
			}

			var hi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
			if (hi.IsInUse) {
				foreach (var s in hi.AllPrograms) {
					if (s.GetCurrentFeatureValueNameForFeatureWithName (featureName) != null) {
						return true;
					}
				}
			}

			return false; 
		}

		/// <summary>
		/// Writes only when a descriptor exists and the current index is readable. The slider float
		/// is looked up as a key in FloatToIntegerValueMapping, so it must be one of that mapper's
		/// keys. The resulting index is then mapped to a value name, which is written to the
		/// selected program of every connected instrument.
		/// </summary>
		private void SetFeatureValueForFeature(string featureName, FeatureDescriptor descriptor, float featureValue, AdvancedFeaturesValueMapping mapper)
		{
			if (descriptor != null) {
				var featureValueIndex = GetCurrentFeatureValueIndexForFeature (featureName);
				if (featureValueIndex != IndexForCurrentValueNotAvailable) {
					// The current index is only used for the sentinel check; it is replaced here
					// by the index for the requested slider position.
					featureValueIndex = mapper.FloatToIntegerValueMapping [featureValue];

					var his = hearingSystem.GetConnectedHearingInstruments ();
					foreach (var hi in his) {
						var valueForFeature = mapper.ValueToFeatureMapping [featureValueIndex];
						// Every connected instrument receives the same value name, since the
						// lookup does not depend on hi.
						hi.GetSelectedProgram().SetCurrentFeatureValueForFeatureWithName(featureName, valueForFeature, true);
					}
				}
			}
		}

		/// <summary>
		/// Resets the selected program of each connected instrument; with none connected nothing
		/// happens.
		/// </summary>
		private void ResetSoundEnhancer()
		{
			var hearingInstruments = hearingSystem.GetConnectedHearingInstruments();
			foreach (var hi in hearingInstruments) {
				var program = hi.GetSelectedProgram();
				program.ResetSoundEnhancerFeatures(true);
			}
		}

		private void OnResetSoundEnhancer()
		{
			ResetSoundEnhancer ();
		}

		private void NoiseSliderChangingCommand(float value)
		{
		}

		/// <summary>
		/// Skips the write when the slider already matches the current position. Example: with 3
		/// values and current index 1, the current float is 0.5, and releasing the slider at 0.5
		/// returns without writing.
		/// </summary>
		private void NoiseSliderChangedCommand(float value)
		{
			var desiredValue = value;

			if (Math.Abs (SoundEnhancerPNRCurrentFloat - desiredValue) < Single.Epsilon) {
				return;
			}

			var noiseSliderMapper = new NoiseSliderAdvancedFeaturesValueMapping ();
			SetFeatureValueForFeature ("Pnr.Mode", PNRDescriptor, value, noiseSliderMapper);
		}

		private void SpeechFocusSliderChangingCommand(float value)
		{
		}

		/// <summary>
		/// Same pattern as the noise slider, using the speech mapper and "Speech.Focus".
		/// </summary>
		private void SpeechFocusSliderChangedCommand(float value)
		{
			var desiredValue = value;

			if (Math.Abs (SoundEnhancerSpeechFocusCurrentFloat - desiredValue) < Single.Epsilon) {
				return;
			}

			var speechFocusSliderMapper = new SpeechSliderAdvancedFeaturesValueMapping ();
			SetFeatureValueForFeature ("Speech.Focus", SpeechFocusDescriptor, value, speechFocusSliderMapper);
		}

		private void WindSliderChangingCommand(float value)
		{
		}

		/// <summary>
		/// Same pattern as the noise slider, using the wind mapper and "WindNoiseReduction".
		/// </summary>
		private void WindSliderChangedCommand(float value)
		{
			var desiredValue = value;

			if (Math.Abs (SoundEnhancerWindNoiseCurrentFloat - desiredValue) < Single.Epsilon) {
				return;
			}

			var windSliderMapper = new WindSliderAdvancedFeaturesValueMapping ();
			SetFeatureValueForFeature ("WindNoiseReduction", WindNoiseDescriptor, value, windSliderMapper);
		}
	}
}
