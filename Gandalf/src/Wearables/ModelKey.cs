/*
 * Closed set of keys for the model exchanged with the watch, each bound to the string it has in a
 * message. Every static field builds its instance through the private constructor, which records
 * it in a lookup by raw value. FromRawValue reads that lookup, and Message.Keys uses it to turn
 * incoming raw keys into keys and drop unknown ones. Writing goes the other way, through RawValue,
 * in Message's Add methods. No key can be made from outside, so a new key is added only as another
 * static field here.
 */
using System.Collections.Generic;

namespace Gandalf.Wearables
{
	/// <summary>
	/// The keys of the model shared with the watch. Each key is one instance, so keys compare by
	/// reference; RawValue is the key as it stands in a message.
	/// </summary>
	public sealed class ModelKey
	{
		/// <summary>
		/// Must be declared before every key field. Static initialisers run in textual order, and
		/// each key's constructor writes into this dictionary. If it came after them, it would
		/// still be null at that point, and initialising the type would fail with a
		/// TypeInitializationException.
		/// </summary>
		private static readonly Dictionary<string, ModelKey> keysByRawValue = new Dictionary<string, ModelKey>();

		/// <summary>
		/// Raw values are matched exactly, because the dictionary uses the default case-sensitive
		/// comparer. Renaming one makes FromRawValue return null for messages that still carry the
		/// old string, and Message.Keys then skips that entry.
		/// </summary>
		public static readonly ModelKey AdvancedFeaturePerEnvironment = new ModelKey("advancedFeaturePerEnvironment");
		public static readonly ModelKey AdvancedFeatureSpan = new ModelKey("advancedFeatureSpan");
		public static readonly ModelKey AdvancedFeatureType = new ModelKey("advancedFeatureType");
		public static readonly ModelKey AdvancedFeatureValue = new ModelKey("advancedFeatureValue");
		public static readonly ModelKey AdvancedFeatures = new ModelKey("advancedFeatures");
		public static readonly ModelKey Bass = new ModelKey("bass");
		public static readonly ModelKey BatteryChargerStateLeft = new ModelKey("batteryChargerStateLeft");
		public static readonly ModelKey BatteryChargerStateRight = new ModelKey("batteryChargerStateRight");
		public static readonly ModelKey BatteryChargingSupportedLeft = new ModelKey("batteryChargingSupportedLeft");
		public static readonly ModelKey BatteryChargingSupportedRight = new ModelKey("batteryChargingSupportedRight");
		public static readonly ModelKey BatteryLevelLeft = new ModelKey("batteryLevelLeft");
		public static readonly ModelKey BatteryLevelRight = new ModelKey("batteryLevelRight");
		public static readonly ModelKey BatteryLow = new ModelKey("batteryLow");
		public static readonly ModelKey Brand = new ModelKey("brand");
		public static readonly ModelKey Connecting = new ModelKey("connecting");
		public static readonly ModelKey DemoMode = new ModelKey("demoMode");
		public static readonly ModelKey DeviceIsVisible = new ModelKey("deviceIsVisible");
		public static readonly ModelKey DisconnectWhenGoingToBackground = new ModelKey("disconnectWhenGoingToBackground");
		public static readonly ModelKey EntryFlowCompleted = new ModelKey("entryFlowCompleted");
		public static readonly ModelKey FavoriteId = new ModelKey("favoriteId");
		public static readonly ModelKey FavoriteIsSelected = new ModelKey("favoriteIsSelected");
		public static readonly ModelKey FavoriteName = new ModelKey("favoriteName");
		public static readonly ModelKey FavoriteProgramIndex = new ModelKey("favoriteProgramIndex");
		public static readonly ModelKey Favorites = new ModelKey("favorites");
		public static readonly ModelKey HearingSystemConfiguration = new ModelKey("hearingSystemConfiguration");
		public static readonly ModelKey InCall = new ModelKey("inCall");
		public static readonly ModelKey InError = new ModelKey("inError");
		public static readonly ModelKey MicrophoneAttenuation = new ModelKey("microphoneAttenuation");
		public static readonly ModelKey MicrophoneAttenuationMuted = new ModelKey("microphoneAttenuationMuted");
		public static readonly ModelKey MixInStateIndex0 = new ModelKey("mixInStateIndex0");
		public static readonly ModelKey MixInStateIndex1 = new ModelKey("mixInStateIndex1");
		public static readonly ModelKey NoiseReduction = new ModelKey("noiseReduction");
		public static readonly ModelKey ProductInfoPlatformLeft = new ModelKey("productInfoPlatformLeft");
		public static readonly ModelKey ProductInfoPlatformRight = new ModelKey("productInfoPlatformRight");
		public static readonly ModelKey ProgramEnvironment = new ModelKey("programEnvironment");
		public static readonly ModelKey ProgramHasStreamer = new ModelKey("programHasStreamer");
		public static readonly ModelKey ProgramHasTsg = new ModelKey("programHasTsg");
		public static readonly ModelKey ProgramIndex = new ModelKey("programIndex");
		public static readonly ModelKey ProgramName = new ModelKey("programName");
		public static readonly ModelKey ProgramSmartAdjustmentSelection = new ModelKey("programSmartAdjustmentSelection");
		public static readonly ModelKey ProgramType = new ModelKey("programType");
		public static readonly ModelKey Programs = new ModelKey("programs");
		public static readonly ModelKey SelectedProgramIndex0 = new ModelKey("selectedProgramIndex0");
		public static readonly ModelKey SelectedProgramIndex1 = new ModelKey("selectedProgramIndex1");
		public static readonly ModelKey SettingsCrownHapticFeedback = new ModelKey("settingsCrownHapticFeedback");
		public static readonly ModelKey SettingsCrownUsed = new ModelKey("settingsCrownUsed");
		public static readonly ModelKey SettingsShowSoundEnhancer = new ModelKey("settingsShowSoundEnhancer");
		public static readonly ModelKey SmartAdjustmentTitle = new ModelKey("smartAdjustmentTitle");
		public static readonly ModelKey SmartAdjustments = new ModelKey("smartAdjustments");
		public static readonly ModelKey SpeechFocus = new ModelKey("speechFocus");
		public static readonly ModelKey StreamerAttenuation = new ModelKey("streamerAttenuation");
		public static readonly ModelKey StreamerAttenuationMuted = new ModelKey("streamerAttenuationMuted");
		public static readonly ModelKey StreamerConnected = new ModelKey("streamerConnected");
		public static readonly ModelKey Treble = new ModelKey("treble");
		public static readonly ModelKey WindFilter = new ModelKey("windFilter");

		/// <summary>
		/// Set only by the constructor. Message's Add methods write this string as the dictionary
		/// key, and FromRawValue looks it up.
		/// </summary>
		public string RawValue { get; private set; }

		private ModelKey(string rawValue)
		{
			RawValue = rawValue;
			// The indexer overwrites. If two fields had the same raw value, the lookup would keep
			// only the later one, and FromRawValue would return an instance that does not compare
			// equal to the earlier field.
			keysByRawValue[rawValue] = this;
		}

		/// <summary>
		/// Returns null for a raw value that names no key.
		/// </summary>
		public static ModelKey FromRawValue(string rawValue)
		{
			ModelKey key;
			// For example, "bass" returns Bass, while "Bass" or "volume" returns null. A null raw
			// value makes TryGetValue throw ArgumentNullException instead of returning null.
			return keysByRawValue.TryGetValue(rawValue, out key) ? key : null;
		}
	}
}
