/*
 * Models one program slot of a hearing instrument, keyed by Side and Index, and turns its stored
 * data into values a UI reads and edits. Plain settings live in fields announced through
 * RaisePropertyChanged, while UnifiedEnvironmentId, HasDevice, DeviceType and IsFitted are
 * recomputed on each read from those fields and the owning instrument. Assigning
 * DefaultStandardFeatures rebuilds the feature descriptor list from a feature database query, and
 * GetFeatureDescriptorForFeatureWithName filters and caches those descriptors. The get, set and
 * reset methods translate between value positions and command-id bytes in StandardFeatures.
 * OwnerHI is not serialized and must be attached before feature queries return anything but
 * fallbacks.
 */
using Common;
using static Model.HearingInstrumentCheckerJSON;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static Model.AdvancedFeaturesGlobals;

namespace Model
{
    /// <summary>
    /// Several members reach the program with the same Index on the opposite side through
    /// OwnerHI.OwnerHS. Left and right Program instances therefore depend on each other for
    /// HasDevice, DeviceType, borrowed tinnitus features and cache clearing.
    /// </summary>
    public class Program : NotifyPropertyChangedBase, IProgram, IAdvancedFeatures
    {
        /// <summary>
        /// Raised by the DefaultStandardFeatures setter on every assignment, including null or
        /// unchanged data, after descriptors and caches have been rebuilt. The byte-array
        /// SetDefaultStandardFeatures does not raise it.
        /// </summary>
        public event DefaultFeatureValuesChanged DefaultFeatureValuesChanged;

        /// <summary>
        /// Raised by the StandardFeatures setter only when the assigned object differs from the
        /// stored one by its != test. Both SetStandardFeatures overloads store without raising it,
        /// so listeners see no change made through them.
        /// </summary>
        public event CurrentFeatureValuesChanged CurrentFeatureValuesChanged;

        /// <summary>
        /// Excluded from JSON, so a deserialized program has no owner until one is assigned. While
        /// it is null, UnifiedEnvironmentId returns native ids unconverted,
        /// InitialiseFeatureDescriptors leaves the list empty and
        /// GetFeatureDescriptorForFeatureWithName returns null.
        /// </summary>
        [JsonIgnore]
        internal HearingInstrument OwnerHI { get; set; }


        /// <summary>
        /// Defaults shared by the field initializers and Reset. An environment id of 0 is special
        /// in UnifiedEnvironmentId: for the four manual presets it maps to unified id 1 without
        /// going through a conversion table.
        /// </summary>
        const uint DefaultEnvironmentId = 0;
        const ProgramInputMode DefaultInputMode = ProgramInputMode.NoInputMode;
        const ProgramCategory DefaultCategory = ProgramCategory.NoDevice;
        const ProgramAccessoryType DefaultAccessoryType = ProgramAccessoryType.NoAccessory;
        const bool DefaultTSGEnabled = false;

        /// <summary>
        /// Private but marked for JSON so the side survives a round trip. It selects the opposite
        /// instrument in every cross-side lookup and is passed along when converting nature sound
        /// names between unified and per-side forms.
        /// </summary>
        [JsonProperty]
        private HearingInstrumentSide Side { get; set; }
        [JsonProperty]
        public ProgramIndex Index { get; private set; }

        uint nativeEnvironmentId = DefaultEnvironmentId;
        /// <summary>
        /// The setter has no equality check and always raises both notifications, because
        /// UnifiedEnvironmentId is derived from this field and has no backing field of its own to
        /// announce.
        /// </summary>
        [JsonProperty("NativeEnvId")]
        public uint NativeEnvironmentId
        {
            get { return nativeEnvironmentId; }
            internal set
            {
                nativeEnvironmentId = value;
                RaisePropertyChanged(() => NativeEnvironmentId);
                RaisePropertyChanged(() => UnifiedEnvironmentId);
            }
        }
        /// <summary>
        /// Recomputed on every read. Example: a manual program with native id 1024, on an
        /// instrument that is neither P6 nor D1 and whose brand is not
        /// ProductInformationBrand.Obrirex, converts through the CyveZo table to 9, the value
        /// IsNonDaiManualProgram and IsAvailable test for.
        /// </summary>
        [JsonIgnore]
        public uint UnifiedEnvironmentId
        {
            get
            {
                // Only presets P1 to P4 use environment-id conversion; the rest get fixed ids.
                // Example: a Streamer preset with a SpouseMicType2 accessory gives 110, with any
                // other accessory 111; presets outside those listed give 120 for the IPhone index
                // and 121 otherwise.
                var presetIndex = HearingGlobals.PresetIndexFromProgramIndex(Index);
                if (presetIndex >= PresetIndex.P1 && presetIndex <= PresetIndex.P4)
                {
                    // A native id of 0 becomes unified 1 before any table is consulted, so an
                    // unset environment reads like the first table entry.
                    if (nativeEnvironmentId == DefaultEnvironmentId)
                        return 1;

                    // Only instruments that are neither P6 nor D1 have their native ids translated
                    // by a brand table; P6, D1 and ownerless programs fall through and return the
                    // native id unchanged.
                    if ((OwnerHI != null) && !OwnerHI.Info.IsP6 && !OwnerHI.Info.IsD1)
                    {
                        if (OwnerHI.Info.ProductInfo.Brand == ProductInformationBrand.Obrirex)
                            // Obrirex
                            return ConvertManualProgramEnvironmentIdFromP4P5ObrirexToUnified(nativeEnvironmentId);
                        else
                            // CyveZo
                            return ConvertManualProgramEnvironmentIdFromP4P5CyveZoToUnified(nativeEnvironmentId);
                    }

                    return nativeEnvironmentId;
                }
                else if (presetIndex == PresetIndex.AutoPhone)
                    return 100;
                else if (presetIndex == PresetIndex.Streamer)
                    return (AccessoryType == ProgramAccessoryType.SpouseMicType1 ||
                            AccessoryType == ProgramAccessoryType.SpouseMicType2 ||
                            AccessoryType == ProgramAccessoryType.SpouseMicProType2 ||
                            AccessoryType == ProgramAccessoryType.SpouseMicMicroType2) ? (uint)110 : 111;
                else
                    return (Index == ProgramIndex.IPhone) ? (uint)120 : (uint)121;
            }
        }

        /// <summary>
        /// InputMode decides whether AddSpeechFocusFeatureDescriptor may add Speech.Focus. Changing
        /// it raises only its own notification and does not rebuild descriptors; they follow it on
        /// the next DefaultStandardFeatures assignment.
        /// </summary>
        ProgramInputMode inputMode = DefaultInputMode;
        [JsonProperty]
        public ProgramInputMode InputMode
        {
            get { return inputMode; }
            internal set { if (inputMode != value) { inputMode = value; RaisePropertyChanged(() => InputMode); } }
        }

        /// <summary>
        /// Holds the untruncated text last passed to the Name setter. Json.NET writes properties by
        /// Order, so this one follows Name in the JSON. On reading, Name's setter first overwrites
        /// it with the stored truncated name, and then this property restores the full one.
        /// </summary>
        [JsonProperty(Order = 999)]
        public string OriginalName { get; protected set; }

        string name = "";
        [JsonProperty]
        public string Name
        {
            get { return name; }
            // OriginalName is updated on every call, even when the truncated result equals the
            // current name. The notification, by contrast, fires only when the stored, possibly
            // truncated, name actually changes.
            set
            {
                //store original value before string manipulation
                var newValue = value;
                OriginalName = newValue;

                //Truncate to a maximum of 10 characters 
                if (new StringInfo(newValue).LengthInTextElements > 10)
                {
                    // Builds the result from the first 10 text-element start offsets, so a letter
                    // and its combining accent stay together and count as one. Example:
                    // "Restaurant noise", 16 elements, becomes "Restaurant".
                    var sb = new StringBuilder();
                    foreach (var characterIndex in StringInfo.ParseCombiningCharacters(value).Take(10))
                    {
                        sb.Append(StringInfo.GetNextTextElement(value, characterIndex));
                    }
                    newValue = sb.ToString();
                }

                if (name != newValue)
                {
                    name = newValue;
                    RaisePropertyChanged("Name");
                }
            }
        }

        ProgramCategory category = DefaultCategory;
        [JsonProperty]
        public ProgramCategory Category
        {
            get { return category; }
            internal set
            {
                if (category != value)
                {
                    category = value;
                    // Category feeds HasDevice and DeviceType, so a real change announces both
                    // derived properties as well as itself.
                    RaisePropertyChanged(() => Category);
                    RaisePropertyChanged(() => HasDevice);
                    RaisePropertyChanged(() => DeviceType);
                }
            }
        }

        ProgramAccessoryType accessoryType = DefaultAccessoryType;
        [JsonProperty("AccType")]
        public ProgramAccessoryType AccessoryType
        {
            get { return accessoryType; }
            // A change also re-announces DeviceType, which switches on AccessoryType for streamer
            // categories.
            internal set { if (accessoryType != value) { accessoryType = value; RaisePropertyChanged(() => AccessoryType); RaisePropertyChanged(() => DeviceType); } }
        }

        [JsonIgnore]
        public bool HasDevice
        {
            // Checks run in order. Any mix-in state hides the device. A DAI program without TSG on
            // a D1 is hidden when the opposite instrument is not paired and its same-index program
            // has TSG on. Otherwise a device exists when Category is not NoDevice, or on a D1
            // whose TSG is enabled even with NoDevice.
            get
            {
                if (OwnerHI != null && OwnerHI.MixInState != HIMixInState.NoMixIn) return false;
                if (Category == ProgramCategory.DeviceAudioInput && !TSGEnabled)
                    if (OwnerHI?.Info.IsD1 == true)
                    {
                        var other = (Side == HearingInstrumentSide.Right) ? OwnerHI.OwnerHS.HILeft : OwnerHI.OwnerHS.HIRight;
                        if ((other.State != HearingInstrumentState.Paired) && other.GetProgramForIndex(Index).TSGEnabled) return false;
                    }
                return Category != ProgramCategory.NoDevice || (OwnerHI?.Info.IsD1 == true && TSGEnabled);
            }
        }
        [JsonIgnore]
        public ProgramDeviceType DeviceType
        {
            // Unlike HasDevice, a D1 program with TSG enabled reports NoDevice, and the
            // opposite-side TSG test applies to every category, not only DAI. Otherwise Category
            // maps one to one; streamer programs split by AccessoryType into SAS or spouse-mic
            // types and give NoDevice for other accessories.
            get
            {
                if ((OwnerHI != null) && ((OwnerHI.MixInState != HIMixInState.NoMixIn) || (OwnerHI.Info.IsD1 && TSGEnabled))) return ProgramDeviceType.NoDevice;
                if (OwnerHI?.Info.IsD1 == true && !TSGEnabled)
                {
                    var other = (Side == HearingInstrumentSide.Right) ? OwnerHI.OwnerHS.HILeft : OwnerHI.OwnerHS.HIRight;
                    if ((other.State != HearingInstrumentState.Paired) && other.GetProgramForIndex(Index).TSGEnabled) return ProgramDeviceType.NoDevice;
                }

                switch (Category)
                {
                    case ProgramCategory.NoDevice:
                        return ProgramDeviceType.NoDevice;
                    case ProgramCategory.DeviceTelecoil:
                        return ProgramDeviceType.Telecoil;
                    case ProgramCategory.DeviceAudioInput:
                        return ProgramDeviceType.DAI;
                    case ProgramCategory.DeviceStreamer:
                        switch (AccessoryType)
                        {
                            case ProgramAccessoryType.SASType1:
                            case ProgramAccessoryType.SASType2:
                                return ProgramDeviceType.StreamerSAS;
                            case ProgramAccessoryType.SpouseMicType1:
                            case ProgramAccessoryType.SpouseMicType2:
                            case ProgramAccessoryType.SpouseMicProType2:
                            case ProgramAccessoryType.SpouseMicMicroType2:
                                return ProgramDeviceType.StreamerSpouseMic;
                            default:
                                return ProgramDeviceType.NoDevice;
                        }
                }
                // Reached for any Category value not listed in the switch.
                return ProgramDeviceType.NoDevice;
            }
        }

        /// <summary>
        /// Relies on the declaration order of ProgramIndex: every value from First through Fourth
        /// counts as manual. IsStreamingProgram uses the same kind of range from StreamerA to
        /// StreamerC.
        /// </summary>
        [JsonIgnore]
        public bool IsManualProgram => (Index >= ProgramIndex.First && Index <= ProgramIndex.Fourth);

        /// <summary>
        /// Unified id 9 is the only environment excluded. Evaluating it runs UnifiedEnvironmentId,
        /// which may read OwnerHI.Info.
        /// </summary>
        [JsonIgnore]
        public bool IsNonDaiManualProgram => IsManualProgram && UnifiedEnvironmentId != 9;

        bool isAutoDAIManualProgram = false;
        [JsonProperty("IsAutoDAI")]
        public bool IsAutoDAIManualProgram
        {
            get { return isAutoDAIManualProgram; }
            // Always stores and notifies, even for an unchanged value. It marks the owner's
            // fitting as changed when the instrument is Connected, whatever the value, or when it
            // is Connecting and the flag is being set to true; other states leave FittingChanged
            // alone.
            internal set
            {
                isAutoDAIManualProgram = value;
                if ((OwnerHI != null) && ((isAutoDAIManualProgram && (OwnerHI.State == HearingInstrumentState.Connecting)) || (OwnerHI.State == HearingInstrumentState.Connected)))
                    OwnerHI.FittingChanged = true;

                RaisePropertyChanged(() => IsAutoDAIManualProgram);
            }
        }

        [JsonIgnore]
        public bool IsStreamingProgram => (Index >= ProgramIndex.StreamerA && Index <= ProgramIndex.StreamerC);

        [JsonIgnore]
        public bool IsAutoProgram => (Index == ProgramIndex.AutoPhone || Index == ProgramIndex.IPhone || Index == ProgramIndex.BTB);

        //private data member accessed by property below
        bool isFitted = false;
        //getter function has special handling to make sure that P1 is always fitted (even if the underlying member says otherwise)
        [JsonProperty]
        public bool IsFitted
        {
            get
            {
                // P1 reads as fitted regardless of the stored flag. Auto and streamer programs
                // read as fitted too, except IPhone and BTB on a D1, which read as unfitted. Only
                // the remaining indexes, such as P2 to P4, return the stored flag, so the setter
                // has no visible effect on the others.
                if (Index == ProgramIndex.First)
                    return true;
                else if ((IsAutoProgram && Index != ProgramIndex.NotUsed) || IsStreamingProgram)
                    return !(OwnerHI?.Info.IsD1 == true && (Index == ProgramIndex.IPhone || Index == ProgramIndex.BTB));
                else
                    return this.isFitted;
            }
            // Notifies even when the value is unchanged.
            internal set { isFitted = value; RaisePropertyChanged(() => IsFitted); }
        }

        bool isAvailable = false;
        [JsonProperty("IsAvail")]
        public bool IsAvailable
        {
            get
            {
                return this.isAvailable;
            }
            // Assigning the current value still raises a notification, through the else branch,
            // but skips the auto-DAI step. A real change to unavailable sets
            // IsAutoDAIManualProgram only for a fitted manual program that is the last fitted one,
            // is in unified environment 9 and is not already auto-DAI.
            internal set
            {
                if (isAvailable != value)
                {
                    this.isAvailable = value;
                    RaisePropertyChanged(() => IsAvailable);

                    if (OwnerHI != null)
                    {
                        // Example: if ManualPrograms lists P1 to P4 in order and P1 to P3 are
                        // fitted, the last fitted one is P3. Only P3 going unavailable in
                        // environment 9 then triggers the switch.
                        IProgram lastFittedManualProgram = OwnerHI.ManualPrograms.Where((IProgram program) => program.IsFitted).ToList().Last();

                        if (this.IsManualProgram && this.IsFitted && !this.isAvailable && (Index != ProgramIndex.NotUsed) && (Index == lastFittedManualProgram.Index) && (UnifiedEnvironmentId == 9) && !this.isAutoDAIManualProgram)
                        {
                            this.IsAutoDAIManualProgram = true;
                        }
                    }
                }
                else
                    RaisePropertyChanged(() => IsAvailable);
            }
        }


        [JsonIgnore]
        public Volume LastKnownMicrophoneVolume
        {
            // In demo mode an undefined stored volume is replaced by the owner's default. When the
            // stored volume is muted, the value returned carries
            // lastKnownUnmutedMicrophoneAttenuation as CurrentVolume, so it reports the level to
            // come back to on unmute. The setter stores exactly what it is given.
            get
            {
                if (OwnerHI != null && OwnerHI.IsInDemoMode() && lastKnownMicrophoneVolume.IsUndefined())
                    return OwnerHI.DefaultMicrophoneVolume;

                var microphoneVolume = lastKnownMicrophoneVolume;
                if (lastKnownMicrophoneVolume.Muted)
                    microphoneVolume.CurrentVolume = lastKnownUnmutedMicrophoneAttenuation;
                return microphoneVolume;
            }
            set { lastKnownMicrophoneVolume = value; }
        }

        Volume lastKnownMicrophoneVolume = Volume.Undefined();

        [JsonIgnore]
        public Volume LastKnownDeviceVolume
        {
            // Same rules as LastKnownMicrophoneVolume, using the owner's DefaultDeviceVolume and
            // lastKnownUnmutedDeviceAttenuation.
            get
            {
                if (OwnerHI != null && OwnerHI.IsInDemoMode() && lastKnownDeviceVolume.IsUndefined())
                    return OwnerHI.DefaultDeviceVolume;

                var deviceVolume = lastKnownDeviceVolume;
                if (lastKnownDeviceVolume.Muted)
                    deviceVolume.CurrentVolume = lastKnownUnmutedDeviceAttenuation;
                return deviceVolume;
            }
            set { lastKnownDeviceVolume = value; }
        }

        Volume lastKnownDeviceVolume = Volume.Undefined();

        /// <summary>
        /// Starting value 170 is also restored by Reset. It is what muted volume reads report until
        /// another unmuted attenuation is stored.
        /// </summary>
        byte lastKnownUnmutedMicrophoneAttenuation = 170;
        [JsonIgnore]
        internal byte LastKnownUnmutedMicrophoneAttenuation
        {
            get { return lastKnownUnmutedMicrophoneAttenuation; }
            set { lastKnownUnmutedMicrophoneAttenuation = value; }
        }

        byte lastKnownUnmutedDeviceAttenuation = 170;
        [JsonIgnore]
        internal byte LastKnownUnmutedDeviceAttenuation
        {
            get { return lastKnownUnmutedDeviceAttenuation; }
            set { lastKnownUnmutedDeviceAttenuation = value; }
        }

        GainInfo lastKnownGainInfo;
        [JsonIgnore]
        internal GainInfo LastKnownGainInfo
        {
            get
            {
                // A stored null means unknown. With an owner, the getter builds GainInfo.Default
                // from OwnerHI.Info on each read without storing it; without an owner it returns
                // null.
                if ((lastKnownGainInfo == null) && (OwnerHI != null))
                {
                    return GainInfo.Default(OwnerHI.Info);
                }
                else
                {
                    return lastKnownGainInfo;
                }
            }
            set
            {
                lastKnownGainInfo = value;
            }
        }

        StandardFeatures defaultStandardFeatures = null;

        [JsonProperty("DefStdFea")]
        internal StandardFeatures DefaultStandardFeatures
        {
            // Hands out a clone, so editing the returned object never alters this program. Changes
            // must go back through the setter, which clones again.
            get
            {
                return defaultStandardFeatures?.Clone();
            }
            // Order matters. The clone is stored first because InitialiseFeatureDescriptors reads
            // defaultStandardFeatures. The descriptor list is rebuilt before the caches are
            // cleared, so the next query filters the new list. The event comes last so listeners
            // query fresh state. Every assignment, even of equal data, runs all these steps.
            set
            {
                if (value != null)
                {
                    defaultStandardFeatures = value.Clone();
                    // The default standard features define what features and feature values are needed in this program
                    // Therefore, in the event of a change of default standard features, reset the list of feature descriptors
                    // to a version that matches these defaults
                    InitialiseFeatureDescriptors();
                }
                else
                {
                    defaultStandardFeatures = null;
                    // No defaults at all implies no feature descriptors are supported
                    ResetFeatureDescriptorList();
                }

                // Clear the cache of query results for advanced features, because it is no longer valid
                advancedFeaturesCache.Clear();

                // Both instruments must exist before the opposite program's cache is cleared. That
                // program may hold answers built from this side, because its tinnitus lookups copy
                // descriptors obtained by querying this program.
                if (OwnerHI?.OwnerHS?.HILeft != null && OwnerHI?.OwnerHS?.HIRight != null)
                {
                    //This is a hack, mostly likely caused by ReSync and a similiar problem will most likely take it's place in the new architecture
                    //reset cache in the other program as well
                    var otherHI = OwnerHI.OwnerHS.GetHearingInstrumentForSide(Side == HearingInstrumentSide.Left ? HearingInstrumentSide.Right : HearingInstrumentSide.Left) as HearingInstrument;
                    var otherProgram = otherHI.GetProgramForIndex(Index) as Program;
                    otherProgram.advancedFeaturesCache.Clear();
                    
                }

                // Fire event DefaultFeatureValuesChanged to signal that the default Standard Features have changed
                this.DefaultFeatureValuesChanged?.Invoke();
                // Forwarded through the owner, under the event's name, as a derived property
                // change.
                OwnerHI?.RaiseDerivedPropertyChanged(nameof(DefaultFeatureValuesChanged));
            }
        }

        StandardFeatures standardFeatures = null;
        [JsonProperty("StdFea")]
        internal StandardFeatures StandardFeatures
        {
            // Same cloning rule as the defaults: reads return a copy and a write stores a copy.
            get
            {
                return standardFeatures?.Clone();
            }
            set
            {
                // This test decides whether CurrentFeatureValuesChanged fires.
                // SetStandardFeaturesCommandId always passes a fresh clone here.
                if (standardFeatures != value)
                {
                    if (value != null)
                    {
                        standardFeatures = value.Clone();
                    }
                    else
                    {
                        standardFeatures = null;
                    }

                    // Fire event CurrentFeatureValuesChanged to signal that the current Standard Features have changed
                    this.CurrentFeatureValuesChanged?.Invoke();
                    OwnerHI?.RaiseDerivedPropertyChanged(nameof(CurrentFeatureValuesChanged));
                }
            }
        }
        /// <summary>
        /// Stores the given object itself, with no clone and no event, so later changes the caller
        /// makes to that object show up in this program.
        /// </summary>
        internal void SetStandardFeatures(StandardFeatures features)
        {
            standardFeatures = features;
        }

        /// <summary>
        /// Memoizes GetFeatureDescriptorForFeatureWithName per feature name, null answers included.
        /// It is cleared by the DefaultStandardFeatures setter of this program or of the opposite
        /// one, and by Reset.
        /// </summary>
        AdvancedFeaturesCache advancedFeaturesCache = new AdvancedFeaturesCache();
        /// <summary>
        /// Filled by InitialiseFeatureDescriptors in standard-feature slot order, with each
        /// synthesized descriptor appended right after the feature that completes it.
        /// </summary>
        List<FeatureDescriptor> featureDescriptors = new List<FeatureDescriptor>();
        bool tsgEnabled = DefaultTSGEnabled;

        /// <summary>
        /// Only Name goes through its setter, so OriginalName is set and long names are truncated.
        /// Environment id, category and input mode are written to fields without notifications. An
        /// empty name is replaced by DefaultName; for example, index Third gives "P3".
        /// </summary>
        public Program(HearingInstrumentSide side, ProgramIndex index, string name = "", uint nativeEnvironmentId = DefaultEnvironmentId, ProgramCategory category = ProgramCategory.NoDevice, ProgramInputMode inputMode = ProgramInputMode.NoInputMode)
        {
            if (name == "") name = DefaultName(index);
            Side = side;
            Index = index;
            Name = name;
            this.nativeEnvironmentId = nativeEnvironmentId;
            this.category = category;
            this.inputMode = inputMode;
        }

        /// <summary>
        /// Used by Json.NET, which then fills the [JsonProperty] members, including Side and Index
        /// through their non-public setters. OwnerHI stays null until it is assigned.
        /// </summary>
        [JsonConstructor]
        public Program()
        {
        }

        /// <summary>
        /// Rejects an index outside First..BTB; an empty name, except for IPhone and BTB on a D1; a
        /// category whose value is 0; and any feature set failing its own check. Null feature sets
        /// pass. OwnerHI is read only when the name is empty.
        /// </summary>
        public bool SanityCheck()
        {
            if ((Index < ProgramIndex.First) || (Index > ProgramIndex.BTB)) return false;
            if (string.IsNullOrEmpty(name) && (!OwnerHI.Info.IsD1 || (Index != ProgramIndex.IPhone && Index != ProgramIndex.BTB))) return false;
            if (category == 0) return false;
            if (defaultStandardFeatures != null && !defaultStandardFeatures.SanityCheck()) return false;
            if (standardFeatures != null && !standardFeatures.SanityCheck()) return false;
            return true;
        }

        /// <summary>
        /// Returns null for any index not listed, and the constructor and Reset then store that
        /// null as the name.
        /// </summary>
        internal static string DefaultName(ProgramIndex programIndex)
        {
            switch (programIndex)
            {
                case ProgramIndex.First: return "P1";
                case ProgramIndex.Second: return "P2";
                case ProgramIndex.Third: return "P3";
                case ProgramIndex.Fourth: return "P4";
                case ProgramIndex.NotUsed: return "N/A";
                case ProgramIndex.AutoPhone: return "AutoPhone";
                case ProgramIndex.StreamerA: return "StreamerA";
                case ProgramIndex.StreamerB: return "StreamerB";
                case ProgramIndex.StreamerC: return "StreamerC";
                case ProgramIndex.IPhone: return "iPhone";
                case ProgramIndex.BTB: return "BTB";
            }
            return null;
        }

        /// <summary>
        /// Returns fields to their starting values directly, so no property notifications or
        /// feature events fire. OriginalName, Side, Index and event subscriptions are kept as they
        /// are.
        /// </summary>
        internal void Reset()
        {
            nativeEnvironmentId = DefaultEnvironmentId;
            inputMode = DefaultInputMode;
            name = DefaultName(Index);
            category = DefaultCategory;
            accessoryType = DefaultAccessoryType;
            isAutoDAIManualProgram = false;
            isFitted = false;
            isAvailable = false;
            ResetLastKnownVolumes();
            lastKnownUnmutedMicrophoneAttenuation = 170;
            lastKnownUnmutedDeviceAttenuation = 170;
            lastKnownGainInfo = null;
            defaultStandardFeatures = null;
            standardFeatures = null;
            advancedFeaturesCache.Clear();
            ResetFeatureDescriptorList();
            tsgEnabled = DefaultTSGEnabled;

            OngoingStandardFeaturesAlignment = false;
            OngoingStandardFeaturesReapply = false;
        }

        /// <summary>
        /// Leaves both volumes undefined, so demo-mode reads fall back to the owner's defaults.
        /// </summary>
        internal void ResetLastKnownVolumes()
        {
            lastKnownMicrophoneVolume = Volume.Undefined();
            lastKnownDeviceVolume = Volume.Undefined();
        }

        /// <summary>
        /// Maps one native id to a unified id, and any id not in the table falls back to 1.
        /// Example: 1024 gives 9, 32 gives 5, 4096 and 8192 give 1 like 1 does, and an unlisted 3
        /// also gives 1.
        /// </summary>
        private static uint ConvertManualProgramEnvironmentIdFromP4P5CyveZoToUnified(uint p4p5CyveZoEnvironmentId)
        {
            switch (p4p5CyveZoEnvironmentId)
            {
                case 1:
                case 4096:
                case 8192: return 1;
                case 2: return 2;
                case 4: return 3;
                case 8: return 50;
                case 16: return 51;
                case 32: return 5;
                case 128: return 7;
                case 256: return 6;
                case 1024: return 9;
                case 2048: return 8;
                case 524288: return 4;
            }

            return 1;
        }

        /// <summary>
        /// Table used when ProductInfo.Brand is Obrirex. Example: 4194304 gives 9, 1024 gives 4,
        /// and an unlisted 64 gives 1.
        /// </summary>
        private static uint ConvertManualProgramEnvironmentIdFromP4P5ObrirexToUnified(uint p4p5ObrirexEnvironmentId)
        {
            switch (p4p5ObrirexEnvironmentId)
            {
                case 1:
                case 2048: return 1;
                case 2: return 2;
                case 4: return 50;
                case 8: return 52;
                case 16: return 3;
                case 32: return 5;
                case 128: return 7;
                case 512: return 8;
                case 1024: return 4;
                case 4194304: return 9;
            }

            return 1;

        }

        private void ResetFeatureDescriptorList()
        {
            featureDescriptors.Clear();
        }

        /// <summary>
        /// Command ids count up from 0 in the order values are added. They are never written to
        /// StandardFeatures; the setters map Speech.Focus back to its two sources. SF Automatic
        /// needs only the dynamic beamwidth and is not counted. Example: beamwidth Dynamic, Narrow,
        /// Wide with bandsplit High, Low gives SF Automatic 0, SF Narrow 1, SF Wide Low 2, which is
        /// two pairings.
        /// </summary>
        private void AddSpeechFocusFeatureDescriptor(FeatureDescriptor beamwidthLFD, FeatureDescriptor bandsplitLFD)
        {
            var snFVDs = new List<FeatureValueDescriptor>();
            byte commandId = 0;
            int numberOfValidFVs = 0;

            if (beamwidthLFD.GetIndexOfFeatureValueWithName("ABWA Dynamic") != -1)
            {
                snFVDs.Add(new FeatureValueDescriptor("SF Automatic", commandId++));
            }
            if ((beamwidthLFD.GetIndexOfFeatureValueWithName("ABWA Narrow") != -1) &&
                (bandsplitLFD.GetIndexOfFeatureValueWithName("High") != -1))
            {
                snFVDs.Add(new FeatureValueDescriptor("SF Narrow", commandId++));
                numberOfValidFVs++;
            }
            if ((beamwidthLFD.GetIndexOfFeatureValueWithName("ABWA Medium") != -1) &&
                (bandsplitLFD.GetIndexOfFeatureValueWithName("Medium") != -1))
            {
                snFVDs.Add(new FeatureValueDescriptor("SF Medium", commandId++));
                numberOfValidFVs++;
            }
            if ((beamwidthLFD.GetIndexOfFeatureValueWithName("ABWA Wide") != -1) &&
                (bandsplitLFD.GetIndexOfFeatureValueWithName("Mild") != -1))
            {
                snFVDs.Add(new FeatureValueDescriptor("SF Wide Mild", commandId++));
                numberOfValidFVs++;
            }
            if ((beamwidthLFD.GetIndexOfFeatureValueWithName("ABWA Wide") != -1) &&
                (bandsplitLFD.GetIndexOfFeatureValueWithName("Low") != -1))
            {
                snFVDs.Add(new FeatureValueDescriptor("SF Wide Low", commandId++));
                numberOfValidFVs++;
            }

            // Fewer than two pairings, or an input mode other than adaptive directionality or soft
            // switching, leaves Speech.Focus out of the list. The descriptor reuses the beamwidth
            // slot index.
            if ((numberOfValidFVs > 1) && (inputMode == ProgramInputMode.AdaptiveDirectionality || inputMode == ProgramInputMode.Softswitching))
            {
                FeatureDescriptor newFD = new FeatureDescriptor("Speech.Focus", beamwidthLFD.IndexInStandardFeatures, snFVDs);
                featureDescriptors.Add(newFD);
            }
        }

        /// <summary>
        /// Each unified value is added only when both its -Left and -Right variants are offered;
        /// "Off" is taken as is. Unlike Speech.Focus, this descriptor is added whatever its value
        /// count, even zero, and it shares the slot of Tsg.NaturalSound.
        /// </summary>
        private void AddNatucyveZosUnifiedFeatureDescriptor(FeatureDescriptor natSoundFD)
        {
            var natSoundsUnifiedFVDs = new List<FeatureValueDescriptor>();
            byte commandId = 0;

            if (natSoundFD.GetIndexOfFeatureValueWithName("Off") != -1)
            {
                natSoundsUnifiedFVDs.Add(new FeatureValueDescriptor("Off", commandId++));
            }
            if ((natSoundFD.GetIndexOfFeatureValueWithName("Beach waves on rock-Left") != -1) &&
                (natSoundFD.GetIndexOfFeatureValueWithName("Beach waves on rock-Right") != -1))
            {
                natSoundsUnifiedFVDs.Add(new FeatureValueDescriptor("Beach waves on rock", commandId++));
            }
            if ((natSoundFD.GetIndexOfFeatureValueWithName("Brook-Left") != -1) &&
                (natSoundFD.GetIndexOfFeatureValueWithName("Brook-Right") != -1))
            {
                natSoundsUnifiedFVDs.Add(new FeatureValueDescriptor("Brook", commandId++));
            }
            if ((natSoundFD.GetIndexOfFeatureValueWithName("Idyllic beach-Left") != -1) &&
                (natSoundFD.GetIndexOfFeatureValueWithName("Idyllic beach-Right") != -1))
            {
                natSoundsUnifiedFVDs.Add(new FeatureValueDescriptor("Idyllic beach", commandId++));
            }
            if ((natSoundFD.GetIndexOfFeatureValueWithName("Ocean surf-Left") != -1) &&
                (natSoundFD.GetIndexOfFeatureValueWithName("Ocean surf-Right") != -1))
            {
                natSoundsUnifiedFVDs.Add(new FeatureValueDescriptor("Ocean surf", commandId++));
            }
            if ((natSoundFD.GetIndexOfFeatureValueWithName("Ocean waves-Left") != -1) &&
                (natSoundFD.GetIndexOfFeatureValueWithName("Ocean waves-Right") != -1))
            {
                natSoundsUnifiedFVDs.Add(new FeatureValueDescriptor("Ocean waves", commandId++));
            }
            if ((natSoundFD.GetIndexOfFeatureValueWithName("Ocean waves on shore-Left") != -1) &&
                (natSoundFD.GetIndexOfFeatureValueWithName("Ocean waves on shore-Right") != -1))
            {
                natSoundsUnifiedFVDs.Add(new FeatureValueDescriptor("Ocean waves on shore", commandId++));
            }

            FeatureDescriptor newFD = new FeatureDescriptor("Tsg.NaturalSound.Unified", natSoundFD.IndexInStandardFeatures, natSoundsUnifiedFVDs);
            featureDescriptors.Add(newFD);
        }

        /// <summary>
        /// Speech.Focus is synthesized when the second of the beamwidth/bandsplit pair is added,
        /// because only then does the scan find both. When each of the pair arrives once, it is
        /// added once. Tsg.NaturalSound gets its unified twin immediately.
        /// </summary>
        private void AddFeatureDescriptor(FeatureDescriptor newFD)
        {
            featureDescriptors.Add(newFD);

            // check if two relevant features are present or we should add a Speech Focus rH+ synthesized feature to the ones existing already
            if (newFD.Name == "Directionality.BeamwidthLevel" || newFD.Name == "Directionality.BandsplitLevel")
            {
                FeatureDescriptor beamwidthLFD = null;
                FeatureDescriptor bandsplitLFD = null;

                foreach (var fd in featureDescriptors)
                {
                    if (fd.Name == "Directionality.BeamwidthLevel") beamwidthLFD = fd;
                    if (fd.Name == "Directionality.BandsplitLevel") bandsplitLFD = fd;
                }
                if ((beamwidthLFD != null) && (bandsplitLFD != null))
                {
                    AddSpeechFocusFeatureDescriptor(beamwidthLFD, bandsplitLFD);
                }
            }
            else if (newFD.Name == "Tsg.NaturalSound")
            {
                AddNatucyveZosUnifiedFeatureDescriptor(newFD);
            }
        }

        /// <summary>
        /// Always starts from an empty list, so an ownerless program, the excluded platform or an
        /// empty query leaves no descriptors. The query covers only this program's
        /// UnifiedEnvironmentId. After the query, CleanupQueryResult runs on both exits.
        /// </summary>
        internal void InitialiseFeatureDescriptors()
        {
            featureDescriptors.Clear();

            if (OwnerHI == null)
                return;

            // We need to know the product info in order to determine the platform
            ProductInformationPlatform platform = OwnerHI.Info.ProductInfo.Platform;

            // Right now we don't support rH+ for Palpatine4 (P4) devices
            if (platform == ProductInformationPlatform.Palpatine4)
            {
                return;
            }

            // Open a database session to feature DB
            FeatureDatabaseSession fdbs = new FeatureDatabaseSession();
            // With no matching rows, the session is released and the list stays empty.
            int count = fdbs.PerformQueryForPlatform(platform, new List<uint>(new uint[] { UnifiedEnvironmentId }));

            if (count == 0)
            {
                fdbs.CleanupQueryResult();
                return;
            }

            // If we have matching default standard features then
            // for each standard feature (std fea); fetch all the std fea values, and construct a new FV decriptor
            // for each std fea; look up the feature / feature value name strings, and construct a new FD
            if (defaultStandardFeatures != null)
            {
                for (int i = 0; i < DefaultStandardFeatures.NbOfStandardFeatures; i++)
                {
                    // Slot i of the defaults holds a default command id, and 0xFF slots are
                    // skipped. The descriptor records i as IndexInStandardFeatures, which later
                    // reads and writes use to address the same slot in both default and current
                    // features.
                    byte defaultStandardFeatureValueCommandId = defaultStandardFeatures[i];

                    // Is there a default value for this standard feature
                    if (defaultStandardFeatureValueCommandId != 0xFF)
                    {
                        string standardFeatureName = fdbs.GetFeatureNameForFeatureValueCommandId(platform, defaultStandardFeatureValueCommandId, UnifiedEnvironmentId);
                        List<FeatureValueDescriptor> standardFeatureValueDescriptors = fdbs.GetFeatureValueDescriptorsForFeature(platform, standardFeatureName, UnifiedEnvironmentId);

                        FeatureDescriptor newFD = new FeatureDescriptor(standardFeatureName, i, standardFeatureValueDescriptors);
                        string standardFeatureValueName = newFD.GetNameForFeatureValueWithCommandId(defaultStandardFeatureValueCommandId);

                        bool addFD = false;
                        // Pnr.Mode is shown only when its default is neither "Disable" nor "Off -
                        // PerEnvironment". "Disable" is then removed, and "Off - PerEnvironment"
                        // too except on a D1. When the default is one of those two, the feature is
                        // not added at all.
                        if (standardFeatureName == "Pnr.Mode")
                        {
                            /* Remove features 'Pnr.Mode' value 'Disable' and 'Off - PerEnvironment'
                               from the GUI, unless they happen to be active in the SDK default. This
                               relates to SFIT-18028.
                            */
                            if (standardFeatureValueName != "Disable" && standardFeatureValueName != "Off - PerEnvironment")
                                {newFD.RemoveFeatureValueWithName("Disable"); if (!OwnerHI.Info.IsD1) newFD.RemoveFeatureValueWithName("Off - PerEnvironment"); addFD = true; }
                        }
                        else if (standardFeatureName == "WindNoiseReduction")
                        {
                            /* Do not show WindNoiseReduction if there is no microphone configuration data
                               or if the microphone configuration is single microphone, unless it happens
                               to be active in the SDK default. On the HI D1 (Induction), not supporting
                               WindNoiseReduction is a compatibility issue for RiSync so remove from list
                               only if unavailable (as determined by the default).                       */

                            ProductInformationMicrophoneConfiguration microphoneConfiguration = ProductInformationMicrophoneConfiguration.None;
                            if (OwnerHI != null)
                                microphoneConfiguration = OwnerHI.Info.ProductInfo.MicrophoneConfiguration;

                            // With no or a single microphone configuration the feature is never
                            // added. Otherwise a non-D1 needs a default other than "Off" and loses
                            // its "Off" value, while a D1 keeps every value and is added whatever
                            // its default.
                            if (microphoneConfiguration != ProductInformationMicrophoneConfiguration.None && microphoneConfiguration != ProductInformationMicrophoneConfiguration.Single)
                            {
                                if (OwnerHI.Info.IsD1 || standardFeatureValueName != "Off")
                                {
                                    // Don't remove from Reach GUI list on Induction
                                    if (!OwnerHI.Info.IsD1)
                                        newFD.RemoveFeatureValueWithName("Off");
                                        addFD = true;
                                 }
                            }
                        }
                        else
                        {
                            // TSG is not enabled, check if we are displaying a non standard TSG feature
                            if (!TSGEnabled && FeatureNamesTinnitusManager.Contains(standardFeatureName)){} // We don't want to display a non standard TSG feature if TSG is not enabled
                            else
                                addFD = true; // We pass all other features
                           
                        }
                        // A feature left with one value or none after filtering offers no choice
                        // and is not added.
                        if (addFD && newFD.FeatureValueDescriptors.Count > 1)
                            AddFeatureDescriptor(newFD);
                        
                    }
                }
            }

            // Release the reach to database resources
            fdbs.CleanupQueryResult();
        }

        /// <summary>
        /// Linear search of the raw list, without the visibility checks or cache of
        /// GetFeatureDescriptorForFeatureWithName. Returns the first descriptor with the name, or
        /// null.
        /// </summary>
        internal FeatureDescriptor LookupFeatureDescriptor(string featureName)
        {
            foreach (FeatureDescriptor fd in featureDescriptors)
            {
                if (fd.Name == featureName) return fd;
            }

            return null;
        }

        /// <summary>
        /// Reads the default slot directly, bypassing the filtered query, so the query itself can
        /// call it. Returns null when this program's own list has no such descriptor, as with a
        /// tinnitus feature that is only copied from the other side.
        /// </summary>
        private string InternalGetDefFeatValNameForFeatWithName(string featureName)
        {
            FeatureDescriptor relevantFD = LookupFeatureDescriptor(featureName);
            if (relevantFD != null)
            {
                byte defaultFeatureValueCommandId = defaultStandardFeatures[relevantFD.IndexInStandardFeatures];
                return relevantFD.GetNameForFeatureValueWithCommandId(defaultFeatureValueCommandId);
            }

            return null;
        }

        /// <summary>
        /// Returns the descriptor only if the feature is visible. The first three checks return
        /// null without caching. After them, a null entry is written before any work, so every
        /// later early return or failed search leaves null cached. Changes to TSGEnabled or the
        /// other side are not seen until DefaultStandardFeatures is assigned again or Reset runs.
        /// </summary>
        public FeatureDescriptor GetFeatureDescriptorForFeatureWithName(string featureName)
        {
            // The HearingInstrument owner reference is normally set by the enclosing program list;
            // return null if we don't have this information yet
            if (HearingInstrumentCheckerData.StandardFeaturesDisabled.Contains(featureName)) return null;
            if (OwnerHI == null || OwnerHI.OwnerHS == null) return null;
            if (OwnerHI.OwnerHS.GetHearingSystemConfiguration() == HearingSystemConfiguration.None) return null;

            if (advancedFeaturesCache.HasFeatureDescriptor(featureName))
            {
                // queried before - we know the answer already
                return advancedFeaturesCache.GetFeatureDescriptor(featureName);
            }
            else
            {
                // this is the first time we query - we want to record the answer in the cache
                // if we cannot say anything about the feature, we say nothing, so fill the cache with null
                advancedFeaturesCache.SetFeatureDescriptor(featureName, null);

                // if we're looking for a sound enhancer feature and sound enhancer not possible - no point to continue
                if (FeatureNamesSoundEnhancer.Contains(featureName) && !OwnerHI.OwnerHS.IsSoundEnhancerSupported()) return null;

                // if we're looking for a TSG feature, but we're not a TSG synthetic program - no point to continue

                if (FeatureNamesTinnitusManager.Contains(featureName))
                {
                    if (!OwnerHI.OwnerHS.IsTinnitusManagerSupported()) return null;
                    // With TSG off here, the descriptor is copied from the opposite program with
                    // the same Index, but only if that instrument is in use and its program has
                    // TSG on. That program therefore takes the normal path and cannot call back
                    // here. The copy gets slot -1, which sends index lookups for it to the
                    // opposite side.
                    if (!TSGEnabled) //synthetic program 
                    {
                        var otherHI = OwnerHI.OwnerHS.GetHearingInstrumentForSide((Side == HearingInstrumentSide.Left) ? HearingInstrumentSide.Right : HearingInstrumentSide.Left) as HearingInstrument;
                        var otherProgram = otherHI.GetProgramForIndex(Index) as Program;
                        if (!otherHI.IsInUse || !otherProgram.TSGEnabled) return null;
                        if (otherProgram.GetFeatureDescriptorForFeatureWithName(featureName) != null)
                        {
                            var LookupFeatureDesciptor = new FeatureDescriptor(featureName, -1, otherProgram.GetFeatureDescriptorForFeatureWithName(featureName).FeatureValueDescriptors);
                            advancedFeaturesCache.SetFeatureDescriptor(featureName, LookupFeatureDesciptor);
                            return LookupFeatureDesciptor;
                        }
                        return null;
                    }
                }

                // nothing special, so let's look for the feature
                foreach (FeatureDescriptor fd in featureDescriptors)
                {
                    if (fd.Name == featureName)
                    {
                        // check if we have a synthetized Speech Focus feature and are supposed to hide it
                        if (featureName == "Speech.Focus")
                        {
                            // Shown only when both source features pass their own checks, and
                            // OwnerHS also reports no differing default values for Speech.Focus
                            // itself at this Index.
                            if ((GetFeatureDescriptorForFeatureWithName("Directionality.BeamwidthLevel") != null) &&
                                (GetFeatureDescriptorForFeatureWithName("Directionality.BandsplitLevel") != null))
                            {
                                // two features exist, so we may create the correct one from them - but
                                // we need to check they have the same default as this is required for presentation to GUI              
                                if (OwnerHI.OwnerHS.DifferentDefaultFeatureValuesForFeature(Index, fd.Name)) return null;
                                advancedFeaturesCache.SetFeatureDescriptor(featureName, fd);
                                return fd;
                            }
                            else
                                return null; // one or both features are missing
                        }
                        else
                        {
                            // any other feature - we just check that all L/R defaults are the same before we show it
                            if (OwnerHI.OwnerHS.DifferentDefaultFeatureValuesForFeature(Index, fd.Name))
                                return null;

                            // The additional condition for nature sounds related features are that nature sounds feature exists and its default value
                            // is different from "Off"
                            if ((featureName == "Tsg.NaturalSound") || (featureName == "Tsg.NaturalSound.Unified"))
                            {
                                // Example on a non-D1: a default of "Off" hides both natural sound
                                // features. An absent default (null) hides them on any instrument,
                                // while a D1 still shows them with an "Off" default.
                                string defaultFeatureValueName = InternalGetDefFeatValNameForFeatWithName("Tsg.NaturalSound");
                                // skip for HI-Ds because they don't mix nature sounds and doesn't support off value
                                if ((defaultFeatureValueName == null) || ((defaultFeatureValueName == "Off") && (!OwnerHI.Info.IsD1))) return null;
                            }

                            // The additional condition for Amplitude Modulation Attenuation is that nature sounds feature exists and its 
                            // default value is NOT "Off"
                            if (featureName == "Tsg.AmplitudeModulationAttenuation")
                            {
                                // Opposite rule: on a non-D1 the attenuation shows only while the
                                // natural sound default is "Off". It is hidden everywhere when
                                // that default is absent or differs between sides.
                                string defaultFeatureValueName = InternalGetDefFeatValNameForFeatWithName("Tsg.NaturalSound");
                                if (OwnerHI.OwnerHS.DifferentDefaultFeatureValuesForFeature(Index, "Tsg.NaturalSound"))
                                    defaultFeatureValueName = null;  // invalid default value is same as no default present
                                // skip for HI-Ds because they don't mix nature sounds and doesn't support off value
                                if ((defaultFeatureValueName == null) || ((defaultFeatureValueName != "Off") && (!OwnerHI.Info.IsD1))) return null;
                            }

                            // Cutoff frequencies also depend on the other cutoff frequency's default value
                            // skip for HI-Ds because they don't mix nature sounds and doesn't support off value
                            if (featureName == "Tsg.LowpassCutoffFrequency" || featureName == "Tsg.HighpassCutoffFrequency")
                            {
                                // These nested queries go through the cache, so their answers are
                                // stored as well. A D1 needs both descriptors visible, while other
                                // instruments need at least one.
                                FeatureDescriptor fdNatSound = GetFeatureDescriptorForFeatureWithName("Tsg.NaturalSound");
                                FeatureDescriptor fdAMAtt = GetFeatureDescriptorForFeatureWithName("Tsg.AmplitudeModulationAttenuation");
                                if ((OwnerHI.Info.IsD1) && ((fdNatSound == null) || (fdAMAtt == null))) return null;
                                if ((!OwnerHI.Info.IsD1) && (fdNatSound == null) && (fdAMAtt == null)) return null; // exception for programmed in cutoff frequencies without nature sounds              
                            }

                            advancedFeaturesCache.SetFeatureDescriptor(featureName, fd);
                            return fd;
                        }
                    }
                }

                // didn't find it - no need to refresh this entry, it's already a null entry
                return null;
            }
        }

        // MARK: Higher level Connect Mobile Check Advanced Features queries

        public bool AnyEnabledFeatures()
        {
            // Each query calls GetFeatureDescriptorForFeatureWithName per name, so the first call
            // after a cache clear fills the cache. Any stops at the first visible feature.
            return AnyEnabledSoundEnhancerFeatures() || AnyEnabledTinnitusManagerFeatures();
        }

        public bool AnyEnabledSoundEnhancerFeatures()
        {
            return FeatureNamesSoundEnhancer.Any((string featureName) => GetFeatureDescriptorForFeatureWithName(featureName) != null);
        }

        public bool AnyEnabledHighLevelSoundEnhancerFeatures()
        {
            return FeatureNamesHighLevelSoundEnhancer.Any((string featureName) => GetFeatureDescriptorForFeatureWithName(featureName) != null);
        }

        [JsonProperty]
        public bool TSGEnabled
        {
            get { return tsgEnabled; }
            // Setting it raises no notification and refreshes neither descriptors nor cached
            // answers; those take a new value only after the next DefaultStandardFeatures
            // assignment or Reset. HasDevice and DeviceType read it at once.
            internal set { tsgEnabled = value; }
        }
        public bool AnyEnabledTinnitusManagerFeatures()
        {
            return FeatureNamesTinnitusManager.Any((string featureName) => GetFeatureDescriptorForFeatureWithName(featureName) != null);
        }

        public bool RequiredNoiseWithSoundVariationTinnitusManagerFeaturesEnabled()
        {
            // All, not Any: every name in the required list must be visible.
            return RequiredFeatureNamesForTinnitusManagerNoiseWithSoundVariation.All((string featureName) => GetFeatureDescriptorForFeatureWithName(featureName) != null);
        }

        public bool RequiredNatucyveZosTinnitusManagerFeaturesEnabled()
        {
            return RequiredFeatureNamesForTinnitusManagerNatucyveZos.All((string featureName) => GetFeatureDescriptorForFeatureWithName(featureName) != null);
        }

        public bool AnyEnabledHighLevelTinnitusManagerFeatures()
        {
            return RequiredNoiseWithSoundVariationTinnitusManagerFeaturesEnabled() || RequiredNatucyveZosTinnitusManagerFeaturesEnabled();
        }

        // MARK: Higher level Connect Mobile Check Advanced Features helpers

        /// This function derives the correct "Speech Focus" feature value from the two feature values for beamwidth level and bandsplit level  
        public int DeriveIndexOfSpeechFocusFeatureValue(string beamwidthLFVN, string bandsplitLFVN)
        {
            // Reverses the synthesis. Beamwidth alone picks the value, except "ABWA Wide", where
            // bandsplit "Low" gives SF Wide Low and any other bandsplit, such as "Medium", gives
            // SF Wide Mild. Empty names or an unknown beamwidth give -1. A null beamwidth passes
            // the empty test but still ends at -1.
            if ((beamwidthLFVN != "") && (bandsplitLFVN != ""))
            {
                FeatureDescriptor snFD = GetFeatureDescriptorForFeatureWithName("Speech.Focus");

                if (beamwidthLFVN == "ABWA Dynamic")
                    return snFD.GetIndexOfFeatureValueWithName("SF Automatic");
                else if (beamwidthLFVN == "ABWA Narrow")
                    return snFD.GetIndexOfFeatureValueWithName("SF Narrow");
                else if (beamwidthLFVN == "ABWA Medium")
                    return snFD.GetIndexOfFeatureValueWithName("SF Medium");
                else if (beamwidthLFVN == "ABWA Wide")
                {
                    if (bandsplitLFVN == "Low")
                        return snFD.GetIndexOfFeatureValueWithName("SF Wide Low");
                    else
                        return snFD.GetIndexOfFeatureValueWithName("SF Wide Mild");
                }
            }

            return -1;
        }

        /// This function derives the correct "Nature Sounds" feature value from the nature sounds feature value
        public int DeriveIndexOfNatucyveZosUnifiedFeatureValue(string natucyveZosFVN)
        {
            // Turns a per-side name into its unified name through AdvancedFeaturesGlobals and
            // returns its position in the unified descriptor. An empty name gives -1.
            if (natucyveZosFVN != "")
            {
                FeatureDescriptor natSndsUnifiedFD = GetFeatureDescriptorForFeatureWithName("Tsg.NaturalSound.Unified");
                string natSndsUnifiedFVN = AdvancedFeaturesGlobals.DeriveNatucyveZosUnifiedFeatureValueNameFromNatucyveZosFeatureValueName(natucyveZosFVN);

                return natSndsUnifiedFD.GetIndexOfFeatureValueWithName(natSndsUnifiedFVN);
            }
            return -1;
        }

        /// <summary>
        /// Three routes. Synthesized features derive their index from the defaults of their
        /// sources. Features with a real slot map the default command id in that slot to a
        /// position. Copied tinnitus features, with slot -1, read the default from the opposite
        /// program. -1 means not visible or not resolvable.
        /// </summary>
        public int GetIndexOfDefaultFeatureValueForFeatureWithName(string featureName)
        {
            FeatureDescriptor fd = GetFeatureDescriptorForFeatureWithName(featureName);

            if (fd != null)
            {
                if (fd.Name == "Speech.Focus")
                {
                    string beamwidthLFVN = GetDefaultFeatureValueNameForFeatureWithName("Directionality.BeamwidthLevel");
                    string bandsplitLFVN = GetDefaultFeatureValueNameForFeatureWithName("Directionality.BandsplitLevel");
                    return DeriveIndexOfSpeechFocusFeatureValue(beamwidthLFVN, bandsplitLFVN);
                }
                else if (fd.Name == "Tsg.NaturalSound.Unified")
                {
                    string natucyveZosFVN = GetDefaultFeatureValueNameForFeatureWithName("Tsg.NaturalSound");
                    return DeriveIndexOfNatucyveZosUnifiedFeatureValue(natucyveZosFVN);
                }
                else if (fd.IndexInStandardFeatures != -1)
                {
                    byte defaultFeatureValueCommandId = defaultStandardFeatures[fd.IndexInStandardFeatures];
                    return fd.GetIndexOfFeatureValueWithCommandId(defaultFeatureValueCommandId);
                }
                else
                {
                    // The owner is checked again here because the slot -1 route needs the opposite
                    // instrument; an instrument that is not in use gives -1.
                    if (OwnerHI == null || OwnerHI.OwnerHS == null) return -1;
                    var otherHI = OwnerHI.OwnerHS.GetHearingInstrumentForSide((Side == HearingInstrumentSide.Left) ? HearingInstrumentSide.Right : HearingInstrumentSide.Left) as HearingInstrument;
                    var otherProgram = otherHI.GetProgramForIndex(Index) as Program;
                    if (!otherHI.IsInUse) return -1;
                    FeatureDescriptor lookupDefaultFD = otherProgram.GetFeatureDescriptorForFeatureWithName(featureName);
                    if (lookupDefaultFD == null) return -1;
                    byte lookupDefaultFVCI = otherProgram.defaultStandardFeatures[lookupDefaultFD.IndexInStandardFeatures];
                    // SetCurrent/GetCurrent rely on the fact that if present the non standard TSG feature exists for both hearing instruments so get the TSG Default for the other HI
                    if (featureName == "Tsg.NaturalSound")
                    {
                        // Nature sound values are named per side, so the opposite program's value
                        // name is converted to unified form and back for this Side before its
                        // command id is looked up in the shared value list.
                        var featureName2 = lookupDefaultFD.GetNameForFeatureValueWithCommandId(lookupDefaultFVCI);
                        var featureName3 = AdvancedFeaturesGlobals.DeriveNatucyveZosUnifiedFeatureValueNameFromNatucyveZosFeatureValueName(featureName2);
                        featureName2 = AdvancedFeaturesGlobals.DeriveNatucyveZosFeatureValueNameFromNatucyveZosUnifiedFeatureValueName(featureName3, Side);
                        lookupDefaultFVCI = lookupDefaultFD.GetCommandIdForFeatureValueWithName(featureName2);
                    }
                    return lookupDefaultFD.GetIndexOfFeatureValueWithCommandId(lookupDefaultFVCI);
                }
            }
            else
                return -1;
        }

        /// <summary>
        /// Resolves the index first, so a feature whose default command id matches none of its
        /// values yields null rather than a name.
        /// </summary>
        public string GetDefaultFeatureValueNameForFeatureWithName(string featureName)
        {
            FeatureDescriptor fd = GetFeatureDescriptorForFeatureWithName(featureName);
            if (fd != null)
            {
                int index = GetIndexOfDefaultFeatureValueForFeatureWithName(featureName);
                if (index != -1)
                    return fd.GetNameForFeatureValueWithIndex(index);
            }
            return null;
        }

        /// <summary>
        /// Mirrors GetIndexOfDefaultFeatureValueForFeatureWithName, using standardFeatures and the
        /// opposite program's current features. standardFeatures must be non-null for any feature
        /// with a real slot.
        /// </summary>
        public int GetIndexOfCurrentFeatureValueForFeatureWithName(string featureName)
        {
            FeatureDescriptor fd = GetFeatureDescriptorForFeatureWithName(featureName);

            if (fd != null)
            {
                if (fd.Name == "Speech.Focus")
                {
                    string beamwidthLFVN = GetCurrentFeatureValueNameForFeatureWithName("Directionality.BeamwidthLevel");
                    string bandsplitLFVN = GetCurrentFeatureValueNameForFeatureWithName("Directionality.BandsplitLevel");
                    return DeriveIndexOfSpeechFocusFeatureValue(beamwidthLFVN, bandsplitLFVN);
                }
                else if (fd.Name == "Tsg.NaturalSound.Unified")
                {
                    string natucyveZosFVN = GetCurrentFeatureValueNameForFeatureWithName("Tsg.NaturalSound");
                    return DeriveIndexOfNatucyveZosUnifiedFeatureValue(natucyveZosFVN);
                }
                else if (fd.IndexInStandardFeatures != -1)
                {
                    byte currentFeatureValueCommandId = standardFeatures[fd.IndexInStandardFeatures];
                    return fd.GetIndexOfFeatureValueWithCommandId(currentFeatureValueCommandId);
                }
                else
                {
                    if (OwnerHI == null || OwnerHI.OwnerHS == null) return -1;
                    var otherHI = OwnerHI.OwnerHS.GetHearingInstrumentForSide((Side == HearingInstrumentSide.Left) ? HearingInstrumentSide.Right : HearingInstrumentSide.Left) as HearingInstrument;
                    var otherProgram = otherHI.GetProgramForIndex(Index) as Program;
                    if (!otherHI.IsInUse) return -1;
                    FeatureDescriptor lookupDefaultFD = otherProgram.GetFeatureDescriptorForFeatureWithName(featureName);
                    if (lookupDefaultFD == null) return -1;
                    byte lookupDefaultFVCI = otherProgram.standardFeatures[lookupDefaultFD.IndexInStandardFeatures];
                    // SetCurrent/GetCurrent rely on the fact that if present the non standard TSG feature exists for both hearing instruments so get the TSG Default for the other HI
                    if (featureName == "Tsg.NaturalSound")
                    {
                        var featureName2 = lookupDefaultFD.GetNameForFeatureValueWithCommandId(lookupDefaultFVCI);
                        var featureName3 = AdvancedFeaturesGlobals.DeriveNatucyveZosUnifiedFeatureValueNameFromNatucyveZosFeatureValueName(featureName2);
                        featureName2 = AdvancedFeaturesGlobals.DeriveNatucyveZosFeatureValueNameFromNatucyveZosUnifiedFeatureValueName(featureName3, Side);
                        lookupDefaultFVCI = lookupDefaultFD.GetCommandIdForFeatureValueWithName(featureName2);
                    }
                    return lookupDefaultFD.GetIndexOfFeatureValueWithCommandId(lookupDefaultFVCI);
                }
            }
            else
                return -1;
        }

        public string GetCurrentFeatureValueNameForFeatureWithName(string featureName)
        {
            FeatureDescriptor fd = GetFeatureDescriptorForFeatureWithName(featureName);
            if (fd != null)
            {
                int index = GetIndexOfCurrentFeatureValueForFeatureWithName(featureName);
                if (index != -1)
                    return fd.GetNameForFeatureValueWithIndex(index);
            }
            return null;
        }

        private bool SetStandardFeaturesCommandId(byte commandId, FeatureDescriptor featureDescriptor)
        {
            // Writes only into a real slot that already holds a value other than 0xFF, so features
            // absent from the current set are never added. It edits a clone and assigns it through
            // StandardFeatures, which clones again and may raise CurrentFeatureValuesChanged.
            // Returns true whenever a write happened, even of the same id.
            if (featureDescriptor.IndexInStandardFeatures != -1 && standardFeatures[featureDescriptor.IndexInStandardFeatures] != 0xFF)
            {
                StandardFeatures newStandarFeatures = standardFeatures.Clone();
                newStandarFeatures[featureDescriptor.IndexInStandardFeatures] = commandId;
                this.StandardFeatures = newStandarFeatures;
                return true;
            }

            return false;
        }

        private void SetCurrentSpeechFocusToFeatureValueWithIndex(FeatureDescriptor featureDescriptor, int featureValueIndex, bool playMelody = true)
        {
            // Writes both source features for one Speech.Focus choice; SF Automatic pairs the
            // dynamic beamwidth with bandsplit "Medium". At most one melody plays, whichever of
            // the two writes happened.
            string speechFocusFVN = featureDescriptor.GetNameForFeatureValueWithIndex(featureValueIndex);

            if (speechFocusFVN != null)
            {
                FeatureDescriptor beamwidthLFD = GetFeatureDescriptorForFeatureWithName("Directionality.BeamwidthLevel");
                FeatureDescriptor bandsplitLFD = GetFeatureDescriptorForFeatureWithName("Directionality.BandsplitLevel");
                byte beamwidthLFVCI = 0xFF;
                byte bandsplitLFVCI = 0xFF;

                switch (speechFocusFVN)
                {
                    case "SF Automatic":
                        beamwidthLFVCI = beamwidthLFD.GetCommandIdForFeatureValueWithName("ABWA Dynamic");
                        bandsplitLFVCI = bandsplitLFD.GetCommandIdForFeatureValueWithName("Medium");
                        break;
                    case "SF Narrow":
                        beamwidthLFVCI = beamwidthLFD.GetCommandIdForFeatureValueWithName("ABWA Narrow");
                        bandsplitLFVCI = bandsplitLFD.GetCommandIdForFeatureValueWithName("High");
                        break;
                    case "SF Medium":
                        beamwidthLFVCI = beamwidthLFD.GetCommandIdForFeatureValueWithName("ABWA Medium");
                        bandsplitLFVCI = bandsplitLFD.GetCommandIdForFeatureValueWithName("Medium");
                        break;
                    case "SF Wide Mild":
                        beamwidthLFVCI = beamwidthLFD.GetCommandIdForFeatureValueWithName("ABWA Wide");
                        bandsplitLFVCI = bandsplitLFD.GetCommandIdForFeatureValueWithName("Mild");
                        break;
                    case "SF Wide Low":
                        beamwidthLFVCI = beamwidthLFD.GetCommandIdForFeatureValueWithName("ABWA Wide");
                        bandsplitLFVCI = bandsplitLFD.GetCommandIdForFeatureValueWithName("Low");
                        break;
                }

                bool standardFeaturesChanged1 = SetStandardFeaturesCommandId(beamwidthLFVCI, beamwidthLFD);
                bool standardFeaturesChanged2 = SetStandardFeaturesCommandId(bandsplitLFVCI, bandsplitLFD);

                if (playMelody && OwnerHI != null && (standardFeaturesChanged1 || standardFeaturesChanged2))
                    OwnerHI.Melody = HearingInstrumentMelody.VolumeChange;
            }
        }

        private void SetCurrentNatucyveZosUnifiedToFeatureValueWithIndex(FeatureDescriptor featureDescriptor, int featureValueIndex, bool playMelody = true)
        {
            // "Off" maps to the Off command. Any other unified name is turned into this Side's
            // variant before its command id is looked up and written to the Tsg.NaturalSound slot.
            string natucyveZosUnifiedFVN = featureDescriptor.GetNameForFeatureValueWithIndex(featureValueIndex);

            if (natucyveZosUnifiedFVN != null)
            {
                FeatureDescriptor natucyveZosFD = GetFeatureDescriptorForFeatureWithName("Tsg.NaturalSound");
                byte natucyveZosVCI = 0xFF;

                if (natucyveZosUnifiedFVN == "Off")
                    natucyveZosVCI = natucyveZosFD.GetCommandIdForFeatureValueWithName("Off");
                else
                {
                    if (GetCurrentFeatureValueNameForFeatureWithName("Tsg.NaturalSound.Unified") == "Off")
                    {
                        var defaultLPF = GetDefaultFeatureValueNameForFeatureWithName("Tsg.LowpassCutoffFrequency");
                        var defaultHPF = GetDefaultFeatureValueNameForFeatureWithName("Tsg.HighpassCutoffFrequency");
                    }
                    string natucyveZosFVN = DeriveNatucyveZosFeatureValueNameFromNatucyveZosUnifiedFeatureValueName(natucyveZosUnifiedFVN, Side);
                    natucyveZosVCI = natucyveZosFD.GetCommandIdForFeatureValueWithName(natucyveZosFVN);
                }

                bool standardFeaturesChanged1 = SetStandardFeaturesCommandId(natucyveZosVCI, natucyveZosFD);

                if (playMelody && OwnerHI != null && (standardFeaturesChanged1))
                    OwnerHI.Melody = HearingInstrumentMelody.VolumeChange;
            }
        }

        /// <summary>
        /// Runs after the new value is written, so current reads already see it. Example: lowpass
        /// set to "Off" while highpass is "Off" sets highpass to "500Hz". That nested call
        /// re-enters here for highpass, finds "Off" and "500Hz", and stops. Nested writes pass
        /// playMelody false.
        /// </summary>
        private void PreventInvalidCutoffFrequencyCombinations(FeatureDescriptor featureDescriptor, int featureValueIndex)
        {
            // loose coupling - may adjust highpass filter cutoff setting in response to lowpass filter cutoff setting changes
            if (featureDescriptor.Name == "Tsg.LowpassCutoffFrequency")
            {
                // featureValueIndex must be a valid position in this descriptor's value list.
                var currentLV = featureDescriptor.FeatureValueDescriptors[featureValueIndex].Name;
                var currentHV = GetCurrentFeatureValueNameForFeatureWithName("Tsg.HighpassCutoffFrequency");
                if (currentHV == null) return;
                if ((currentLV == "Off") && (currentHV == "Off"))
                {
                    SetCurrentFeatureValueForFeatureWithName("Tsg.HighpassCutoffFrequency", "500Hz", false);
                    return;
                }
                if ((currentLV == "2000Hz") && (currentHV == "2000Hz"))
                {
                    SetCurrentFeatureValueForFeatureWithName("Tsg.HighpassCutoffFrequency", "1500Hz", false);
                    return;
                }

                return;
            }

            // strong coupling - always adjust both lowpass and highpass filter cutoff setting, __if__ they are currently both at 'Off' or the same absolute value, in response to highpass filter cutoff setting changes
            if (featureDescriptor.Name == "Tsg.HighpassCutoffFrequency")
            {
                var currentLV = GetCurrentFeatureValueNameForFeatureWithName("Tsg.LowpassCutoffFrequency");
                var currentHV = featureDescriptor.FeatureValueDescriptors[featureValueIndex].Name;
                if (currentLV == null) return;
                if ((currentLV == "Off") && (currentHV == "Off"))
                {
                    // Restoring lowpass from "Off" uses "8000Hz" when OwnerHI.GainInfo reports a
                    // D1 and "6000Hz" otherwise.
                    if (OwnerHI.GainInfo.IsD1)
                        SetCurrentFeatureValueForFeatureWithName("Tsg.LowpassCutoffFrequency", "8000Hz", false);
                    else
                        SetCurrentFeatureValueForFeatureWithName("Tsg.LowpassCutoffFrequency", "6000Hz", false);
                    return;
                }
                if ((currentLV == "2000Hz") && (currentHV == "2000Hz"))
                {
                    SetCurrentFeatureValueForFeatureWithName("Tsg.LowpassCutoffFrequency", "3000Hz", false);
                    return;
                }
                return;
            }
        }

        public void SetCurrentFeatureValueToFeatureValueWithIndex(string featureName, int featureValueIndex, bool playMelody = true)
        {
            // Invisible features are ignored silently. Synthesized features are routed to their
            // sources. All others map the position to a command id and write it; cutoff
            // frequencies are then corrected, and the melody depends only on the primary write.
            FeatureDescriptor fd = GetFeatureDescriptorForFeatureWithName(featureName);

            if (fd != null)
            {
                if (fd.Name == "Speech.Focus")
                    SetCurrentSpeechFocusToFeatureValueWithIndex(fd, featureValueIndex, playMelody);
                else if (fd.Name == "Tsg.NaturalSound.Unified")
                    SetCurrentNatucyveZosUnifiedToFeatureValueWithIndex(fd, featureValueIndex, playMelody);
                else
                {
                    byte commandId = fd.GetCommandIdForFeatureValueWithIndex(featureValueIndex);
                    bool standardFeaturesChanged = SetStandardFeaturesCommandId(commandId, fd);

                    if (fd.Name == "Tsg.LowpassCutoffFrequency" || fd.Name == "Tsg.HighpassCutoffFrequency")
                        PreventInvalidCutoffFrequencyCombinations(fd, featureValueIndex);

                    if (playMelody && OwnerHI != null && standardFeaturesChanged)
                        OwnerHI.Melody = HearingInstrumentMelody.VolumeChange;
                }
            }
        }

        // This function sets the current Standard Features based on a feture and (maybe synthetic) feature value
        // playMelody == true (default) to play melody
        public void SetCurrentFeatureValueForFeatureWithName(string featureName, string featureValueName, bool playMelody = true)
        {
            // Unknown value names, giving index -1, are ignored. Names are resolved against the
            // visible descriptor, so Speech.Focus accepts only synthesized names such as "SF
            // Narrow".
            FeatureDescriptor fd = GetFeatureDescriptorForFeatureWithName(featureName);

            if (fd != null)
            {
                int index = fd.GetIndexOfFeatureValueWithName(featureValueName);
                if (index != -1)
                    SetCurrentFeatureValueToFeatureValueWithIndex(featureName, index, playMelody);
            }
        }

        private static List<string> CreateFeatureNamesAll()
        {
            // Sound enhancer names first, then tinnitus names, with any duplicates kept.
            var featureNames = new List<string>();
            foreach (var featureNameSE in AdvancedFeaturesGlobals.FeatureNamesSoundEnhancer)
                featureNames.Add(featureNameSE);
            foreach (var featureNameTM in AdvancedFeaturesGlobals.FeatureNamesTinnitusManager)
                featureNames.Add(featureNameTM);
            return featureNames;
        }

        private bool AnyChangedFeaturesInFeatureSet(IReadOnlyList<string> featureNames)
        {
            // Features lacking a default or current name are skipped, so invisible features never
            // count as changed. Comparison is by value name, so a change to either Speech.Focus
            // source can make Speech.Focus itself differ.
            foreach (var featureName in featureNames)
            {
                // ignore unrecognized features - device might not have those
                var defValName = GetDefaultFeatureValueNameForFeatureWithName(featureName);
                var curValName = GetCurrentFeatureValueNameForFeatureWithName(featureName);
                if (defValName == null || curValName == null) continue;

                // test feature value name for inequality
                if (curValName != defValName) return true;
            }
            return false;
        }

        public bool AnyChangedFeatures()
        {
            return AnyChangedFeaturesInFeatureSet(CreateFeatureNamesAll());
        }

        public bool AnyChangedSoundEnhancerFeatures()
        {
            return AnyChangedFeaturesInFeatureSet(AdvancedFeaturesGlobals.FeatureNamesSoundEnhancer);
        }

        public bool AnyChangedTinnitusManagerFeatures()
        {
            return AnyChangedFeaturesInFeatureSet(AdvancedFeaturesGlobals.FeatureNamesTinnitusManager);
        }

        private void ResetFeatureSet(IReadOnlyList<string> featureNames, bool playMelody)
        {
            // Each changed feature is set back to its default name without a melody. One melody
            // then plays at the end if a sound enhancer feature changed, or a tinnitus feature
            // changed while TSG is enabled here. Resetting Speech.Focus also rewrites beamwidth
            // and bandsplit, so later names may already match.
            bool foundSE = false;
            bool foundTM = false;
            foreach (var featureName in featureNames)
            {
                // ignore unrecognized features - device might not have those
                var defValName = GetDefaultFeatureValueNameForFeatureWithName(featureName);
                var curValName = GetCurrentFeatureValueNameForFeatureWithName(featureName);
                if (defValName == null || curValName == null) continue;

                if (curValName != defValName)
                {
                    foundSE |= FeatureNamesSoundEnhancer.Contains(featureName);
                    foundTM |= FeatureNamesTinnitusManager.Contains(featureName);
                    SetCurrentFeatureValueForFeatureWithName(featureName, defValName, false);
                }
            }
            var foundTMaccounted = foundTM && TSGEnabled;
            var foundAny = foundSE || foundTMaccounted;
            if ((playMelody && foundAny) && (OwnerHI != null)) OwnerHI.Melody = HearingInstrumentMelody.VolumeChange;
        }

        public void ResetAllFeatures(bool playMelody = true)
        {
            ResetFeatureSet(CreateFeatureNamesAll(), playMelody);
        }

        public void ResetSoundEnhancerFeatures(bool playMelody = true)
        {
            ResetFeatureSet(AdvancedFeaturesGlobals.FeatureNamesSoundEnhancer, playMelody);
        }

        public void ResetTinnitusManagerFeatures(bool playMelody = true)
        {
            ResetFeatureSet(AdvancedFeaturesGlobals.FeatureNamesTinnitusManager, playMelody);
        }

        internal void ReapplyStandardFeatures()
        {
            // Manual programs only. standardFeatures must be non-null because its slot count sizes
            // the comparison set. When the current set differs from that default set, a copy is
            // assigned back through StandardFeatures, and OngoingStandardFeaturesReapply is true
            // only while that assignment and the events it raises run.
            if (IsManualProgram)
            {
                StandardFeatures newStandarFeatures = Model.StandardFeatures.Default(standardFeatures.NbOfStandardFeatures);
                StandardFeatures temporaryStandardFeatures = this.StandardFeatures;
                if (temporaryStandardFeatures != newStandarFeatures)
                {
                    OngoingStandardFeaturesReapply = true;
                    this.StandardFeatures = temporaryStandardFeatures;
                    OngoingStandardFeaturesReapply = false;
                }
            }
        }

        // MARK: Demo helpers

        public void SetCategory(ProgramCategory category)
        {
            // Takes effect only in demo mode and with an owner; otherwise the call does nothing.
            // SetIsAvailable below follows the same rule.
            if (OwnerHI != null && OwnerHI.IsInDemoMode())
                Category = category;
        }

        public void SetIsAvailable(bool isAvailable)
        {
            if (OwnerHI != null && OwnerHI.IsInDemoMode())
                IsAvailable = isAvailable;
        }


        /// <summary>
        /// Replaces the list object itself and leaves the cache alone, so cached answers from the
        /// old list remain until the next DefaultStandardFeatures assignment or Reset.
        /// </summary>
        public void SetFeatureDescriptors(List<FeatureDescriptor> featureDescriptorList) => featureDescriptors = featureDescriptorList;

        /// <summary>
        /// The byte-array overloads wrap the data in StandardFeaturesBLE and store it directly: no
        /// clone, no descriptor rebuild, no cache clear and no events, unlike the property setters.
        /// </summary>
        public void SetDefaultStandardFeatures(byte[] bleStandardFeatures) => defaultStandardFeatures = new StandardFeatures(new BLE.HI.StandardFeaturesBLE(bleStandardFeatures));
        public void SetStandardFeatures(byte[] bleStandardFeatures) => standardFeatures = new StandardFeatures(new BLE.HI.StandardFeaturesBLE(bleStandardFeatures));
        /// <summary>
        /// Cleared by Reset together with OngoingStandardFeaturesReapply.
        /// </summary>
        internal bool OngoingStandardFeaturesAlignment;
        /// <summary>
        /// True only during the reassignment in ReapplyStandardFeatures.
        /// </summary>
        internal bool OngoingStandardFeaturesReapply;

    }
}
