/*
 * Ties a left and a right hearing instrument into one hearing system. At construction it restores
 * each side from persisted JSON settings, or builds demo instruments, and then subscribes to each
 * instrument's and each program's change events. Every change to a persisted property writes that
 * instrument's JSON back through the persistence manager. A transition to Connected decides
 * whether the system is complete, raises configuration or fitting events, and aligns gain info and
 * standard features between the two sides. The last announced configuration is kept so that events
 * fire only on a real change. The constructor blocks on the persistence manager singleton, and
 * OwnerHM must be set before any support check that builds a checker.
 */
using Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Persistence;
using Newtonsoft.Json;
using PropertyUtility = Common.PropertyUtility;
using Nito.AsyncEx;

namespace Model
{
    using BLE.HI;

    /// <summary>
    /// Holds exactly two instruments, hiLeft and hiRight. Both are serialized through their private
    /// fields, while every public view of them is marked JsonIgnore.
    /// </summary>
    public class HearingSystem : NotifyPropertyChangedBase, IHearingSystem
    {
        /// <summary>
        /// Set only by the main constructor. The JSON constructor leaves it null.
        /// </summary>
        private IPersistenceManager persistenceManager;
        /// <summary>
        /// Private, but still serialized because of JsonProperty. The public HILeft and HIRight
        /// views are JsonIgnore, so only these fields carry the instruments in JSON.
        /// </summary>
        [JsonProperty]
        private HearingInstrument hiLeft;
        [JsonProperty]
        private HearingInstrument hiRight;
        /// <summary>
        /// Passed to the demo platform binding and to DemoModeConfiguration when demo instruments
        /// are created and named.
        /// </summary>
        private string demoModeConfigurationJSON = "";
        /// <summary>
        /// The configuration last reported through HearingSystemConfigurationChanged. It is
        /// compared before each raise, so listeners hear only transitions, such as MonauralLeft to
        /// Binaural.
        /// </summary>
        private HearingSystemConfiguration oldHearingSystemConfiguration = HearingSystemConfiguration.None;

        public event HearingSystemConfigurationChanged HearingSystemConfigurationChanged;
        public event HearingSystemFittingChanged HearingSystemFittingChanged;

        #region Consturctor

        /// <summary>
        /// Order matters here. The persistence manager must be in place before
        /// CreateHearingInstrument reads lock-in UUIDs and settings, and handlers are attached only
        /// after both sides exist.
        /// </summary>
        public HearingSystem(bool demoMode, String demoModeConfigurationJSON = "")
        {
            // Blocks the calling thread until the singleton task completes.
            var tPersistenceManager = Singleton.Get<IPersistenceManager>();
            tPersistenceManager.Wait();
            persistenceManager = tPersistenceManager.Result;
            this.demoModeConfigurationJSON = demoModeConfigurationJSON;

            hiLeft = CreateHearingInstrument(HearingInstrumentSide.Left, demoMode);
            hiRight = CreateHearingInstrument(HearingInstrumentSide.Right, demoMode);

            // Each side gets its own program handlers, because ProgramPropertyChanged needs to
            // know which instrument owns the program that raised the event.
            foreach (HearingInstrument hi in HearingInstruments)
            {
                hi.PropertyChanged += HearingInstrumentPropertyChanged;

                hi.ProgramChangeCompleted += OnProgramChangeCompleted;

                foreach (IProgram program in hi.AllPrograms)
                {
                    if (hi.Side == HearingInstrumentSide.Left)
                    {
                        program.PropertyChanged += ProgramPropertyChangedLeft;
                        ((IAdvancedFeatures)program).DefaultFeatureValuesChanged += ProgramFeatureValueChangedLeft;
                        ((IAdvancedFeatures)program).CurrentFeatureValuesChanged += ProgramFeatureValueChangedLeft;
                    }
                    else
                    {
                        program.PropertyChanged += ProgramPropertyChangedRight;
                        ((IAdvancedFeatures)program).DefaultFeatureValuesChanged += ProgramFeatureValueChangedRight;
                        ((IAdvancedFeatures)program).CurrentFeatureValuesChanged += ProgramFeatureValueChangedRight;
                    }
                }
            }

            // Records the starting configuration, so the first connect raises an event only if the
            // configuration differs from the restored one.
            oldHearingSystemConfiguration = GetHearingSystemConfiguration();
        }

        /// <summary>
        /// Used by Json.NET. It sets no persistence manager and attaches no handlers. hiLeft and
        /// hiRight are filled from their JsonProperty fields.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public HearingSystem(int dummy)
        {
        }

        #endregion

        /// <summary>
        /// Must be set before CreateHearingInstrumentChecker runs, which throws otherwise.
        /// CheckHearingSystemConfiguration silently returns while it is null.
        /// </summary>
        [JsonIgnore]
        internal HearingModel OwnerHM { get; set; }
        /// <summary>
        /// Builds a new list on each call, always with two entries, left first.
        /// FirstOrDefault-based lookups therefore prefer the left side when both match.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<IHearingInstrument> HearingInstruments
        {
            get
            {
                var result = new List<IHearingInstrument>();
                result.Add(HILeft);
                result.Add(HIRight);
                return result;
            }
        }
        [JsonIgnore]
        public IHearingInstrument HILeft { get { return hiLeft; } }
        [JsonIgnore]
        public IHearingInstrument HIRight { get { return hiRight; } }

        /// <summary>
        /// True only in a monaural configuration where the single in-use side carries a non-empty
        /// BimodallyPairedDeviceUUID. Binaural and None always give false.
        /// </summary>
        [JsonIgnore]
        public bool HearingSystemConfigurationIsBimodal
        {
            get
            {
                var hsc = GetHearingSystemConfiguration();
                if (hsc == HearingSystemConfiguration.MonauralLeft && !String.IsNullOrEmpty((HILeft as HearingInstrument).BimodallyPairedDeviceUUID))
                    return true;
                else if (hsc == HearingSystemConfiguration.MonauralRight && !String.IsNullOrEmpty((HIRight as HearingInstrument).BimodallyPairedDeviceUUID))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Derived from IsInUse on both sides. For example, left in use and right not gives
        /// MonauralLeft, and neither in use gives None.
        /// </summary>
        public HearingSystemConfiguration GetHearingSystemConfiguration()
        {
            if (HILeft.IsInUse && HIRight.IsInUse)
            {
                return HearingSystemConfiguration.Binaural;
            }
            else if (HILeft.IsInUse)
            {
                return HearingSystemConfiguration.MonauralLeft;
            }
            else if (HIRight.IsInUse)
            {
                return HearingSystemConfiguration.MonauralRight;
            }
            else
            {
                return HearingSystemConfiguration.None;
            }
        }

        /// <summary>
        /// Returns zero to two lock-in UUIDs, left before right. Empty values and the all-F
        /// sentinel UUID are left out, the same values CreateHearingInstrument treats as no
        /// lock-in.
        /// </summary>
        internal List<String> GetHearingSystemConfigurationUUIDs()
        {
            List<String> uuids = new List<string>();
            var uuidLeft = persistenceManager.LockInLeftInstrument();
            if (uuidLeft != "" && uuidLeft != "12345678-1234-1234-1234-FFFFFFFFFFFF")
                uuids.Add(uuidLeft);
            var uuidRight = persistenceManager.LockInRightInstrument();
            if (uuidRight != "" && uuidRight != "12345678-1234-1234-1234-FFFFFFFFFFFF")
                uuids.Add(uuidRight);
            return uuids;
        }

        /// <summary>
        /// Has no effect in demo mode. Otherwise it clears the lock-ins and resets both
        /// instruments, and it raises a None configuration event only if some other configuration
        /// was last reported.
        /// </summary>
        public void ForgetHearingSystemConfiguration()
        {
            if (!IsDemoMode())
            {

                persistenceManager.ClearLockInInstruments();

                foreach (HearingInstrument hearingInstrument in HearingInstruments)
                {
                    hearingInstrument.Reset();
                }

                if (oldHearingSystemConfiguration != HearingSystemConfiguration.None)
                {
                    oldHearingSystemConfiguration = HearingSystemConfiguration.None;
                    HearingSystemConfigurationChanged?.Invoke(HearingSystemConfiguration.None);
                }

            }
        }

        /// <summary>
        /// Any side other than Left yields the right instrument.
        /// </summary>
        public IHearingInstrument GetHearingInstrumentForSide(HearingInstrumentSide side)
        {
            return side == HearingInstrumentSide.Left ? hiLeft : hiRight;
        }

        /// <summary>
        /// Throws ArgumentException unless hiid has exactly 20 bytes. Returns null when neither
        /// instrument's HIID compares equal.
        /// </summary>
        public IHearingInstrument GetHearingInstrumentWithHIID(byte[] hiid)
        {
            if (hiid == null || hiid.Length != 20)
                throw new ArgumentException();
            return HearingInstruments.FirstOrDefault(hi => HearingInstrumentInfo.CompareHIIDs(hi.Info.HIID, hiid));
        }

        /// <summary>
        /// Paired here means any state except NotUsed, so Connecting and Connected instruments
        /// count too.
        /// </summary>
        public bool AnyPairedHearingInstruments() { return HearingInstruments.Any(hi => hi.State != HearingInstrumentState.NotUsed); }
        public bool AnyConnectingHearingInstruments() { return HearingInstruments.Any(hi => hi.State == HearingInstrumentState.Connecting); }
        public bool AnyConnectedHearingInstruments() { return HearingInstruments.Any(hi => hi.State == HearingInstrumentState.Connected); }
        /// <summary>
        /// All is checked over both instruments, including an unused side. That side must also
        /// support charging and report Charging for the result to be true.
        /// </summary>
        public bool IsHIsCharging() { return HearingInstruments.All(hi => hi.BatteryChargingSupported && hi.BatteryChargerState == HIBatteryChargerState.Charging); }

        /// <summary>
        /// A monaural configuration also requires the other side to be NotUsed. For example,
        /// MonauralLeft with left Connected but right in any state other than NotUsed gives false.
        /// </summary>
        public bool HearingSystemFullyConnected()
        {
            var configuration = GetHearingSystemConfiguration();
            if (configuration == HearingSystemConfiguration.None)
                return false;
            else if (configuration == HearingSystemConfiguration.Binaural)
                return HearingInstruments.All(hi => hi.State == HearingInstrumentState.Connected);
            else if (configuration == HearingSystemConfiguration.MonauralLeft)
                return hiLeft.State == HearingInstrumentState.Connected && hiRight.State == HearingInstrumentState.NotUsed;
            else
                return hiLeft.State == HearingInstrumentState.NotUsed && hiRight.State == HearingInstrumentState.Connected;
        }

        /// <summary>
        /// Returns the left instrument when both sides are paired, and null when neither is.
        /// </summary>
        public IHearingInstrument GetPairedHearingInstrument() { return HearingInstruments.FirstOrDefault(hi => hi.State != HearingInstrumentState.NotUsed); }
        public IReadOnlyList<IHearingInstrument> GetPairedHearingInstruments()
        {
            IEnumerable<IHearingInstrument> query = from hearingInstrument in HearingInstruments
                                                    where hearingInstrument.State != HearingInstrumentState.NotUsed
                                                    select hearingInstrument;
            return query.ToList();
        }
        public IHearingInstrument GetConnectedHearingInstrument() { return HearingInstruments.FirstOrDefault(hi => hi.State == HearingInstrumentState.Connected); }
        public IReadOnlyList<IHearingInstrument> GetConnectedHearingInstruments()
        {
            IEnumerable<IHearingInstrument> query = from hearingInstrument in HearingInstruments
                                                    where hearingInstrument.State == HearingInstrumentState.Connected
                                                    select hearingInstrument;
            return query.ToList();
        }

        /// <summary>
        /// With both sides connected, returns the side opposite lastConnectedSide. If right
        /// connected last, left is returned. Otherwise the higher HearingInstrumentState value
        /// wins, which relies on the enum's declaration order, and a tie picks left.
        /// </summary>
        public IHearingInstrument GetHearingInstrumentWithBestAvailableState()
        {
            if (hiLeft.State == HearingInstrumentState.Connected && hiRight.State == HearingInstrumentState.Connected)
                return lastConnectedSide == HearingInstrumentSide.Right ? hiLeft : hiRight;
            else
                return hiRight.State > hiLeft.State ? hiRight : hiLeft;
        }

        /// <summary>
        /// ORs one flag per instrument, unused sides included. One rechargeable and one
        /// non-rechargeable instrument give both flags set.
        /// </summary>
        public HearingSystemBatterySetup GetHearingSystemBatterySetup()
        {
            var result = HearingSystemBatterySetup.NoBatteries;

            foreach (HearingInstrument hearingInstrument in HearingInstruments)
            {
                if (hearingInstrument.BatteryChargingSupported)
                    result |= HearingSystemBatterySetup.RechargeableOnly;
                else
                    result |= HearingSystemBatterySetup.NonRechargeableOnly;
            }

            return result;
        }

        public bool AnyConnectedDevices()
        {
            return HearingInstruments.Any(hi => hi.IsDeviceConnected);
        }

        /// <summary>
        /// True when nothing is paired, when a paired side is not yet Connected, or when a
        /// connected side has a device that is not connected.
        /// </summary>
        public bool AnyConnectivityIssues()
        {
            return !AnyPairedHearingInstruments() || HearingInstruments.Any(hi => hi.State != HearingInstrumentState.NotUsed && hi.State != HearingInstrumentState.Connected) ||
                HearingInstruments.Any(hi => hi.State == HearingInstrumentState.Connected && hi.HasDevice && !hi.IsDeviceConnected);
        }

        /// <summary>
        /// Only connected instruments whose BatteryLevel is exactly 1 count.
        /// </summary>
        public bool AnyEmptyBatteries()
        {
            return HearingInstruments.Any(hi => hi.State == HearingInstrumentState.Connected && hi.BatteryLevel == 1);
        }

        /// <summary>
        /// Looks only at connected instruments. The null check guards the lambda against null
        /// entries.
        /// </summary>
        public bool AnyLowBatteries()
        {
            return GetConnectedHearingInstruments().Any(x => x != null && x.IsBatteryLevelLow);
        }

        public void SetSelectedProgramIndex(ProgramIndex programIndex, bool forceProgramChange = false)
        {
            // Each instrument is handled on its own, so with forceProgramChange false one side on
            // an automatic program can stay there while the other switches.
            foreach (IHearingInstrument hi in HearingInstruments)
            {
                // Automatic programs can only be selected by the platform.
                if (!hi.GetSelectedProgram().IsAutoProgram || forceProgramChange)
                    hi.SelectedProgramIndex = programIndex;
            }
        }

        /// <summary>
        /// Does nothing unless the system is fully connected, so a name is never written to just
        /// one side of a partly connected binaural system.
        /// </summary>
        public void SetProgramName(string programName, ProgramIndex programIndex)
        {
            if (HearingSystemFullyConnected())
            {
                foreach (IHearingInstrument hearingInstrument in GetConnectedHearingInstruments())
                {
                    hearingInstrument.GetProgramForIndex(programIndex).Name = programName;
                }
            }
        }

        /// <summary>
        /// Compares the two GainInfo values with !=, so what counts as misaligned depends on
        /// GainInfo's equality operators.
        /// </summary>
        public bool IsGainInfoMisaligned()
        {
            return GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural && HearingSystemFullyConnected() &&
                hiLeft.GainInfo != hiRight.GainInfo;
        }

        /// <summary>
        /// Create aligned gain info from left and right gain info
        /// </summary>
        /// <param name="gainInfoLeft"></param>
        /// <param name="gainInfoRight"></param>
        /// <returns></returns>
        private DataPair<GainInfo> CreateAlignedGainInfo(GainInfo gainInfoLeft, GainInfo gainInfoRight)
        {
            // Both halves start as clones of the left gain info. Any field not aligned below, such
            // as Middle when one side lacks support, ends up with the left value on both sides.
            var result = new DataPair<GainInfo>(gainInfoLeft.Clone(), gainInfoLeft.Clone());

            // Bass and Treble always take the lower of the two values. For example, left 4 and
            // right 2 make both 2.
            result.Right.Bass = result.Left.Bass = Math.Min(gainInfoLeft.Bass, gainInfoRight.Bass);

            if (gainInfoLeft.MiddleSupported && gainInfoRight.MiddleSupported)
            {
                result.Right.Middle = result.Left.Middle = Math.Min(gainInfoLeft.Middle, gainInfoRight.Middle);
            }

            result.Right.Treble = result.Left.Treble = Math.Min(gainInfoLeft.Treble, gainInfoRight.Treble);

            if (gainInfoLeft.CutoffFrequencySelectorSupported && gainInfoRight.CutoffFrequencySelectorSupported)
            {
                // Left's selector is replaced by right's only when left holds Freq1500Hz. Both
                // sides then take the resulting value, so left 1500 Hz and right X give X on both,
                // while any other left value is kept on both.
                if (gainInfoLeft.CutoffFrequencySelector == GainInfo.CutoffFrequencySelectorType.Freq1500Hz)
                    result.Left.CutoffFrequencySelector = gainInfoRight.CutoffFrequencySelector;
                result.Right.CutoffFrequencySelector = result.Left.CutoffFrequencySelector;
            }

            if (gainInfoLeft.CrossoverFrequencySelectorsSupported && gainInfoRight.CrossoverFrequencySelectorsSupported)
            {
                // The low and high crossover selectors follow the same rule as the cutoff. Right's
                // value is used only when left holds the listed frequency, and both sides then
                // share the result.
                if (gainInfoLeft.CrossoverFrequencyLowSelector == GainInfo.CrossoverFrequencySelectorType.Freq1000Hz)
                    result.Left.CrossoverFrequencyLowSelector = gainInfoRight.CrossoverFrequencyLowSelector;
                result.Right.CrossoverFrequencyLowSelector = result.Left.CrossoverFrequencyLowSelector;

                if (gainInfoLeft.CrossoverFrequencyHighSelector == GainInfo.CrossoverFrequencySelectorType.Freq3000Hz)
                    result.Left.CrossoverFrequencyHighSelector = gainInfoRight.CrossoverFrequencyHighSelector;
                result.Right.CrossoverFrequencyHighSelector = result.Left.CrossoverFrequencyHighSelector;
            }

            if (gainInfoLeft.GainHandlesSupported && gainInfoRight.GainHandlesSupported)
            {
                // Only the first min(count) handles are aligned. A left handle equal to
                // GainHandle.Default() takes right's handle, and right copies left's final handle
                // at each index.
                for (int i = 0; i < Math.Min(gainInfoLeft.GainHandles.Count, gainInfoRight.GainHandles.Count); i++)
                {
                    if (gainInfoLeft.GainHandles[i] == GainHandle.Default())
                        result.Left.SetGainHandle(i, gainInfoRight.GainHandles[i]);
                    result.Right.SetGainHandle(i, result.Left.GainHandles[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Align gain info between hearing instruments if misaligned
        /// </summary>
        public void AlignGainInfo()
        {
            // Does nothing when the system is not binaural and fully connected, or when the two
            // gain infos already compare equal. Otherwise it writes the merged values to both
            // sides.
            if (IsGainInfoMisaligned())
            {
                var gainInfos = CreateAlignedGainInfo(hiLeft.GainInfo, hiRight.GainInfo);
                hiLeft.GainInfo = gainInfos.Left;
                hiRight.GainInfo = gainInfos.Right;
            }
        }

        /// <summary>
        /// Idle is never sent. With limitToOneSide the melody goes only to the first connected
        /// instrument, which is left when both are connected.
        /// </summary>
        public void PlayMelody(HearingInstrumentMelody melody, bool limitToOneSide)
        {
            if (melody == HearingInstrumentMelody.Idle)
                return;
            foreach (IHearingInstrument hearingInstrument in GetConnectedHearingInstruments())
            {
                hearingInstrument.Melody = melody;
                if (limitToOneSide)
                    return;
            }
        }

        #region Private Helpers

        /// <summary>
        /// Creates a new checker on each call, blocking until the factory task completes.
        /// </summary>
        private HearingInstrumentCheckerBase CreateHearingInstrumentChecker()
        {
            if (OwnerHM == null)
                throw new InvalidOperationException("Owner hearing model must be set during initialisation of hearing system");

            var tInstance = OwnerHM.HearingInstrumentCheckerFactory.CreateInstance();
            tInstance.Wait();
            var hic = tInstance.Result;
            return hic;
        }

        /// <summary>
        /// False when no side is in use. Otherwise every paired instrument must pass its own
        /// checker, and the first one that fails ends the loop with false.
        /// </summary>
        internal bool IsSoundEnhancerSupported()
        {
            if (GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
                return false;

            foreach (var hearingInstrument in GetPairedHearingInstruments())
            {
                var hic = CreateHearingInstrumentChecker();
                hic.HearingInstrumentInfo = hearingInstrument.Info;
                if (!hic.IsSoundEnhancerSupported())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same rule as the sound enhancer check, applied to the tinnitus manager
        /// capability.
        /// </summary>
        internal bool IsTinnitusManagerSupported()
        {
            if (GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
                return false;

            foreach (var hearingInstrument in GetPairedHearingInstruments())
            {
                var hic = CreateHearingInstrumentChecker();
                hic.HearingInstrumentInfo = hearingInstrument.Info;
                if (!hic.IsTinnitusManagerSupported())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reports whether the two sides' default values differ for one feature of one program. It
        /// only ever returns true in a binaural configuration with all four feature arrays present.
        /// </summary>
        internal bool DifferentDefaultFeatureValuesForFeature(ProgramIndex programIndex, String featureName)
        {            
            if (GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural)
            {
                var programl = (Program)hiLeft.GetProgramForIndex(programIndex);
                var programr = (Program)hiRight.GetProgramForIndex(programIndex);
                var programdfsl = programl.DefaultStandardFeatures;
                var programdfsr = programr.DefaultStandardFeatures;
                var programfsl = programl.StandardFeatures;
                var programfsr = programr.StandardFeatures;

                if (programdfsl != null && programdfsr != null && programfsl != null && programfsr != null)
                {
                    // The unified feature name is looked up under its non-unified name.
                    if (featureName == "Tsg.NaturalSound.Unified")
                        featureName = "Tsg.NaturalSound";
                    var fl = programl.LookupFeatureDescriptor(featureName);
                    var fr = programr.LookupFeatureDescriptor(featureName);
                    if (fl == null && fr == null)
                        return false;
                    // A sound enhancer feature present on one side only counts as different, while
                    // any other feature on one side only, tinnitus manager ones included, does not.
                    if (AdvancedFeaturesGlobals.FeatureNamesSoundEnhancer.Contains(featureName) && (fl == null || fr == null))
                        return true;
                    // From here on both descriptors exist. Each side is indexed with its own
                    // IndexInStandardFeatures, because the position can differ between sides.
                    if (fl == null || fr == null)
                        return false;

                    var dfvl = programdfsl[fl.IndexInStandardFeatures];
                    var dfvr = programdfsr[fr.IndexInStandardFeatures];
                    var fvl = programfsl[fl.IndexInStandardFeatures];
                    var fvr = programfsr[fr.IndexInStandardFeatures];

                    // A value of 255 in any of the four slots, current values included, skips the
                    // comparison and leads to false.
                    if (dfvl != 255 && dfvr != 255 && fvl != 255 && fvr != 255)
                    { 
                        // For this feature, the default command ids are mapped to names and then
                        // to unified names. Two different ids that derive the same unified name
                        // count as equal.
                        if (featureName == "Tsg.NaturalSound")
                        {
                            String defaultFeatureValueNameL = fl.GetNameForFeatureValueWithCommandId(dfvl);
                            String defaultFeatureValueNameR = fr.GetNameForFeatureValueWithCommandId(dfvr);

                            String defaultFeatureValueNameUnifiedL = AdvancedFeaturesGlobals.DeriveNatucyveZosUnifiedFeatureValueNameFromNatucyveZosFeatureValueName(defaultFeatureValueNameL);
                            String defaultFeatureValueNameUnifiedR = AdvancedFeaturesGlobals.DeriveNatucyveZosUnifiedFeatureValueNameFromNatucyveZosFeatureValueName(defaultFeatureValueNameR);
                            
                            if (defaultFeatureValueNameUnifiedL != defaultFeatureValueNameUnifiedR)
                                return true;
                        }
                        else
                        {
                            // Every other feature compares raw default command ids. Current values
                            // only take part in the 255 check above.
                            if (dfvl != dfvr)
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// This predicate, like the ones below, is tested only on fitted standard-features programs
        /// of paired instruments, through AnyStdFeaturesPrograms.
        /// </summary>
        public bool AnyEnabledFeaturesForStdFeaturesPrograms()
        {
            return AnyStdFeaturesPrograms(p => p.AnyEnabledFeatures());
        }

        public bool AnyEnabledSoundEnhancerFeaturesForStdFeaturesPrograms()
        {
            return AnyStdFeaturesPrograms(p => p.AnyEnabledSoundEnhancerFeatures());
        }

        public bool AnyEnabledHighLevelSoundEnhancerFeaturesForStdFeaturesPrograms()
        {
            return AnyStdFeaturesPrograms(p => p.AnyEnabledHighLevelSoundEnhancerFeatures());
        }

        public bool AnyEnabledTinnitusManagerFeaturesForStdFeaturesPrograms()
        {
            return AnyStdFeaturesPrograms(p => p.AnyEnabledTinnitusManagerFeatures());
        }

        public bool AnyEnabledHighLevelTinnitusManagerFeaturesForStdFeaturesPrograms()
        {
            return AnyStdFeaturesPrograms(p => p.AnyEnabledHighLevelTinnitusManagerFeatures());
        }

        /// <summary>
        /// Counts a feature as enabled when a program returns a descriptor for its name.
        /// </summary>
        public bool IsFeatureEnabledForAnyStdFeaturesPrograms(string featureName)
        {
            return AnyStdFeaturesPrograms(p => p.GetFeatureDescriptorForFeatureWithName(featureName) != null);
        }

        /// <summary>
        /// Expects at least 11 entries in both lists. A name from the demo program-name delegate,
        /// when one is registered and returns non-null, takes priority over names[i].
        /// </summary>
        private void ApplyProgramNames(IReadOnlyList<IProgram> programs, IList<String> names)
        {
            for (var i = 0; i < 11; i++)
            {
                var program = programs[i];

                string programName = null;
                if (HearingModel.GetDemoModeProgramNameDeleg() != null)
                    programName = (HearingModel.GetDemoModeProgramNameDeleg())((int)program.UnifiedEnvironmentId, program.AccessoryType);
                program.Name = programName ?? names[i];
            }
        }

        /// <summary>
        /// Chooses the UUID, tries to restore the instrument from its settings JSON, and falls back
        /// to a fresh instrument. Demo mode then forces a connected state and demo program names on
        /// whichever instrument results.
        /// </summary>
        private HearingInstrument CreateHearingInstrument(HearingInstrumentSide side, bool demoMode)
        {
            HearingInstrument hearingInstrument = null;
            string UUID;
            if (demoMode)
            {
                UUID = side == HearingInstrumentSide.Left ? "12345678-1234-1234-1234-000000000000" : "12345678-1234-1234-1234-111111111111";
            }
            else
            {
                UUID = side == HearingInstrumentSide.Left ? persistenceManager.LockInLeftInstrument() : persistenceManager.LockInRightInstrument();
            }

            // An empty UUID or the all-F sentinel means there is no locked-in instrument, so
            // nothing is restored.
            if (!String.IsNullOrEmpty(UUID) && UUID != "12345678-1234-1234-1234-FFFFFFFFFFFF")
            {
                String settings = persistenceManager.GetUserSettingAsString(HearingModel.HearingInstrumentSettingName(UUID));
                if (!String.IsNullOrEmpty(settings))
                {
                    // Any exception during deserialization or the sanity check is swallowed, and
                    // hearingInstrument stays null or is reset, so a fresh instrument is built
                    // below.
                    try
                    {
                        hearingInstrument = JsonConvert.DeserializeObject<HearingInstrument>(settings);
                        if (!demoMode) this.Log($"{settings}");
                        // OwnerHS is set before SanityCheck runs on the restored instrument.
                        hearingInstrument.OwnerHS = this;
                        // A restored instrument that passes SanityCheck starts as Paired, not
                        // Connected. One that fails is dropped.
                        if (hearingInstrument.SanityCheck())
                            hearingInstrument.State = HearingInstrumentState.Paired;
                        else
                        {
                            hearingInstrument = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (hearingInstrument == null)
            {
                // A fresh demo instrument is attached through the demo binding synchronously and
                // gets the fixed demo UUID for its side, which is what IsDemoMode later checks.
                hearingInstrument = new HearingInstrument(side) { OwnerHS = this };
                if (demoMode)
                {
                    HIPlatformBindingDemo hipb = new HIPlatformBindingDemo(demoModeConfigurationJSON);
                    var tJob = hipb.AttachHearingInstrumentToHIPlatform(hearingInstrument, null, false, null, null,null);
                    tJob.Wait();
                    hearingInstrument.UUID = side == HearingInstrumentSide.Left ? "12345678-1234-1234-1234-000000000000" : "12345678-1234-1234-1234-111111111111";
                }
            }

            // Applied whether the instrument was restored or newly built, so demo instruments
            // always start Connected with these fixed readings and default gain info.
            if (demoMode)
            {
                hearingInstrument.State = HearingInstrumentState.Connected;
                hearingInstrument.SetRSSI(-32);
                hearingInstrument.BatteryLevel = 10;
                hearingInstrument.BatteryChargerState = HIBatteryChargerState.NotCharging;
                hearingInstrument.MixInState = HIMixInState.NoMixIn;
                hearingInstrument.IsStreamingAudio = false;
                if (hearingInstrument.GetSelectedProgram().IsStreamingProgram)
                    hearingInstrument.IsDeviceConnected = true;

                // Set up default gain info.
                hearingInstrument.GainInfo = GainInfo.Default(hearingInstrument.Info);
            }

            if (demoMode)
            {
                // Program names come from the demo configuration's program descriptors, in order.
                // ApplyProgramNames needs 11 of them unless the delegate supplies every name.
                DemoModeConfiguration dmc = DemoModeConfiguration.LoadDemoModeConfiguration(demoModeConfigurationJSON);
                var programNames = (from p in dmc.DemoHearingInstrumentDescriptor.DemoProgramDescriptors
                                    select p.Name).ToList();
               
                ApplyProgramNames(hearingInstrument.AllPrograms, programNames);
            }
            return hearingInstrument;
        }

        /// <summary>
        /// True only when both sides carry their fixed demo UUIDs.
        /// </summary>
        private bool IsDemoMode()
        {
            return hiLeft.UUID == "12345678-1234-1234-1234-000000000000" && hiRight.UUID == "12345678-1234-1234-1234-111111111111";
        }

        /// <summary>
        /// Persists the owning instrument after a change to a serialized property. Property keys
        /// that reflection cannot find, or that are JsonIgnore, are cached so later events skip the
        /// reflection lookup.
        /// </summary>
        private void HandlePropertyChanged(IHearingInstrument hearingInstrument, object sender, PropertyChangedEventArgs e)
        {
            if (ignoredPropertiesCache.Contains(sender.GetType() + e.PropertyName))
                return;

            // null means that we can not find the property by reflection so ignore it completely.
            PropertyInfo pi = sender.GetType().GetRuntimeProperty(e.PropertyName);
            // IsBatchUpdating is let through despite any JsonIgnore. When a batch ends and the
            // flag turns false, that event triggers the one save skipped during the batch.
            if (pi != null && (e.PropertyName == "IsBatchUpdating" || pi.GetCustomAttribute(typeof(JsonIgnoreAttribute)) == null))
            {
                if (!hearingInstrument.IsBatchUpdating)
                {
                    string settings = JsonConvert.SerializeObject(hearingInstrument);
                    this.Log(settings);
                    persistenceManager.SetUserSetting(HearingModel.HearingInstrumentSettingName(hearingInstrument.UUID), settings);
                }
            }
            else
                ignoredPropertiesCache.Add(sender.GetType() + e.PropertyName);
        }

        /// <summary>
        /// Limits the debug log in CheckHearingSystemConfiguration to one warning per
        /// configuration. It is cleared when a new configuration is reported on connect.
        /// </summary>
        private bool warningIssuedForHearingSystemConfiguration = false;

        /// <summary>
        /// Runs only with an owner model and the debug-mode setting on, and stops after the first
        /// warning. A last fitted id of 0 is checked first, then binaural mismatches in last fitted
        /// id and then in manual program count.
        /// </summary>
        private void CheckHearingSystemConfiguration()
        {
            if (OwnerHM == null)
                return;

            if (!persistenceManager.GetUserSettingAsBool("settings.debug.mode"))
                return;

            if (warningIssuedForHearingSystemConfiguration)
                return;

            if (GetPairedHearingInstruments().Any(hi => hi.LastFittedId == 0))
            {
                OwnerHM.LogMessage("Suspicious Hearing System",
                    "Hearing instrument with last fitted id 0 found in current hearing system configuration");
                warningIssuedForHearingSystemConfiguration = true;
            }
            else if (GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural)
            {
                if (hiLeft.LastFittedId != hiRight.LastFittedId)
                {
                    OwnerHM.LogMessage("Suspicious Hearing System",
                        "Hearing instruments with different last fitted ids found in current binaural hearing system configuration");
                    warningIssuedForHearingSystemConfiguration = true;
                }
                else if (hiLeft.NbOfFittedManualPrograms != hiRight.NbOfFittedManualPrograms)
                {
                    OwnerHM.LogMessage("Suspicious Hearing System",
                        "Hearing instruments with different number of fitted programs found in current binaural hearing system configuration");
                    warningIssuedForHearingSystemConfiguration = true;
                }
            }
        }

        /// <summary>
        /// Keys are the sender's type name joined with the property name, for example a type name
        /// followed directly by IsStreamingAudio.
        /// </summary>
        HashSet<String> ignoredPropertiesCache = new HashSet<String>();

        /// <summary>
        /// Starts as Right, so if both sides are connected before either connect event updates it,
        /// GetHearingSystemConfiguration's best-state pick returns left.
        /// </summary>
        HearingInstrumentSide lastConnectedSide = HearingInstrumentSide.Right;

        /// <summary>
        /// Only changes to State get special handling. Every event, State or not, is then passed to
        /// HandlePropertyChanged for persistence.
        /// </summary>
        private void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            HearingInstrument hearingInstrument = sender as HearingInstrument;

            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hearingInstrument.State))
            {
                if (hearingInstrument.State == HearingInstrumentState.Connected)
                {
                    lastConnectedSide = hearingInstrument.Side;
                }

                // In demo mode any State change may report a new configuration, with no
                // completeness check.
                if (IsDemoMode())
                {
                    var newHearingSystemConfiguration = GetHearingSystemConfiguration();
                    if (oldHearingSystemConfiguration != newHearingSystemConfiguration)
                    {
                        oldHearingSystemConfiguration = newHearingSystemConfiguration;
                        HearingSystemConfigurationChanged?.Invoke(newHearingSystemConfiguration);
                    }
                }
                var lockedInHIUUID = hearingInstrument.Side == HearingInstrumentSide.Left ? persistenceManager.LockInLeftInstrument() : persistenceManager.LockInRightInstrument();
                // A side that starts connecting with a UUID different from its lock-in is a new
                // instrument. An opposite side still only Paired is reset, and the configuration
                // falls back to None.
                if (!IsDemoMode() && hearingInstrument.State == HearingInstrumentState.Connecting && hearingInstrument.UUID != lockedInHIUUID)
                {
                    // The hearing instrument is currently connecting. If the other side instrument has state paired then this is a reset.
                    var oppositeHI = hearingInstrument.Side == HearingInstrumentSide.Left ? hiRight : hiLeft;
                    if (oppositeHI.State == HearingInstrumentState.Paired)
                        oppositeHI.Reset();
                    if (oldHearingSystemConfiguration != HearingSystemConfiguration.None)
                    {
                        oldHearingSystemConfiguration = HearingSystemConfiguration.None;
                        HearingSystemConfigurationChanged?.Invoke(HearingSystemConfiguration.None);
                    }
                }

                if (!IsDemoMode() && hearingInstrument.State == HearingInstrumentState.Connected)
                {
                    // first check if this HI is a bimodal one!!
                    var all_connected_Hearing_instrumernts = GetConnectedHearingInstruments();
                    // A non-empty OtherId means the system is complete only when exactly two
                    // connected instruments both have non-empty OtherIds. An empty OtherId means
                    // complete only when exactly one is connected. For example, the first of two
                    // linked sides connecting gives a count of 1, so it is incomplete.
                    var hearingSystemComplete = true;

                    if (hearingInstrument.Info.OtherId != "")
                    {
                        //bimodal
                        hearingSystemComplete &= all_connected_Hearing_instrumernts.Count == 2 &&
                        !all_connected_Hearing_instrumernts.Any(hi => hi.Info.OtherId == "");
                    }
                    else
                    {
                        hearingSystemComplete &= all_connected_Hearing_instrumernts.Count == 1;
                    }


                    if (hearingSystemComplete)
                    {
                        // Check configuration.
                        var newHearingSystemConfiguration = GetHearingSystemConfiguration();
                        // A changed configuration raises only the configuration event.
                        // FittingChanged is cleared on the connected sides, so connecting does not
                        // also raise a fitting event.
                        if (oldHearingSystemConfiguration != newHearingSystemConfiguration)
                        {
                            oldHearingSystemConfiguration = newHearingSystemConfiguration;
                            warningIssuedForHearingSystemConfiguration = false;
                            HearingSystemConfigurationChanged?.Invoke(newHearingSystemConfiguration);
                            // Do not trigger HearingSystemFittingChanged at connect.
                            foreach (HearingInstrument hi in GetConnectedHearingInstruments())
                            {
                                // These flags are cleared here only after the configuration event
                                // has been raised.
                                hi.FittingChanged = false;
                            }
                        }
                        else
                        {
                            // Check fitting.
                            bool changed = false;
                            // With an unchanged configuration, any connected side flagged
                            // FittingChanged leads to a single HearingSystemFittingChanged, and
                            // every such flag is cleared.
                            foreach (HearingInstrument hi in GetConnectedHearingInstruments())
                            {
                                if (hi.FittingChanged)
                                {
                                    changed = true;
                                    hi.FittingChanged = false;
                                }
                            }
                            if (changed && HearingSystemFittingChanged != null)
                                HearingSystemFittingChanged();
                        }
                    }

                    // Runs on every connect, complete or not. Both alignment methods check for a
                    // fully connected binaural system themselves.
                    CheckGainInfoAlignment();
                    CheckStandardFeaturesAlignment();

                    // Check hearing system configuration and log any anomalies.
                    if (hearingSystemComplete)
                        CheckHearingSystemConfiguration();

                    // For instruments whose info reports IsP5, the selected program's standard
                    // features are applied again after connecting.
                    if (hearingInstrument.Info.IsP5)
                    {
                        Program p = (Program) hearingInstrument.GetSelectedProgram();
                        p.ReapplyStandardFeatures();
                    }
                }
            }


            // Persistence runs after the state handling above, so any changes made during that
            // handling have already been made when the instrument is serialized.
            HandlePropertyChanged(hearingInstrument, sender, e);
        }

        /// <summary>
        /// Runs the alignment only after neither side has a program change still in progress, so
        /// both sides are compared on their new programs.
        /// </summary>
        private void OnProgramChangeCompleted()
        {
            if (!hiLeft.OngoingProgramChange && !hiRight.OngoingProgramChange)
            {
                CheckGainInfoAlignment();
                CheckStandardFeaturesAlignment();

                foreach (IHearingInstrument hi in GetConnectedHearingInstruments())
                {
                    if (hi.Info.IsP5)
                    {
                        Program p = (Program)hi.GetSelectedProgram();
                        p.ReapplyStandardFeatures();
                    }
                }


            }
        }

        /// <summary>
        /// Re-entrancy guard. Setting the other side's program flag raises this handler again for
        /// that side, and the guard stops it from echoing back.
        /// </summary>
        bool aligningIsAutoDAIManualProgram = false;
        private void ProgramPropertyChanged(HearingInstrument hearingInstrument, object sender, PropertyChangedEventArgs e)
        {
            Program program = sender as Program;
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => program.IsAutoDAIManualProgram))
            {
                // Propagation needs an instrument that is not in demo mode, is connecting or
                // connected, has FittingChanged set, and has a program that just became an AutoDAI
                // manual program.
                if (!IsDemoMode() &&
                    (hearingInstrument.State == HearingInstrumentState.Connecting ||
                    hearingInstrument.State == HearingInstrumentState.Connected) &&
                    hearingInstrument.FittingChanged && program.IsAutoDAIManualProgram &&
                    !aligningIsAutoDAIManualProgram)
                {
                    HearingInstrument other = hearingInstrument.Side == HearingInstrumentSide.Left ? hiRight : hiLeft;
                    if (other.State != HearingInstrumentState.NotUsed)
                    {
                        Program otherProgram = other.AllPrograms[(int)program.Index] as Program;
                        // Only a fitted program with UnifiedEnvironmentId 9 is mirrored. The other
                        // side's matching program is only ever set to true here, never cleared.
                        if (program.IsFitted && program.UnifiedEnvironmentId == 9)
                        {
                            aligningIsAutoDAIManualProgram = true;
                            if (!otherProgram.IsAutoDAIManualProgram)
                            {
                                otherProgram.IsAutoDAIManualProgram = true;
                                // The other side's FittingChanged is cleared only when this side
                                // is already Connected, matching the single fitting event raised
                                // below.
                                if (hearingInstrument.State == HearingInstrumentState.Connected)
                                    other.FittingChanged = false;
                            }
                            aligningIsAutoDAIManualProgram = false;
                        }
                    }
                    // While still Connecting, FittingChanged stays set, so the connect handler can
                    // report the fitting later.
                    if (hearingInstrument.State == HearingInstrumentState.Connected)
                    {
                        hearingInstrument.FittingChanged = false;
                        if (HearingSystemFittingChanged != null)
                            HearingSystemFittingChanged();
                    }
                }
            }
            HandlePropertyChanged(hearingInstrument, sender, e);
        }

        /// <summary>
        /// These left and right wrappers bind each program event to its owning instrument, because
        /// a program's event carries no side.
        /// </summary>
        private void ProgramPropertyChangedLeft(object sender, PropertyChangedEventArgs e)
        {
            ProgramPropertyChanged(hiLeft, sender, e);
        }

        private void ProgramPropertyChangedRight(object sender, PropertyChangedEventArgs e)
        {
            ProgramPropertyChanged(hiRight, sender, e);
        }

        /// <summary>
        /// Feature value changes are saved at once. Unlike HandlePropertyChanged, there is no
        /// batch-updating check here.
        /// </summary>
        private void ProgramFeatureValueChanged(IHearingInstrument hearingInstrument)
        {
            string settings = JsonConvert.SerializeObject(hearingInstrument);
            persistenceManager.SetUserSetting(HearingModel.HearingInstrumentSettingName(hearingInstrument.UUID), settings);
        }

        /// <summary>
        /// Left and right wrappers for the feature-value events, which pass no sender.
        /// </summary>
        private void ProgramFeatureValueChangedLeft()
        {
            ProgramFeatureValueChanged(hiLeft);
        }

        private void ProgramFeatureValueChangedRight()
        {
            ProgramFeatureValueChanged(hiRight);
        }

        /// <summary>
        /// Runs only for a binaural, fully connected system with both sides on the same program.
        /// The default used for both sides is built from the left instrument's info.
        /// </summary>
        private void CheckGainInfoAlignment()
        {
            if (!IsDemoMode())
            {
                if (GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural && HearingSystemFullyConnected() &&
                    hiLeft.SelectedProgramIndex == hiRight.SelectedProgramIndex)
                {
                    var gainInfoLeft = hiLeft.GainInfo;
                    var gainInfoRight = hiRight.GainInfo;
                    var defaultGainInfo = GainInfo.Default(hiLeft.Info);

                    // If exactly one side still holds the default, it takes the other side's gain
                    // info. If neither does and they differ, both get the merged result. If both
                    // are default, nothing changes.
                    if (gainInfoLeft == defaultGainInfo && gainInfoRight != defaultGainInfo)
                    {
                        // Each SetGainInfo call is wrapped in OngoingGainInfoAlignment on the
                        // instrument being written.
                        hiLeft.OngoingGainInfoAlignment = true;
                        hiLeft.SetGainInfo(gainInfoRight, false);
                        hiLeft.OngoingGainInfoAlignment = false;
                    }
                    else if (gainInfoLeft != defaultGainInfo && gainInfoRight == defaultGainInfo)
                    {
                        hiRight.OngoingGainInfoAlignment = true;
                        hiRight.SetGainInfo(gainInfoLeft, false);
                        hiRight.OngoingGainInfoAlignment = false;
                    }
                    else if (gainInfoLeft != defaultGainInfo && gainInfoRight != defaultGainInfo && IsGainInfoMisaligned())
                    {
                        var gainInfos = CreateAlignedGainInfo(gainInfoLeft, gainInfoRight);
                        hiLeft.OngoingGainInfoAlignment = true;
                        hiLeft.SetGainInfo(gainInfos.Left, false);
                        hiLeft.OngoingGainInfoAlignment = false;
                        hiRight.OngoingGainInfoAlignment = true;
                        hiRight.SetGainInfo(gainInfos.Right, false);
                        hiRight.OngoingGainInfoAlignment = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new list on each call with the low-level sound enhancer names followed by the
        /// high-level tinnitus manager names.
        /// </summary>
        private static List<String> CreateFeatureNamesAll()
        {
            List<String> result = new List<string>();
            foreach (String featureName in AdvancedFeaturesGlobals.FeatureNamesLowLevelSoundEnhancer)
                result.Add(featureName);
            foreach (String featureName in AdvancedFeaturesGlobals.FeatureNamesHighLevelTinnitusManager)
                result.Add(featureName);
            return result;
        }

        /// <summary>
        /// Copies feature values from the side that has left its defaults to the side still on its
        /// defaults. It runs only in a binaural, fully connected system with both sides on the same
        /// program, neither side on Palpatine4, and at least one side with an enabled feature.
        /// </summary>
        private void CheckStandardFeaturesAlignment()
        {
            if (!IsDemoMode())
            {
                if (GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural &&
                    hiLeft.Info.ProductInfo.Platform != ProductInformationPlatform.Palpatine4 && hiRight.Info.ProductInfo.Platform != ProductInformationPlatform.Palpatine4 &&
                    HearingSystemFullyConnected() &&
                    hiLeft.SelectedProgramIndex == hiRight.SelectedProgramIndex)
                {
                    Program programLeft = (Program)hiLeft.GetSelectedProgram();
                    Program programRight = (Program)hiRight.GetSelectedProgram();
                    if (programLeft.AnyEnabledFeatures() || programRight.AnyEnabledFeatures())
                    {
                        StandardFeatures featuresLeft = programLeft.StandardFeatures;
                        StandardFeatures featuresRight = programRight.StandardFeatures;
                        StandardFeatures defaultFeaturesLeft = programLeft.DefaultStandardFeatures;
                        StandardFeatures defaultFeaturesRight = programRight.DefaultStandardFeatures;
                        // The baseline is sized from the left side's feature count. If either
                        // side's defaults equal it, nothing is aligned.
                        StandardFeatures bareFeatures = StandardFeatures.Default(featuresLeft.NbOfStandardFeatures);

                        if (defaultFeaturesLeft != bareFeatures && defaultFeaturesRight != bareFeatures)
                        {
                            // If both sides have left their defaults, or both are still on them,
                            // neither branch runs and nothing is copied.
                            if (featuresLeft == defaultFeaturesLeft && featuresRight != defaultFeaturesRight)
                            {
                                var featureNames = CreateFeatureNamesAll();
                                foreach (string featureName in featureNames)
                                {
                                    // Only features that both programs describe are copied, by
                                    // value name, with OngoingStandardFeaturesAlignment set around
                                    // each write.
                                    if (programLeft.GetFeatureDescriptorForFeatureWithName(featureName) != null && programRight.GetFeatureDescriptorForFeatureWithName(featureName) != null)
                                    {
                                        string featureValueNameRight = programRight.GetCurrentFeatureValueNameForFeatureWithName(featureName);
                                        programLeft.OngoingStandardFeaturesAlignment = true;
                                        programLeft.SetCurrentFeatureValueForFeatureWithName(featureName, featureValueNameRight, false);
                                        programLeft.OngoingStandardFeaturesAlignment = false;
                                    }
                                }

                            }
                            else if (featuresLeft != defaultFeaturesLeft && featuresRight == defaultFeaturesRight)
                            {
                                var featureNames = CreateFeatureNamesAll();
                                foreach (string featureName in featureNames)
                                {
                                    if (programLeft.GetFeatureDescriptorForFeatureWithName(featureName) != null && programRight.GetFeatureDescriptorForFeatureWithName(featureName) != null)
                                    {
                                        string featureValueNameLeft = programLeft.GetCurrentFeatureValueNameForFeatureWithName(featureName);
                                        programRight.OngoingStandardFeaturesAlignment = true;
                                        programRight.SetCurrentFeatureValueForFeatureWithName(featureName, featureValueNameLeft, false);
                                        programRight.OngoingStandardFeaturesAlignment = false;
                                    }
                                }
                            }
                        }
                    }                    
                }
            }
        }

        #endregion

        #region Help

        /// <summary>
        /// Returns true at the first fitted standard-features program of any paired instrument that
        /// matches, checking left before right.
        /// </summary>
        private bool AnyStdFeaturesPrograms(Func<Program, bool> predicate)
        {
            foreach (IHearingInstrument hi in GetPairedHearingInstruments())
                foreach (Program program in hi.StdFeaturesPrograms)
                    if (program.IsFitted && predicate(program))
                        return true;
            return false;
        }

        #endregion Help

        /// <summary>
        /// Raises the fitting event only in demo mode. In real use the connect and program handlers
        /// raise it.
        /// </summary>
        public void RaiseFittingChangedEvent()
        {
            if (IsDemoMode() && HearingSystemFittingChanged != null)
                HearingSystemFittingChanged();
        }

    }

}
