/*
 * Keeps two persisted lists of nudge tips, functional and motivational, and decides which single
 * tip to show next. The constructor merges the brand's JSON tip descriptors into each file-backed
 * cache, clears archive flags, subscribes to hearing-system and cloud-availability events, and
 * runs Update, which recomputes every item's Skipped and Configured flags from device state, the
 * program list and connectivity. GetNudgingMessage then picks the earliest due tip that is neither
 * shown nor skipped, using the days elapsed since a stored time stamp, while the Mark, Save and
 * IncrementUseCount methods write user progress back to the caches. The remaining types hold the
 * start-day patterns, the level-to-string mapping and the cache classes that own the two JSON
 * files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Cloud;
using Gandalf.Classes;
using Gandalf.Helpers;

namespace Gandalf.Nudging
{
    using Common.Tracking;

    /// <summary>
    /// The lists handed out by GetFunctionalNudgingMessages and GetMotivationalNudgingMessages are
    /// the caches' own Items collections, so flag changes made later by Update show up in them
    /// without another fetch.
    /// </summary>
    public class NudgingManager
    {
        /// <summary>
        /// Assigned from LoadNudgingInfoList, which returns the matching cache's Items collection
        /// rather than a copy it builds.
        /// </summary>
        public ObservableCollection<NudgeInformation> nudgefunctionalinfo;
        public ObservableCollection<NudgeInformation> nudgemotivationallinfo;

        private Persistence.IPersistenceManager persistenceManager;

        /// <summary>
        /// True hides the quick-button tips; it is set from the hearing instruments and handed to
        /// SetSkippedStatusOnQuickButtons.
        /// </summary>
        public bool SatisfyActivated { get; set; }
        /// <summary>
        /// Read by the Mixin case in SetSkippedStatusOnMotivationalItems, so it must be set before
        /// Update runs.
        /// </summary>
        public bool MixInSupported { get; set; }

        private readonly Gandalf.Home.SmartAdjust.ISmartAdjustmentManager SmartManager;
        private readonly ProgramManager programManager;
        private readonly Model.IHearingModel hearingModel;
        /// <summary>
        /// The system whose events are currently subscribed; AdjustMixinAssets reads its
        /// configuration, so it has to be attached before the first Update.
        /// </summary>
        private Model.IHearingSystem _hearingSystem;
        private readonly IChargingManager chargingManager;

        private readonly CloudManager cloudManager;
        /// <summary>
        /// Starts as Unknown, and both Unknown and None make the assist-tab tip skipped outside
        /// demo mode.
        /// </summary>
        private CloudAvailabilityInfo cloudAvailability = CloudAvailabilityInfo.Unknown;

        private readonly IAppInfo appInfo;
        private readonly IFeatureFilterHelper filterHelper;
        private Model.Configuration.ConfigurationManager config;

        /// <summary>
        /// The cache is created, and its file loaded, on first access, which happens in the
        /// constructor's first LoadNudgingInfoList call.
        /// </summary>
        private Lazy<NudgeFunctionalCache> nudgingFunctionalCacheLazy = new Lazy<NudgeFunctionalCache>(() => new NudgeFunctionalCache());
        protected NudgingCache NudgingFunctionalCache => nudgingFunctionalCacheLazy.Value;

        private Lazy<NudgeMotivationalCache> nudgingMotivationalCacheLazy = new Lazy<NudgeMotivationalCache>(() => new NudgeMotivationalCache());
        protected NudgingCache NudgingMotivationalCache => nudgingMotivationalCacheLazy.Value;

        public NudgingManager(Model.IHearingModel hearingModel,
            Persistence.IPersistenceManager persistenceManager,
            Model.Configuration.ConfigurationManager configurationManager,
            CloudManager cloudManager,
            IChargingManager chargingManager,
            Home.SmartAdjust.ISmartAdjustmentManager smartManager,
            IAppInfo appInfo,
            ProgramManager programManager,
            IFeatureFilterHelper filterHelper)
        {
            // The order below matters: the system is attached before Update reads it, the lists
            // are loaded before anything iterates the caches, and the Satisfy and mix-in flags are
            // set before Update consumes them.
            this.config = configurationManager;
            this.persistenceManager = persistenceManager;
            this.SmartManager = smartManager;
            this.hearingModel = hearingModel;            
            this.cloudManager = cloudManager;
            this.chargingManager = chargingManager;
            this.appInfo = appInfo;
            this.programManager = programManager;
            this.filterHelper = filterHelper;

            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
            hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;

            // The brand resource strings are JSON arrays of NudgeDescriptor that are merged into
            // whatever the cache files already hold.
            this.nudgefunctionalinfo = LoadNudgingInfoList(NudgingFunctionalCache, Resources.Brand.nudgefunctionalinfo);
            this.nudgemotivationallinfo = LoadNudgingInfoList(NudgingMotivationalCache, Resources.Brand.nudgemotivationalinfo);

            // Archive display lasts for one session: any tip still flagged ShowFromArchive in the
            // stored files is cleared here, so GetNudgingMessage does not return it straight after
            // a restart.
            ResetShownFromArchives(NudgingFunctionalCache);
            ResetShownFromArchives(NudgingMotivationalCache);

            // Stores the new availability and reruns Update, so the assist-tab tip follows
            // connectivity.
            cloudManager.CloudAvailabilityChanged += (sender, e) =>
            {
                cloudAvailability = cloudManager.CloudAvailability;
                Update();

                if (cloudAvailability != CloudAvailabilityInfo.Unknown && persistenceManager.GetUserSettingAsString("settings.nudging.time.stamp") == "")
                {
                    // The first cloud call is made just about when the app is started.
                }
                else
                {
                    // Apparently the Cloud is not working at all, so we need to 
                    // rely on the local clock -- nothing to do !
                }
            };
            // Reads the current value directly, because the handler above runs only on later
            // changes.
            cloudAvailability = cloudManager.CloudAvailability;

            SetSatisfy(hearingModel.CurrentHearingSystem);
            SetMixinStatus(hearingModel.CurrentHearingSystem);

            Update();

            // The stored integer is cast straight to NudgingLevel; a value that matches none of
            // the four cases in NudingLevelString is reported as an empty string.
            NudgingLevel level = (NudgingLevel) persistenceManager.GetUserSettingAsInt("settings.nudging.level");
            TrackHelper.SetCostumerDimension(level.NudingLevelString(), UserDimension.NudgingLevel);
        }

        /// <summary>
        /// Moves every subscription from the old system to the new one, then recomputes the flags
        /// that depend on the connected instruments.
        /// </summary>
        private void OnCurrentHearingSystemChanged(Model.IHearingSystem oldHearingSystem, Model.IHearingSystem newHearingSystem)
        {
            DetachFromHearingSystem(oldHearingSystem);
            AttachToHearingSystem(newHearingSystem);

            SetSatisfy(newHearingSystem);
            SetMixinStatus(newHearingSystem);
            Update();
        }

        /// <summary>
        /// If the best-state instrument is not in use, Satisfy counts as active. For example,
        /// IsInUse false gives true, while an instrument in use with SatisfyActivated false gives
        /// false, which lets the quick-button tips show.
        /// </summary>
        private void SetSatisfy(Model.IHearingSystem hearingSystem)
        {
            Model.IHearingInstrument hi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
            SatisfyActivated = !hi.IsInUse || hi.SatisfyActivated;
        }

        /// <summary>
        /// Mix-in counts as supported on every platform except Android.
        /// </summary>
        private void SetMixinStatus(Model.IHearingSystem hearingSystem)
        {
            MixInSupported = !hearingModel.RunningOnDroid;
        }

        /// <summary>
        /// Both instruments report to one handler, which tells them apart by the sender.
        /// </summary>
        private void AttachToHearingSystem(Model.IHearingSystem newHearingSystem)
        {
            _hearingSystem = newHearingSystem;
            _hearingSystem.HILeft.PropertyChanged += OnHearingModelPropertyChanged;
            _hearingSystem.HIRight.PropertyChanged += OnHearingModelPropertyChanged;
            _hearingSystem.HearingSystemConfigurationChanged += OnHearingSystemConfigurationChanged;
            _hearingSystem.HearingSystemFittingChanged += OnHearingSystemFittingChanged;
        }

        /// <summary>
        /// Must remove exactly the handlers that AttachToHearingSystem added, or the old system
        /// keeps triggering Update.
        /// </summary>
        private void DetachFromHearingSystem(Model.IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= OnHearingModelPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= OnHearingModelPropertyChanged;
            oldHearingSystem.HearingSystemConfigurationChanged -= OnHearingSystemConfigurationChanged;
            oldHearingSystem.HearingSystemFittingChanged -= OnHearingSystemFittingChanged;
        }

        /// <summary>
        /// A configuration of None causes no recalculation.
        /// </summary>
        private void OnHearingSystemConfigurationChanged(Model.HearingSystemConfiguration hearingSystemConfiguration)
        {
            if (hearingSystemConfiguration != Model.HearingSystemConfiguration.None)
                Update();
        }

        /// <summary>
        /// True only when at least one instrument is connected and the system is not charging.
        /// </summary>
        public bool AnyConnectedHearingInstruments() => hearingModel.CurrentHearingSystem.AnyConnectedHearingInstruments() &&
                                                        !hearingModel.CurrentHearingSystem.IsHIsCharging();

        private void OnHearingSystemFittingChanged()
        {
            Update();
        }

        /// <summary>
        /// Handles two separate concerns. A Satisfy change reruns only the quick-button step rather
        /// than a full Update. A State change on a fully connected system compares the instrument's
        /// last-fitted id with the stored one.
        /// </summary>
        private void OnHearingModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Model.IHearingInstrument hi = sender as Model.IHearingInstrument;
            // The property name is taken from the expression, so renaming the property keeps this
            // comparison in step.
            if ((e.PropertyName == PropertyUtility.GetPropertyName(() => hi.SatisfyActivated))
                && (SatisfyActivated != hi.SatisfyActivated))
            {
                SatisfyActivated = hi.SatisfyActivated;
                SetSkippedStatusOnQuickButtons(SatisfyActivated);
            }

            // In demo mode, the fitting-id check below is skipped unless the user setting allows
            // nudging in demo mode; the Satisfy handling above has already run either way.
            if (!persistenceManager.GetUserSettingAsBool("settings.nudging.in.demo.mode") && DemoModeHelper.IsInDemoMode)
                return;


            if ((e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State))
                && hearingModel.CurrentHearingSystem.HearingSystemFullyConnected())
            {
                // Example: with an empty setting, the first instrument's id is stored and flushed,
                // then Update runs. With "A" stored and the instrument reporting "B", Update runs
                // and "B" is stored. With a matching id nothing happens.
                string LastFittedId = persistenceManager.GetUserSettingAsString("settings.nudging.last.fitted.id");
                if (LastFittedId == "")
                {
                    persistenceManager.SetUserSetting("settings.nudging.last.fitted.id", hi.LastFittedId.ToString());
                    persistenceManager.FlushUserSettings();
                    Update();
                }
                else
                {
                    if (LastFittedId != hi.LastFittedId.ToString())
                    {
                        Update();
                        persistenceManager.SetUserSetting("settings.nudging.last.fitted.id", hi.LastFittedId.ToString());
                    }
                    else
                    {
                        // We found the last used HI.Id, and therefore are not
                        // going to Update !
                    }
                }
            }
        }

        /// <summary>
        /// Empties the cache and writes the empty list to its file.
        /// </summary>
        private void ClearCache(NudgingCache cache)
        {
            cache.Items.Clear();
            cache.Save();
        }

        /// <summary>
        /// With a non-empty cache, each descriptor is matched to a stored item and only its
        /// descriptor fields are overwritten, so Shown, Skipped, UsedCount and ShowFromArchive
        /// survive. Unmatched descriptors are inserted as new items. With an empty cache, items are
        /// built fresh in descriptor order. In both cases the cache is saved and its Items are
        /// returned.
        /// </summary>
        private ObservableCollection<NudgeInformation> LoadNudgingInfoList(NudgingCache cache, string list)
        {
            ObservableCollection<NudgeInformation> retval = new ObservableCollection<NudgeInformation>();

            ObservableCollection<NudgeDescriptor> desc;
            // The JSON is parsed outside the try, so a malformed resource string goes to the
            // caller instead of taking the clear-and-retry path below.
            desc = (ObservableCollection<NudgeDescriptor>)JsonConvert.DeserializeObject(list, typeof(ObservableCollection<NudgeDescriptor>));

            try
            {
                if ((cache != null) && (cache.Items.Count > 0))
                {
                    int cnt = 0;
                    // *** Updating ***
                    foreach (var item in desc)
                    {
                        // Matching on either key means a stored item whose body key changed but
                        // whose header key stayed the same is still updated in place.
                        var updateItem = cache.Items.FirstOrDefault(x => ( (x.NudgeKey == item.NudgeKey) || (x.NudgeKeyHeader == item.NudgeKeyHeader) ));
                        if (updateItem != null)
                        {
                            UpdateItem(updateItem, item);
                        }
                        else
                        {
                            // Not found, so insert :
                            NudgeInformation nudgeInfo = new NudgeInformation();
                            UpdateItem(nudgeInfo, item);

                            // Inserting at the descriptor's index keeps the cache in JSON order
                            // when the earlier items line up. For example, descriptors A, B, C
                            // over a cache of A, C put B in at index 1, giving A, B, C.
                            cache.Items.Insert(cnt, nudgeInfo);
                        }
                        cnt++;
                    }

                    // Saving cache
                    cache.Save();
                    // Returning cache.Items makes the public list and the cache share one
                    // collection.
                    retval = cache.Items;
                }
                else
                {
                    // Empty cache: every descriptor becomes a new item with default progress
                    // values.
                    foreach (var item in desc)
                    {
                        NudgeInformation nudge = new NudgeInformation();
                        UpdateItem(nudge, item);

                        cache.Items.Add(nudge);
                    }
                    cache.Save();
                    retval = cache.Items;
                }
            }
            catch (Exception ex)
            {
                // There has been an ex, so clear the items in nudge and
                // copy the key elements again from the loaded json list :
                try
                {
                    // On any failure during the merge, the cache is emptied and saved, and the
                    // method calls itself, taking the fresh-build branch with the now-empty cache.
                    // An exception escaping that call or the clear is wrapped and rethrown.
                    ClearCache(cache);
                    return LoadNudgingInfoList(cache, list); // Recursion ..
                }
                catch (Exception iex)
                {
                    // At this point something is very wrong, so throw an ex
                    throw new Exception("Deserilization crashed - has the NudgeInformation class or the json file been changed ?? ", iex);
                }
            }

            return retval;
        }

        /// <summary>
        /// Replaces the mix-in tip's resource keys by ear configuration and OS major version. For
        /// example, AppSystemVersion "10.3" on a MonauralLeft system gives major version 10, which
        /// is below 11, so the Single header and the OldOSSingle body are chosen.
        /// </summary>
        private void AdjustMixinAssets(NudgeInformation info)
        {
            // The major version is the text before the first dot; Convert.ToInt16 throws if that
            // text is not a number.
            short mayorOS = Convert.ToInt16(appInfo.AppSystemVersion.Split('.')[0]);
            if ((_hearingSystem.GetHearingSystemConfiguration() == Model.HearingSystemConfiguration.MonauralLeft) || // (single)
                (_hearingSystem.GetHearingSystemConfiguration() == Model.HearingSystemConfiguration.MonauralRight)) // (single)
            {
                info.NudgeKeyHeader = "HelpChapterTitleStreamingSingle";
                info.NudgeKey = (mayorOS < 11) ? "NudgingMotivationalBodyStreamingRoutingOldOSSingle" : "NudgingMotivationalBodyStreamingRoutingSingle";
            }
            else {
                info.NudgeKeyHeader = "HelpChapterTitleStreaming";
                info.NudgeKey = (mayorOS < 11) ? "NudgingMotivationalBodyStreamingRoutingOldOS" : "NudgingMotivationalBodyStreamingRouting";
            }
        }

        /// <summary>
        /// Copies only the descriptor-defined fields, which is what lets LoadNudgingInfoList
        /// refresh the content without wiping user progress.
        /// </summary>
        private void UpdateItem(NudgeInformation info, NudgeDescriptor desc)
        {
            info.NudgeKeyHeader = desc.NudgeKeyHeader;
            info.NudgeKey = desc.NudgeKey;

            info.NudgeImage = desc.NudgeImage;
            info.TipType = desc.TipType;
            info.NudgeItem = desc.NudgeItem;
            info.StartDay = desc.StartDay;
            info.EnvironmentID = desc.EnvironmentID;
            info.Satisfy = desc.Satisfy;
            info.UseCountBeforeSkip = desc.UseCountBeforeSkip;
            info.GuidingTipGroup = desc.GuidingTipGroup;
        }

        /// <summary>
        /// Saves the nudge item in the cache.
        /// </summary>
        /// <param name="item">Nudge item.</param>
        public void SaveNudgeItem(NudgeInformation item)
        {
            // Any tip type other than FunctionalTip is stored in the motivational cache.
            var cache = (item.TipType == TipType.FunctionalTip) ? NudgingFunctionalCache : NudgingMotivationalCache;

            // Finds the stored item by NudgeKey, replaces that slot with the given object and
            // persists the cache.
            NudgeInformation foundItem = cache.Items.FirstOrDefault(x => x.NudgeKey == item.NudgeKey);
            int index = cache.Items.IndexOf(foundItem);
            cache.Items[index] = item;
            cache.Save();
        }

        /// <summary>
        /// A flagged item is returned by GetNudgingMessage before any level or timing check.
        /// </summary>
        public void ShowFromArchiveNudgeItem(NudgeInformation item, bool value)
        {
            item.ShowFromArchive = value;
            SaveNudgeItem(item);
        }

        /// <summary>
        /// Showing a motivational tip pulls the next pending functional tip earlier by the
        /// motivational tip's StartDay, as long as the result is not negative. For example, a
        /// functional StartDay of 10 and a motivational StartDay of 3 give 7, while a functional
        /// StartDay of 2 is left as it is.
        /// </summary>
        public void MarkNudgeItemAsShown(NudgeInformation item)
        {
            if ( item.ShowFromArchive ) // Via this method we want to force it to go to 'shown'.
                item.ShowFromArchive = false;

            item.Shown = true;
            SaveNudgeItem(item);

            if (item.TipType == TipType.MotivationalTip)
            {
                var functionalNudgeTipNext = NudgingFunctionalCache.Items.FirstOrDefault(x => !x.Shown && !x.Skipped);
                if ((functionalNudgeTipNext != null) && (functionalNudgeTipNext.StartDay >= item.StartDay))
                {
                    functionalNudgeTipNext.StartDay -= item.StartDay;
                    SaveNudgeItem(functionalNudgeTipNext);
                }
            }
        }

        /// <summary>
        /// With clearCache true, all stored progress is dropped and the lists are rebuilt from the
        /// descriptors; with false, the descriptors are merged into the existing items. Either way
        /// the flags are recomputed afterwards.
        /// </summary>
        public void ReloadItems(bool clearCache)
        {
            if ( clearCache )
            {
                ClearCache(NudgingFunctionalCache);
                ClearCache(NudgingMotivationalCache); 
            }

            nudgefunctionalinfo = LoadNudgingInfoList(NudgingFunctionalCache, Resources.Brand.nudgefunctionalinfo);
            nudgemotivationallinfo = LoadNudgingInfoList(NudgingMotivationalCache, Resources.Brand.nudgemotivationalinfo);

            Update();
        }

        private void ResetShownFromArchives(NudgingCache cashe)
        {
            foreach (var nudgeItem in cashe.Items)
            {
                nudgeItem.ShowFromArchive = false;
            }
            cashe.Save();
        }

        /// <summary>
        /// Clears Shown on every item and saves, which makes each tip eligible to appear again.
        /// </summary>
        private void ResetShownNudgeItems(NudgingCache cashe)
        {
            foreach (var nudgeItem in cashe.Items)
            {
                nudgeItem.Shown = false;
            }
            cashe.Save();
        }

        /// <summary>
        /// First step of Update: every item is marked skipped and unconfigured, so only items that
        /// a later step turns back on remain visible.
        /// </summary>
        private void ResetNudgeItems()
        {
            ResetNudgeItems(NudgingFunctionalCache);
            ResetNudgeItems(NudgingMotivationalCache);
        }

        private void ResetNudgeItems(NudgingCache cashe)
        {            
            foreach (var nudgeItem in cashe.Items)
            {
                nudgeItem.Skipped = true;
                nudgeItem.Configured = false;
            }
            cashe.Save();
        }

        public ObservableCollection<NudgeInformation> GetFunctionalNudgingMessages()
        {
            return nudgefunctionalinfo;
        }

        public ObservableCollection<NudgeInformation> GetMotivationalNudgingMessages()
        {
            return nudgemotivationallinfo;
        }

        /// <summary>
        /// Each step after the reset turns items back on and saves its own cache. The quick-button
        /// step runs last, so its Satisfy decision wins for any item an earlier step also enabled.
        /// </summary>
        private void Update()
        {
            ResetNudgeItems();
            SetSkippedStatusOnMotivationalItems();
            SetSkippedStatusOnPermanentItems();
            SetSkippedStatusOnPrograms();
            SetSkippedStatusOnAssistTab();
            SetSkippedStatusOnQuickButtons(SatisfyActivated);
        }

        /// <summary>
        /// In demo mode the assist-tab tip is always enabled; otherwise it is enabled only when
        /// cloud availability is neither None nor Unknown.
        /// </summary>
        private void SetSkippedStatusOnAssistTab()
        {
            var nudgeInfo = NudgingFunctionalCache.Items.FirstOrDefault(x => x.NudgeItem == NudgeItem.AssistAndRemoteTab);

            if (nudgeInfo != null)
            {
                // Check quick tips availability
                if (DemoModeHelper.IsInDemoMode)
                {
                    // Cloud is down, but onboarded in demo mode -> Nothing to do
                    nudgeInfo.Configured = true;
                    nudgeInfo.Skipped = false;
                }
                else
                {
                    if (cloudAvailability == CloudAvailabilityInfo.None || cloudAvailability == CloudAvailabilityInfo.Unknown)
                    {
                        // Assist tab should be skipped if we do not have connectivity at all !
                        nudgeInfo.Configured = false;
                        nudgeInfo.Skipped = true;
                    }
                    else
                    {
                        nudgeInfo.Configured = true;
                        nudgeInfo.Skipped = false;
                    }
                }

                NudgingFunctionalCache.Save();
            }
        }

        /// <summary>
        /// Enables motivational items one by one: the mix-in tip depends on the platform, and the
        /// two battery tips are mutually exclusive. For example, when charging is supported the
        /// rechargeable tip is shown and the non-rechargeable one is skipped. Every other item is
        /// enabled.
        /// </summary>
        private void SetSkippedStatusOnMotivationalItems()
        {
            bool chargingSupported = chargingManager.BatteryChargingSupported;
            foreach (var nudgeItem in NudgingMotivationalCache.Items)
            {
                switch (nudgeItem.NudgeItem)
                {
                    case NudgeItem.Mixin:
                        {
                            nudgeItem.Skipped = !MixInSupported;
                            nudgeItem.Configured = MixInSupported;

                            // Uses the same platform test as MixInSupported, so the keys are
                            // rewritten only when the tip can be shown.
                            if (!hearingModel.RunningOnDroid)
                                AdjustMixinAssets(nudgeItem);
                            break;
                        }

                    case NudgeItem.NonRechargeableBatteryPresent:
                        {
                            nudgeItem.Skipped = chargingSupported;  // If true, it means that the config actually cares,
                            // and therefore not a target for this nudge-item
                            nudgeItem.Configured = !chargingSupported;  // Same as above, just negative logic
                            break;
                        }

                    case NudgeItem.RechargeableBatteryPresent:
                        {
                            nudgeItem.Skipped = !chargingSupported; // Skip this item, if the config it does not care about this Rechargebale/Noneremovable
                            nudgeItem.Configured = chargingSupported;  // Same as above, just negative logic - RIC -> False hence skiip.
                            break;
                        }

                    default:
                        {
                            nudgeItem.Skipped = false;
                            nudgeItem.Configured = true;
                            break;
                        }
                }
            }
            NudgingMotivationalCache.Save();
        }

        /// <summary>
        /// The three listed items are enabled on every Update. The Cards tip shows whenever the
        /// program count is not 1, so 0 or 3 programs show it and exactly 1 hides it.
        /// </summary>
        private void SetSkippedStatusOnPermanentItems()
        {
            foreach (var item in NudgingFunctionalCache.Items)
            {                // This is here for audiologists becuse they may change the configuration (includign programs),
                // on-the-fly compared with normale fitting scenariosprog
                if (item.NudgeItem == NudgeItem.ProgramOverViewThumb
                    || item.NudgeItem == NudgeItem.SoundEnhancer
                    || item.NudgeItem == NudgeItem.TopCaroussel)
                {
                    item.Skipped = false;
                    item.Configured = true;
                }

                if (item.NudgeItem == NudgeItem.Cards)
                {
                    bool progNum = programManager.AvailableProgramDefinitions.Count != 1;
                    item.Skipped = !progNum;
                    item.Configured = progNum;
                }

            }
            NudgingFunctionalCache.Save();
        }

        /// <summary>
        /// Each available program re-enables the functional items whose EnvironmentID equals its
        /// EnvironmentId; items for programs that are not available stay skipped from the reset.
        /// </summary>
        private void SetSkippedStatusOnPrograms()
        {
            var avail_prog_definitions = programManager.AvailableProgramDefinitions;
            foreach (var progInfo in avail_prog_definitions)
            {
                var env_nudgeInfo = NudgingFunctionalCache.Items.Where(x => (x.EnvironmentID == (long)progInfo.EnvironmentId)).ToArray();
                foreach (var nudgeInfo in env_nudgeInfo)
                {
                    if (nudgeInfo != null)
                    {
                        var index = NudgingFunctionalCache.Items.IndexOf(nudgeInfo);

                        nudgeInfo.Skipped = false;
                        nudgeInfo.Configured = true;

                        // Writing the same object back to its index raises a Replace notification
                        // on the ObservableCollection, so bound views refresh.
                        NudgingFunctionalCache.Items[index] = nudgeInfo;
                    }
                }
            }
            NudgingFunctionalCache.Save();
        }

        /// <summary>
        /// For each program, the smart adjustments tied to its environment select the functional
        /// items whose NudgeItem numeric value equals the adjustment's NudgeItem. These items, and
        /// the QuickButtonsAll item, are skipped when Satisfy is true and enabled when it is false.
        /// </summary>
        private void SetSkippedStatusOnQuickButtons(bool Satisfy)
        {
            foreach (var tacticalProgram in programManager.AvailableProgramDefinitions)
            {
                var smartAdjustment = SmartManager.GetAdjustmentFromEnvironment(tacticalProgram.Index, (int)tacticalProgram.EnvironmentId);
                foreach (var adjustment in smartAdjustment.Adjustments)
                {
                    var nudgeInfos = NudgingFunctionalCache.Items.Where(x => Convert.ToInt32(x.NudgeItem) == adjustment.NudgeItem).ToArray();
                    foreach (var nudgeInfo in nudgeInfos)
                    {
                        if (nudgeInfo != null)
                        {
                            int index = NudgingFunctionalCache.Items.IndexOf(nudgeInfo);

                            // Update object only  if a change is required
                            if (nudgeInfo.Skipped != Satisfy)
                            {
                                nudgeInfo.Skipped = Satisfy;
                                nudgeInfo.Configured = !Satisfy;

                                NudgingFunctionalCache.Items[index] = nudgeInfo;
                            }
                        }
                    }
                }
            }

            //// Also handle quick buttons all :
            var all = NudgingFunctionalCache.Items.FirstOrDefault(x => x.NudgeItem == NudgeItem.QuickButtonsAll);
            if (all != null)
            {
                int index = NudgingFunctionalCache.Items.IndexOf(all);

                all.Skipped = Satisfy;
                all.Configured = !Satisfy;

                NudgingFunctionalCache.Items[index] = all;
            }

            NudgingFunctionalCache.Save();
        }

        /// <summary>
        /// Every level except LearnMoreLevel and NoNudgingLevel hides all motivational tips, which
        /// includes NewToHearingLevel as well as ExpertLevel. A later Update sets the motivational
        /// flags again from device state. The functional start days are then set for the level.
        /// </summary>
        public void SetSkippedStatusOnMotivationalNudges(NudgingLevel nudginglevel)
        {
            if ((nudginglevel != NudgingLevel.LearnMoreLevel) &&
                (nudginglevel != NudgingLevel.NoNudgingLevel))
            {
                foreach (var nudgeItem in NudgingMotivationalCache.Items)
                {
                    nudgeItem.Skipped = true; // True - hides it from the UI, hence ignored.
                }
                NudgingMotivationalCache.Save();
            }

            SetFunctionalNudgingIntervals(nudginglevel);
        }

        /// <summary>
        /// NoNudgingLevel leaves the start days untouched. ExpertLevel uses the functional-only
        /// pattern, and the other levels use the alternating pattern. Entry i becomes the StartDay
        /// of the i-th functional item, so under ExpertLevel the first item gets 1 and the second
        /// gets 3.
        /// </summary>
        private void SetFunctionalNudgingIntervals(NudgingLevel level)
        {
            if (level == NudgingLevel.NoNudgingLevel)
                return;

            int[] startDayArray = NudgingInterval.FunctionalStartDayPatternWhenBothFuncOnly; // Expert level time interval.
            if (level != NudgingLevel.ExpertLevel)
                startDayArray = NudgingInterval.FunctionalStartDayPatternWhenBothFuncAndMotiv;

            for (int i = 0; i < NudgingFunctionalCache.Items.Count(); i++)
            {
                NudgingFunctionalCache.Items[i].StartDay = startDayArray[i];
            }
            NudgingFunctionalCache.Save();
        }

        /// <summary>
        /// Counts a use only for tips in that environment that are not skipped and are still below
        /// their limit.
        /// </summary>
        public void IncrementUseCount(uint environmentID)
        {
            var allItems = NudgingFunctionalCache.Items.Where(x => (x.EnvironmentID == (int)environmentID) && !x.Skipped && (x.UsedCount < x.UseCountBeforeSkip));
            if (null != allItems && allItems.Any())
                UpdateUseCount(allItems);
        }

        public void IncrementUseCount(NudgeItem nudgeItem)
        {
            var allItems = NudgingFunctionalCache.Items.Where(x => (x.NudgeItem == nudgeItem) && !x.Skipped && (x.UsedCount < x.UseCountBeforeSkip));
            if (null != allItems && allItems.Any())
                UpdateUseCount(allItems);
        }

        /// <summary>
        /// A tip becomes skipped once its count reaches its limit. For example, UseCountBeforeSkip
        /// 3 and UsedCount 2 become 3, so the tip is skipped.
        /// </summary>
        private void UpdateUseCount(IEnumerable<NudgeInformation> items)
        {
            foreach (var item in items)
            {
                item.UsedCount++;
                if (item.UsedCount >= item.UseCountBeforeSkip)
                    item.Skipped = true;
            }
            NudgingFunctionalCache.Save();
        }

        /// <summary>
        /// Returns the elapsed time from last nudge.
        /// </summary>
        /// <returns>The elapsed time from last nudge.</returns>
        public double GetElapsedTimeFromLastNudge()
        {
            System.DateTime cached;
            double days_elapsed = 0.0;
            double factor = config.Configuration.NudgingSpeedFactor ?? 1.0;

            // #userstory - New To Jump Start.
            // In case the user enters the jump start session,
            // we don't want to display any nudge-info at all.
            // Setting the days_elapsed to max equals off.

            if (persistenceManager.GetUserSettingAsBool("settings.nudging.accelerated.mode"))
            {
                // With double.MaxValue, every StartDay comparison in GetNudgingMessage passes.
                return double.MaxValue;
            }

            string dtString = persistenceManager.GetUserSettingAsString("settings.nudging.time.stamp");
            if (dtString == "") return days_elapsed; // In case there has not been an absolute time stamp, no time has elapsed.

            // The stamp is parsed with the invariant culture and compared against UtcNow ticks.
            cached = DateTime.Parse(dtString, System.Globalization.CultureInfo.InvariantCulture);

            // The speed factor scales the elapsed ticks; a null factor counts as 1. For example, a
            // stamp 36 hours old gives 1.5 days with factor 1 and 3 days with factor 2.
            TimeSpan elapsed = TimeSpan.FromTicks((DateTime.UtcNow.Ticks - cached.Ticks) * (long)factor);

            days_elapsed = elapsed.TotalDays;

            return days_elapsed;
        }

        /// <summary>
        /// Archive-flagged tips come first, motivational before functional, and ignore the level.
        /// After that, NoNudgingLevel yields nothing, and the earlier-starting of the due
        /// functional and motivational candidates wins. For example, functional StartDay 7 against
        /// motivational 4 returns the motivational tip, and a tie returns the functional one.
        /// </summary>
        public NudgeInformation GetNudgingMessage(NudgingLevel level)
        {
            double days_elapsed = 0.0;

            NudgeInformation mottip = null;
            NudgeInformation functip = null;
            NudgeInformation alwaystip = null;

            // Determine wether there is an item to be shown from archive display mode in the server-driven lists :
            var motidtip = NudgingMotivationalCache.Items.FirstOrDefault(x => x.ShowFromArchive);
            if (motidtip != null)
                return motidtip;
            var funciftip = NudgingFunctionalCache.Items.FirstOrDefault(x => x.ShowFromArchive);
            if (funciftip != null)
                return funciftip;


            // If these conditions are met, no more nudge-info is relevant to show -- everything else is filtered below.
            if (level == NudgingLevel.NoNudgingLevel)
                return null;
     
            days_elapsed = GetElapsedTimeFromLastNudge();


            // Motivational nudge message candiate retrieval...
            if (level != NudgingLevel.ExpertLevel)  // Only active for non-Expert
                mottip = NudgingMotivationalCache.Items.FirstOrDefault(x => !x.Shown && !x.Skipped && (x.StartDay <= days_elapsed));

            // Functional nudge message candidate retrieval...
            functip = NudgingFunctionalCache.Items.FirstOrDefault(x => !x.Shown && !x.Skipped && (x.StartDay <= days_elapsed));

            // The if-else chain nests: the last else belongs to the functip test, so the StartDay
            // comparison runs only when both candidates exist.
            if (mottip == null)
                alwaystip = functip;
            else
                if (functip == null)
                alwaystip = mottip;
            else
                alwaystip = (functip.StartDay <= mottip.StartDay) ? functip : mottip;

            // A chosen tip that the filter does not feature is marked shown in memory, without a
            // save, and nothing is returned; the next call then moves past it.
            if ((null != alwaystip) && !filterHelper.IsItemFeatured(alwaystip))
            {
                alwaystip.Shown = true;
                return null;
            }

            return alwaystip;
        }
    }

    /// <summary>
    /// Holds a nudge window's position and size.
    /// </summary>
    public class NudgeRectangle
    {
        public double NudgeWindowX { get; set; }
        public double NudgeWindowY { get; set; }
        public double NudgeWindowWidth { get; set; }
        public double NudgeWindowHeight { get; set; }
    }

    /// <summary>
    /// Nudging-interval class - however, I want it elsewhere than on the UI of the NudgingView
    /// </summary>
    public static class NudgingInterval
    {
        // Ok, some explanation will be required unfortunately, in order to understand the layout below
        // when both the functional and the motivational items are enables, they will therefore 
        // alternate, and the fnucitonal is first, so hence the numbers are higher for the functional items

        // When only the funcitonal items are enabled, they will only have a rotational time interval between,
        // hence numbers are lower.
        public static int[] FunctionalStartDayPatternWhenBothFuncAndMotiv = new int[]         { 10, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7 };
        /// <summary>
        /// Entry i is assigned to the i-th functional item by SetFunctionalNudgingIntervals.
        /// </summary>
        public static int[] FunctionalStartDayPatternWhenBothFuncOnly = new int[]              {  1, 3, 4, 3, 4, 3, 4, 3, 4, 3, 4, 3, 4, 3, 4, 3, 4, 3, 4 };
    }

    /// <summary>
    /// Extension-class hosting NudingLevelString extension.
    /// </summary>
    public static class NudgingExtensions {
        /// <summary>
        /// NoNudgingLevel maps to "Unknown", and any value outside the four cases yields an empty
        /// string.
        /// </summary>
        public static string NudingLevelString(this NudgingLevel level) {
            string levelString = "";
            switch (level) {
                case NudgingLevel.NoNudgingLevel:
                    levelString = "Unknown"; break;
                case NudgingLevel.NewToHearingLevel:
                    levelString = "New"; break;
                case NudgingLevel.LearnMoreLevel:
                    levelString = "Moderate"; break;
                case NudgingLevel.ExpertLevel:
                    levelString = "Expert"; break;
            }
            return levelString;
        }
    }

    /// <summary>
    /// The base cache loads Items from the file named in the constructor; the parameterless
    /// constructor uses the shared file name below.
    /// </summary>
    public class NudgingCache : Classes.AbstractItemCache<NudgeInformation>
    {
        private const string LocalDataFileName = "NudgeInformation.json";

        /// <summary>
        /// Two items count as the same identity when their NudgeItem values are equal.
        /// </summary>
        protected override bool AreSameIdentity(NudgeInformation a, NudgeInformation b)
        {
            return a.NudgeItem == b.NudgeItem;
        }

        public NudgingCache() : this(LocalDataFileName)
        {
        }

        protected NudgingCache(string filename)
            : base(filename)
        {
            Items = Load();
        }

        /// <summary>
        /// Looks an item up by NudgeKey, ignoring items whose key is null.
        /// </summary>
        public NudgeInformation GetByRsrId(string nudgeKey)
        {
            return Items.FirstOrDefault(x => x.NudgeKey != null && x.NudgeKey == nudgeKey);
        }
    }

    /// <summary>
    /// Loads from its own file and saves right away, so the file holds the loaded items from the
    /// first access on.
    /// </summary>
    public class NudgeFunctionalCache : NudgingCache
    {
        private const string LocalDataFileName = "NudgeFunctional.json";
        /// <summary>
        /// Ctor
        /// </summary>
        public NudgeFunctionalCache()
            : base(LocalDataFileName)
        {
            Save();
        }
    }

    public class NudgeMotivationalCache : NudgingCache
    {
        /// <summary>
        /// This constant is the file name passed to the base cache, so changing it makes the cache
        /// start from a different file than the one holding the saved progress.
        /// </summary>
        private const string LocalDataFileName = "NudgeMoytivational.json";
        /// <summary>
        /// Ctor
        /// </summary>
        public NudgeMotivationalCache()
            : base(LocalDataFileName)
        {
            Save();
        }
    }
}
