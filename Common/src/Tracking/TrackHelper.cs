/*
 * Turns app actions into analytics events: the static tracker classes build a category, an
 * activity type, an attribute string and a dictionary of string labels, then pass them to
 * TrackHelper.Event or TrackHelper.Page. TrackHelper looks up the registered ITracker on every
 * call and returns NullTracker unless the user has opted in, running the real tracker's Initialize
 * on the first call that gets through. Many payload builders fill fields that do not apply with
 * "N/A", so events in the same category keep the same keys. WatchTracker calls the phone-side
 * trackers again, passing the Watch source value instead of the SmartPhone default. MultiTracker
 * implements ITracker by fanning each call out to an array of trackers, passing some calls only to
 * those whose TrackInDemoMode returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Tracking
{
    /// <summary>
    /// Static entry point for analytics. Every call goes through GetTracker, so nothing reaches a
    /// real tracker until the user has opted in through IsUserTrackingEnabled.
    /// </summary>
    public static class TrackHelper
    {
        /// <summary>
        /// Backing field for DemoMode. GetTracker does not read it, so it has no effect on whether
        /// events reach the real tracker.
        /// </summary>
        static bool _demoMode = false;

        /// <summary>
        /// Produces the fixed strings "True" and "False", so the payload text stays the same
        /// whatever culture the app runs in.
        /// </summary>
        public static string BoolToString(bool status)
        {
            return status == true ? "True" : "False";
        }

        /// <summary>
        /// Equal values count as "Increase", so callers that care should filter out unchanged
        /// values first.
        /// </summary>
        public static string IncreaseDecrease(int oldValue, int newValue)
        {
            // For example, (5, 3) gives "Decrease" and (3, 5) gives "Increase". Only the direction
            // is reported, never the size of the step.
            return oldValue > newValue ? "Decrease" : "Increase";
        }

        /// <summary>
        /// Supplies the "ProgramType" label used in most program-related payloads here: true gives
        /// "Favorite" and false gives "Standard".
        /// </summary>
        public static string ProgramType(bool favorite)
        {
            return favorite == true ? "Favorite" : "Standard";
        }

        #region env parameters
        /// <summary>
        /// Strings that callers can pass as custom dimension values. Their exact text is what the
        /// reports receive.
        /// </summary>
        public const string CustomDimensionValueEnabled = "Enabled";
        public const string CustomDimensionValueDisabled = "Disabled";
        public const string CustomDimensionValueDemo = "Demo";
        public const string CustomDimensionValueActive = "Active" ;
        public const string CustomDimensionValueMixin = "Mixin";

        /// <summary>
        /// These are the two source values passed as sourceDimension. Every method here that takes
        /// a source defaults to SmartPhone, and WatchTracker passes Watch explicitly.
        /// </summary>
        public const string CustomDimensionValueWatch = "Watch";
        public const string CustomDimensionValueSmartPhone = "SmartPhone";
        #endregion

        #region profile parameters
        /// <summary>
        /// Attribute names for user profile values. The text, spaces included, is the key the
        /// tracker records, so renaming one starts a new key in the reports.
        /// </summary>
        public const string UserProfileHI = "Hearing Aid Connected";
        public const string UserProfileFW = "Firmware version";
        public const string UserProfileFavorites = "Number of Favorites";
        public const string UserProfileTSG = "Number of TSG enabled programs";
        #endregion

        /// <summary>
        /// A plain stored flag. Setting it changes neither the opt-in state nor which tracker
        /// GetTracker returns.
        /// </summary>
        public static bool DemoMode
        {
            get { return _demoMode; }
            set { _demoMode = value; }
        }

        /// <summary>
        /// Becomes true only after a real tracker's Initialize returns. Nothing here sets it back
        /// to false, so once it is true, Initialize is not called again through this class.
        /// </summary>
        private static bool _InitializedTracker = false;

        /// <summary>
        /// Starts out false, so every gated call reaches NullTracker until IsUserTrackingEnabled is
        /// set to true.
        /// </summary>
        private static bool _IsTrackingEnabled = false;
        /// <summary>
        /// Setting this always reaches the registered tracker, even when opting out, because it
        /// passes directAccessToTracker. The tracker then learns of the opt-out as well as the
        /// opt-in.
        /// </summary>
        public static bool IsUserTrackingEnabled
        {
            get
            {
                return _IsTrackingEnabled;
            }
            set
            {
                _IsTrackingEnabled = value;
                // When the user first opts in, this call can be the one that runs Initialize on
                // the registered tracker. If no tracker is registered, SetOptedIn goes to
                // NullTracker.
                GetTracker(true).SetOptedIn(_IsTrackingEnabled);
            }
        }

        /// <summary>
        /// Runs Init once before first use. While tracking is disabled, that call only resolves to
        /// NullTracker and does not initialize anything.
        /// </summary>
        static TrackHelper()
        {
            Init();
        }

        public static void Init()
        {
            // Can also be called directly. After the user opts in, calling it initializes the real
            // tracker ahead of the first event instead of during it.
            GetTracker();
        }

        /// <summary>
        /// Returns NullTracker when tracking is off, unless directAccessToTracker is set, or when
        /// no ITracker singleton is registered. The real tracker's Initialize runs only once, on
        /// the first access that gets past those checks.
        /// </summary>
        private static ITracker GetTracker(bool directAccessToTracker = false)
        {
            // The lookup is repeated on every call and not cached, so a tracker registered after
            // startup is still found on the next call.
            ITracker eaTracker = Singleton.GetSingleton<ITracker>();
            // Worked cases: opted out with directAccessToTracker false returns NullTracker, while
            // the IsUserTrackingEnabled setter passes true and reaches the registered tracker
            // whatever the opt-in value.
            if (IsUserTrackingEnabled || directAccessToTracker)
            {
                if (eaTracker == null)
                    return NullTracker.Tracker;
                else
                {
                    // _InitializedTracker is set only after Initialize returns. If Initialize
                    // throws, the next access tries it again.
                    if (!_InitializedTracker)
                    {
                        eaTracker.Initialize();
                        _InitializedTracker = true;
                    }
                }
            }
            else
            {
                return NullTracker.Tracker;
            }
            // Reached only when a tracker is registered and either tracking is on or direct access
            // was requested. By this point Initialize has already been attempted at least once.
            return eaTracker;
        }

        /// <summary>
        /// The source (phone or watch) is sent as a custom dimension before the event, so the
        /// tracker can attach it to that event. The two GetTracker calls are made separately and
        /// each repeats the opt-in check.
        /// </summary>
        public static void Event(string category, string activityType, string attrib, Dictionary<string, String> label, string sourceDimension = CustomDimensionValueSmartPhone)
        {
            // The source value is always stored under the UserDimension.Watch slot, whatever the
            // source is.
            GetTracker().SetCustomDimension(sourceDimension, UserDimension.Watch);
            // category, activityType, attrib and label are passed through unchanged. Nothing here
            // checks them for null or empty, so each tracker decides how to handle such values.
            GetTracker().Event(category, activityType, attrib, label);
        }

        public static void Page(string page)
        {
            // Goes through the same opt-in check as Event, so page views recorded while opted out
            // go to NullTracker and are lost.
            GetTracker().Page(page);
        }

        public static void SetCostumerDimension(string val, UserDimension dimension)
        {
            // Unlike the IsUserTrackingEnabled setter, this goes through the gated lookup. A
            // dimension set before the user opts in never reaches the real tracker.
            TrackHelper.GetTracker().SetCustomDimension(val, dimension);
        }
        
        public static void SetUserProfile(string val, string attrib)
        {
            // The same gating applies here: profile values set while opted out go to NullTracker.
            TrackHelper.GetTracker().SetUserProfile(val, attrib);
        }

        /// <summary>
        /// Flattens a dictionary to "key:value" pairs joined by commas. For example,
        /// {"Side":"Left","Level":"3"} gives "Side:Left,Level:3". A null dictionary gives null and
        /// an empty one gives an empty string. TrimEnd drops every trailing comma, including any
        /// that end the last value.
        /// </summary>
        public static string GetLine(Dictionary<string,string> d)
        {
            if (d == null )
                return null;
            StringBuilder sb = new StringBuilder();
            // Pairs are written in the order the dictionary enumerates them. A null value appends
            // nothing after the colon, so {"A":null} gives "A:".
            foreach(KeyValuePair<string,string> kv in d)
            {
                sb.Append( kv.Key ).Append(":").Append(kv.Value).Append(',');
            }
            string returnString = sb.ToString();
            returnString = returnString.TrimEnd(new char[] { ',' });
            return returnString;
        }
    }
      

    /// <summary>
    /// Event category names as sent to the trackers. Changing a returned string changes how
    /// existing reports group their events.
    /// </summary>
    public struct EventCategory
    {
        /// <summary>
        /// The property names do not always match the strings they return. For example,
        /// SelectProgram returns "ProgramSelected" and Favorites returns "FavoriteEdited", so
        /// search for the returned string when matching events to reports.
        /// </summary>
        public static string SelectProgram
        {
            get { return "ProgramSelected"; }
        }

        public static string QuickButton
        {
            get { return "QuickButtonSelected"; }
        }

        public static string VolumeChanged
        {
            get { return "VolumeChanged"; }
        }

        public static string StreamerVolumeChange
        {
            get { return "StreamerVolumeChange"; }
        }

        public static string SplitVolumeAccessed
        {
            get { return "SplitVolumeAccessed"; }
        }

        public static string SoundEnhancerEdited
        {
            get { return "SoundEnhancerEdited"; }
        }

        public static string SoundEnhancerAccessed
        {
            get { return "SoundEnhancerAccessed"; }
        }

        public static string ProgramOverViewAccessed
        {
            get { return "ProgramOverViewAccessed"; }
        }

        public static string ProgramOverView
        {
            get { return "ProgramOverView"; }
        }

        public static string ProgramEdited
        {
            get { return "ProgramEdited"; }
        }

        public static string Favorites
        {
            get { return "FavoriteEdited"; }
        }

        public static string CloseTermsAndConditions
        {
            get { return "CloseTermsAndConditions";}
        }

        public static string FittingRequestFinished
        {
            get { return "FittingRequestFinished"; }
        }

        public static string NotificationOpened
        {
            get { return "NotificationOpened"; }
        }

        public static string FirmwareUpdateInstalled
        {
            get { return "FirmwareUpdateInstalled"; }
        }

        public static string FineTuningInstalled
        {
            get { return "FineTuningInstalled"; }
        }

        public static string GuidingTips
        {
            get { return "GuidingTips"; }
        }

        public static string Onboarding
        {
            get { return "Onboarding"; }
        }

        public static string VolumeMuted
        {
            get { return "VolumeMuted"; }
        }

        /// <summary>
        /// Returns the category string "DemoMode". This property belongs to EventCategory and is
        /// separate from TrackHelper.DemoMode.
        /// </summary>
        public static string DemoMode
        {
            get { return "DemoMode"; }
        }

        public static string TSGEdited
        {
            get { return "TSGEdited"; }
        }

        /// <summary>
        /// WatchTracker does not use this category. Watch events keep their feature categories and
        /// are told apart by the Watch source dimension.
        /// </summary>
        public static string Watch
        {
            get { return "Watch"; }
        }

        /// <summary>
        /// RFTPackageReceived, RSRPackageReceived and RFUPackageReceived all send events in this
        /// category.
        /// </summary>
        public static string PackageReceived
        {
            get { return "PackageReceived"; }
        }

        public static string ChargingStatusChanged
        {
            get { return "ChargingStatusChanged"; }
        }

        public static string MixinStatusChanged
        {
            get { return "MixinStatusChanged"; }
        }
        public static string FindMyHearingAids
        {
            get { return "FindMyHearingAids"; }
        }

        public static string FittingRating
        {
            get { return "FittingRating"; }
        }

        public static string OptimizeMFI
        {
            get { return "OptimizeMFI"; }
        }
    }

    public static class QuickButtonTracker
    {
        /// <summary>
        /// TrimStart removes any leading characters found in the set of letters in "SmartButton",
        /// not the exact prefix. "SmartButton3" becomes "3". A null buttonId throws before any
        /// event is sent.
        /// </summary>
        public static void Selected(int environment, int index, string buttonId, string attrib, string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {
            // Worked example: environment 2, index 1 and "SmartButton3" give
            // {"ProgramIndex":"1","Environment":"2","Button ID":"3"}. "Button2" also becomes "2",
            // because every letter in "Button" is in the trimmed set. This payload uses the key
            // "Environment", not "EnvironmentID".
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"ProgramIndex", index.ToString() },
                    {"Environment", environment.ToString()},
                    {"Button ID", buttonId.TrimStart("SmartButton".ToCharArray())}
                };
            // attrib is passed through from the caller. WatchTracker.QuickButton fills it with
            // "Activated" or "Deactivated".
            TrackHelper.Event(EventCategory.QuickButton, "Activity", attrib, dic, sourceDimension);
        }
    }

    public static class NavigationTracker
    {
        /// <summary>
        /// Maps tab indices 0 to 3 to page names. Any other index is reported as "Unknown page"
        /// rather than being dropped.
        /// </summary>
        public static void Navigation(int index)
        {
            
            string page;
            // For example, index 2 reports the page "MyMenu", and index 7 or -1 reports "Unknown
            // page".
            switch (index)
            {
                case 0: page = "Home";
                    break;
                case 1: page = "Connectivity";
                    break;
                case 2: page = "MyMenu";
                    break;
                case 3: page = "MoreMenu";
                    break;
                default: page = "Unknown page";
                    break;
            }
            TrackHelper.Page( page );
        }

        public static void Navigation(string pageName)
        {

            // The name is passed through as is. Pages reported this way are not limited to the
            // four names the int overload can produce.
            TrackHelper.Page(pageName);
        }
    }

    public static class ProgramTracker
    {
        public static void ChangedProgram(int index, uint environment,string originated, bool isInFavorite, string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {
            // The uint environment goes in as its decimal text under "EnvironmentID". The program
            // index is signed here, while most other trackers use uint.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"ProgramIndex", index.ToString() },
                    {"EnvironmentID", environment.ToString()},
                    {"ProgramType", TrackHelper.ProgramType(isInFavorite)}
                };
            // The caller's originated value becomes the attribute under the "Method" activity
            // type. WatchTracker.ProgramChanged passes "Watch".
            TrackHelper.Event(EventCategory.SelectProgram, "Method", originated, dic, sourceDimension);
        }
    }

    public static class FavoriteTracker
    {
        /// <summary>
        /// The sourceScreen flag is false for the sound enhancer and true for the program editor.
        /// </summary>
        public static void FavoriteAdded(uint environment, uint programID, string attrib, string name = "N/A", string autoActivate = "N/A", 
            string locationAdded = "N/A", bool sourceScreen = false)
        {
            string sourceScreenText = sourceScreen == false ? "SoundEnhancer" : "ProgramEditor";
            // name, autoActivate and locationAdded default to "N/A", so a call that passes only
            // the IDs still sends all six keys.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"Environment", environment.ToString() },
                    {"Program", programID.ToString()},
                    {"Name", name},
                    {"LocationAdded", locationAdded },
                    {"AutoActivationFavoriteLocation", autoActivate },
                    {"SourceScreen", sourceScreenText }
                };
            // No source is passed, so favorite events always carry the SmartPhone default.
            TrackHelper.Event(EventCategory.Favorites, "Action", attrib, dic);
        }
    }

    public static class SoundEnhancerTracker
    {
        public static void Accessed(uint environment, uint programID, bool isInFavorite)
        {
            // programID is sent under "ProgramIndex", the same key ChangedProgram uses for its
            // index.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"ProgramIndex", programID.ToString() },
                    {"EnvironmentID", environment.ToString()},
                    {"ProgramType", TrackHelper.ProgramType(isInFavorite)}
                };
            // The activity type is null here, unlike the other sound enhancer events, which use
            // "Activity". The SmartPhone default applies because no source is passed.
            TrackHelper.Event(EventCategory.SoundEnhancerAccessed, null, "Accessed", dic);
        }

        /// <summary>
        /// Reports only the first band that changed, checking bass, then middle, then treble. If
        /// several bands change in one call, only one event is sent. If none changed, nothing is
        /// sent.
        /// </summary>
        public static void GainChange(int oldBass, int newBass, int oldMiddle, int newMiddle, int oldTrebble, int newTrebble, uint programID, uint environment, bool isInFavorite, string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {

            // Worked example: bass 2 to 4 with middle 0 to 1 sends one event, attribute "Bass"
            // with Bass "Increase", and the middle change is never reported.
            if (oldBass != newBass)
            {
                string action = TrackHelper.IncreaseDecrease(oldBass, newBass);
                // Only bassAction is given, so Middle and Treble keep their "N/A" defaults.
                SoundEnhancerEdited(programID, environment, "Bass", isInFavorite, action, sourceDimension: sourceDimension);

            }
            else if (oldMiddle != newMiddle)
            {
                string action = TrackHelper.IncreaseDecrease(oldMiddle, newMiddle);
                // Bands that were not checked are passed as "N/A" so each event carries exactly
                // one band action.
                SoundEnhancerEdited(programID, environment, "Middle", isInFavorite, bassAction: "N/A", middleAction: action, sourceDimension: sourceDimension);
            }
            else if (oldTrebble != newTrebble)
            {
                // Reached only when bass and middle are both unchanged.
                string action = TrackHelper.IncreaseDecrease(oldTrebble, newTrebble);
                SoundEnhancerEdited(programID, environment, "Treble", isInFavorite, bassAction: "N/A", middleAction: "N/A", trebbleAction: action, sourceDimension: sourceDimension);
            }
            else
            {
                // will happen when user uses telescopic and choses same values for both TSGs
            }
        }

        /// <summary>
        /// This and the next two methods each send a fixed attribute naming the feature and put the
        /// caller's setting string in that feature's field, leaving every other field "N/A".
        /// </summary>
        static public void NoiseChanged(string noiseSetting, uint environment, uint programID, bool isInFavorite, string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {
            SoundEnhancerEdited(programID, environment, "NoiseReduction", isInFavorite, noiseReduction: noiseSetting, sourceDimension: sourceDimension);         
        }

        static public void SpeechFocusChanged(string speechSetting, uint environment, uint programID, bool isInFavorite, string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {
            SoundEnhancerEdited(programID, environment, "SpeechFocus", isInFavorite, speechFocus: speechSetting, sourceDimension: sourceDimension);
        }

        static public void WindReductionChanged(string windSetting, uint environment, uint programID, bool isInFavorite, string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {
            SoundEnhancerEdited(programID, environment, "WindNoiseReduction", isInFavorite, windReduction: windSetting, sourceDimension: sourceDimension);
        }

        /// <summary>
        /// All action fields stay "N/A", so only the "Reset" attribute tells this event apart. No
        /// source is passed, so the SmartPhone default is used.
        /// </summary>
        public static void Reset(uint environment, uint programID, bool isInFavorite)
        {
            SoundEnhancerEdited(programID, environment, "Reset", isInFavorite);
        }


        /// <summary>
        /// Every field is always present in the payload. Fields that do not apply are "N/A", which
        /// keeps the event shape fixed across all edit types.
        /// </summary>
        public static void SoundEnhancerEdited(uint programID, uint environment, string attrib, bool isInFavorite, 
            string bassAction = "N/A", string middleAction = "N/A", string trebbleAction = "N/A",
            string noiseReduction = "N/A", string speechFocus = "N/A", string windReduction = "N/A", string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {
            // The key strings here, with their spelling, are exactly what the tracker records.
            // Changing one splits the reports into old and new keys.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"ProgramIndex", programID.ToString() },
                    {"EnvironmentID", environment.ToString()},
                    {"Bass",bassAction},
                    {"Middle",middleAction},
                    {"Trebble",trebbleAction},
                    {"NoiseReduction", noiseReduction},
                    {"SpeechFocus",speechFocus},
                    {"WindNoiseReduction", windReduction},
                    {"ProgramType", TrackHelper.ProgramType(isInFavorite)}
                };
            // Every sound enhancer edit goes through this one call, with activity type "Activity"
            // and the caller's attribute naming the edit.
            TrackHelper.Event(EventCategory.SoundEnhancerEdited, "Activity", attrib, dic, sourceDimension);
        }
    }
    
    public static class MuteTracker
    {
        public static void VolumeMuted(string side, bool muted, uint environment, int programID, bool isInFavorite, string deviceType, string sourceDimension = TrackHelper.CustomDimensionValueSmartPhone)
        {
            // true gives "Mute" and false gives "UnMute". The result is sent as the event
            // attribute.
            string status = (muted == true) ? "Mute" : "UnMute";
            // deviceType is sent under "StreamerType", while VolumeTracker sends its device value
            // under "StreamerID".
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"Side", side},
                    {"ProgramIndex", programID.ToString() },
                    {"EnvironmentID", environment.ToString()},
                    {"StreamerType", deviceType},
                    {"ProgramType", TrackHelper.ProgramType(isInFavorite)}
                };
            // The caller's source is passed on, so watch mutes carry the Watch dimension and phone
            // mutes the SmartPhone default.
            TrackHelper.Event(EventCategory.VolumeMuted, "Activity", status, dic, sourceDimension);
        }
    }
        

    public static class ProgramOverviewTracker
    {
        public static void Accessed()
        {
            // Sent with no attribute and no payload, so trackers must accept null for both.
            TrackHelper.Event(EventCategory.ProgramOverViewAccessed, "Accessed", null, null);
        }
    }

    public static class EditProgram
    {
        public static void ProgramEdited(uint environment, uint programID, bool isInFavorite, string attrib, string rename = "N/A",
            string editLocation = "N/A", string sourceScreen = "ProgramOverview")
        {
            // This payload uses "ProgramID" where the sound enhancer payloads use "ProgramIndex".
            // sourceScreen defaults to "ProgramOverview" rather than "N/A".
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"EnvironmentID", environment.ToString() },
                    {"ProgramID", programID.ToString()},
                    {"ProgramType", TrackHelper.ProgramType(isInFavorite)},
                    {"Rename", rename},
                    {"EditLocation", editLocation },
                    {"SourceScreen", sourceScreen }
                };
            // No source is passed, so program edits always carry the SmartPhone dimension.
            TrackHelper.Event(EventCategory.ProgramEdited, "Action", attrib, dic);
        }
    }

    public static class GuidingTipsTracker
    {
        public static void ReceiveOnBoarding(bool status)
        {
            // Maps the onboarding answer: false becomes "NoThanks" and true becomes "YesPlease".
            string action = status == false ? "NoThanks" : "YesPlease";
            // No payload is sent; the whole answer is in the attribute.
            TrackHelper.Event(EventCategory.Onboarding, "Action", action, null);
        }

        

        public static void GuidingTips(string source, string status)
        {
            // source is the only label. status becomes the event attribute.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"Source", source},
                };
            TrackHelper.Event(EventCategory.GuidingTips, "Action", status, dic);
        }
    }

    public static class TermsAndConditionTracker
    {
        public static void Close(string reason)
        {
            // The reason for closing goes under "From", the same key EnterFrom uses for where the
            // user came from.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"From", reason}
                };
            TrackHelper.Event(EventCategory.CloseTermsAndConditions, "Action", "Exit", dic);
        }

        public static void EnterFrom(string enterFrom)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"From", enterFrom}
                };
            // Entering also uses the CloseTermsAndConditions category. "Enter" and "Exit" in the
            // attribute are what tell the two apart.
            TrackHelper.Event(EventCategory.CloseTermsAndConditions, "Action", "Enter", dic);
        }

    }

    public static class VolumeTracker
    {
        /// <summary>
        /// Here the source parameter is named source instead of sourceDimension, but it is passed
        /// to Event the same way.
        /// </summary>
        public static void VolumeChanged(string side, int oldValue, int newValue, uint environment, int programID, string deviceType, bool isInFavorite, string source = TrackHelper.CustomDimensionValueSmartPhone)
        {
            // For example, old 4 and new 6 give "Increase". Equal values also give "Increase", so
            // callers should call this only after a real change.
            string action = TrackHelper.IncreaseDecrease(oldValue, newValue);

            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"StreamerID", deviceType},
                    {"Side", side},
                    {"ProgramIndex", programID.ToString() },
                    {"EnvironmentID", environment.ToString()},
                    {"ProgramType", TrackHelper.ProgramType(isInFavorite)}
                };
            TrackHelper.Event(EventCategory.VolumeChanged, "Activity", action, dic, source);
        }

        public static void Split(bool status, uint environment, int programID, string deviceType, bool isInFavorite, string source = TrackHelper.CustomDimensionValueSmartPhone)
        {
            // true gives "Access" and false gives "Collapse". This value becomes the attribute in
            // the SplitVolumeAccessed category.
            string action = status == true ? "Access" : "Collapse";

            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"ProgramIndex", programID.ToString() },
                    {"EnvironmentID", environment.ToString()},
                    {"StreamerID", deviceType },
                    {"ProgramType", TrackHelper.ProgramType(isInFavorite)},
                };
            TrackHelper.Event(EventCategory.SplitVolumeAccessed, "Action", action, dic, source);
        }
    }

    public static class RSRTracker
    {
        public static void FittingRequestFinished(string result, string leaveFrom, string summary="N/A")
        {
            // leaveFrom is stored under the key "LeaveFlow". summary defaults to "N/A" when the
            // caller has none.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"Summary", summary },
                    {"LeaveFlow", leaveFrom},
                };

            TrackHelper.Event(EventCategory.FittingRequestFinished, "Result", result, dic);
        }

        /// <summary>
        /// RFT, RSR and RFU packages all share the PackageReceived category. Only the "Type" value
        /// distinguishes them.
        /// </summary>
        public static void RFTPackageReceived(string receivedWhen, string type)
        {
            // The caller's receivedWhen text becomes the attribute under the "AppState" activity
            // type. The payload holds only the type.
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                {"Type", type },
            };

            TrackHelper.Event(EventCategory.PackageReceived, "AppState", receivedWhen, dic);
        }

        public static void RSRPackageReceived(string receivedWhen, string type)
        {
            // The body is the same as RFTPackageReceived, so events from the two methods cannot be
            // told apart except by the type string the caller passes.
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                {"Type", type },
            };

            TrackHelper.Event(EventCategory.PackageReceived, "AppState", receivedWhen, dic);
        }


        public static void FineTuningInstalled(string type, string leaveFrom, string result, string failReason = "N/A")
        {
            // failReason defaults to "N/A" and is sent under "ChecklistFail". The firmware event
            // sends its fail reason under "FailReason" instead.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"Type", type },
                    {"LeaveFlow", leaveFrom},
                    {"ChecklistFail", failReason}
                };
            TrackHelper.Event(EventCategory.FineTuningInstalled, "Result", result, dic);
        }
    }

    public static class DemoModeTracker
    {
        public static void Status(bool status)
        {
            // Only reports the change, as "Enter" or "Exit" with no payload. It does not set
            // TrackHelper.DemoMode.
            if (status == true)
            {
                TrackHelper.Event(EventCategory.DemoMode, "Action", "Enter", null);
            }
            else
            {
                TrackHelper.Event(EventCategory.DemoMode, "Action", "Exit", null);
            }
        }
    }

    public static class RFUTracker
    {
        public static void RFUPackageReceived(string receivedWhen, string type)
        {
            // Uses the shared PackageReceived category, the same as the RFT and RSR methods.
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                {"Type", type },
            };
            TrackHelper.Event(EventCategory.PackageReceived, "AppState", receivedWhen, dic);
        }

        public static void FirmwareUpdateInstalled( string leaveFrom, string result, string failReason = "NoFail")
        {
            // The dictionary is built even when the event is skipped below.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"LeaveFlow", leaveFrom},
                    {"FailReason", failReason},
                };
            // The event is skipped only when leaveFrom is empty and failReason is "AllChecksOK".
            // With the default "NoFail", it is always sent.
            if (leaveFrom != "" || failReason != "AllChecksOK")
                TrackHelper.Event(EventCategory.FirmwareUpdateInstalled, "Result", result, dic);
        }
    }

    /// <summary>
    /// Fans calls out to several trackers. Event, Page, Set, ForEveryEvent, PushToken and
    /// CreateAuthentication reach only trackers whose TrackInDemoMode returns true. Initialize,
    /// SetCustomDimension, SetUserProfile and SetOptedIn reach every tracker.
    /// </summary>
    public class MultiTracker : ITracker
    {
        /// <summary>
        /// The array passed in is stored, not copied. Changes the caller makes to its elements are
        /// seen by later calls, and trackers are called in array order.
        /// </summary>
        private ITracker[] trackers;

        public MultiTracker(ITracker[] trackers)
        {
            this.trackers = trackers;
        }

        /// <summary>
        /// Always returns an empty string, whatever the inner trackers return.
        /// </summary>
        public string CreateAuthentication(string firstName, string lastName, string email, string phoneNumber)
        {
            // Each inner tracker's return value is discarded.
            foreach (ITracker tracker in trackers)
            {
                if (tracker.TrackInDemoMode())
                    tracker.CreateAuthentication(firstName, lastName, email, phoneNumber);
            }
            return "";
        }

        public void Event(string category, string activityType, string attrib, Dictionary<string, string> eventData = null)
        {
            // Trackers are called one after another. If one throws, the loop stops and the
            // trackers after it miss the event.
            foreach (ITracker tracker in trackers )
            {
                if (tracker.TrackInDemoMode())
                    tracker.Event(category, activityType, attrib, eventData);
            }
        }

        public void ForEveryEvent(string name, string value)
        {
            foreach (ITracker tracker in trackers)
            {
                if (tracker.TrackInDemoMode())
                    tracker.ForEveryEvent(name, value);
            }
        }


        public void Initialize()
        {
            foreach (ITracker tracker in trackers)
            {
                // Not gated, so trackers that are excluded from events are still initialized.
                tracker.Initialize();
            }
        }

        public void Page(string PageNameToTrack)
        {
            foreach (ITracker tracker in trackers)
            {
                if (tracker.TrackInDemoMode())
                    tracker.Page(PageNameToTrack);
            }
        }

        public void PushToken(object token)
        {
            foreach (ITracker tracker in trackers)
            {
                if (tracker.TrackInDemoMode())
                    tracker.PushToken(token);
            }
        }

        public void Set(string name, string value)
        {
            foreach (ITracker tracker in trackers)
            {
                if (tracker.TrackInDemoMode())
                    tracker.Set(name, value);
            }
        }

        public void SetCustomDimension(string val, UserDimension dimension)
        {
            foreach (ITracker tracker in trackers)
            {
                // Dimensions reach every tracker, including the ones that Event skips.
                tracker.SetCustomDimension(val, dimension);
            }
        }

        public void SetUserProfile(string val, string attrib)
        {
            foreach (ITracker tracker in trackers)
            {
                tracker.SetUserProfile(val, attrib);
            }
        }

        public void SetOptedIn(bool analyticsAvailable)
        {
            foreach (ITracker tracker in trackers)
            {
                // The opt-in state reaches every inner tracker, so gated trackers are still told
                // when the user opts out.
                tracker.SetOptedIn(analyticsAvailable);
            }
        }
        /// <summary>
        /// Returns false, so a MultiTracker nested inside another MultiTracker receives none of the
        /// gated calls.
        /// </summary>
        public bool TrackInDemoMode()
        {
            return false;
        }
    }
   

    public static class TSGTracker
    {
        public static void SetNatureSound(uint programID, uint environment, string natureSound)
        {
            // Only NatureSounds gets the caller's value; every other TSG field is "N/A".
            TSGEdited(programID, environment, "Nature Sounds", natureSounds: natureSound);
        }

        public static void SetSoundVariation(uint programID, uint environment, string soundVariation)
        {
            TSGEdited(programID, environment, "Sound Variation", soundVariation: soundVariation);
        }

        public static void SetLowCutoffFrequency(uint programID, uint environment, string cutOff, string type)
        {
            // The low and high setters both send the attribute "Range". Which of RangeLow or
            // RangeHigh is not "N/A" tells them apart, and type goes under "Type".
            TSGEdited(programID, environment, "Range", rangeLow: cutOff, contextType: type);
        }

        public static void SetHighCutoffFrequency(uint programID, uint environment, string cutOff, string type)
        {
            TSGEdited(programID, environment, "Range", rangeHigh: cutOff, contextType: type);
        }

        /// <summary>
        /// As with the sound enhancer, unused fields are "N/A" so every TSG event has the same
        /// keys.
        /// </summary>
        static void TSGEdited(uint programID, uint environment, string action, string rangeLow = "N/A", string rangeHigh = "N/A",
                        string soundVariation = "N/A", string natureSounds = "N/A", string contextType = "N/A")
        {
            // programID is sent under "ProgramIndex", matching the sound enhancer payloads.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"ProgramIndex", programID.ToString() },
                    {"EnvironmentID", environment.ToString()},
                    {"RangeLow", rangeLow},
                    {"RangeHigh", rangeHigh},
                    {"SoundVariation",soundVariation},
                    {"NatureSounds",natureSounds},
                    {"Type", contextType}
                };
            // No source is passed, so these events carry the SmartPhone dimension.
            TrackHelper.Event(EventCategory.TSGEdited, "Action", action, dic);
        }
    }

    public static class WatchTracker
    {
        /// <summary>
        /// Only the left-side values feed the gain change. The right-side values are accepted but
        /// not reported.
        /// </summary>
        public static void Bass(int oldLeft, int newLeft, int oldRight, int newRight, uint environment, uint programIndex, bool isInFavorite)
        {
            // Middle and treble get zeros for both old and new, so only a bass change can be
            // reported. If newLeft equals oldLeft, nothing is sent.
            SoundEnhancerTracker.GainChange(oldLeft, newLeft, 0, 0, 0, 0, programIndex, environment, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void Middle(int oldLeft, int newLeft, int oldRight, int newRight, uint environment, uint programIndex, bool isInFavorite)
        {
            // The bass pair is 0 and 0, so GainChange's first check fails and it goes on to the
            // middle comparison.
            SoundEnhancerTracker.GainChange(0,0, oldLeft, newLeft, 0, 0, programIndex, environment, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void Treble(int oldLeft, int newLeft, int oldRight, int newRight, uint environment, uint programIndex, bool isInFavorite)
        {
            // Bass and middle are zeroed, so only the treble branch can fire.
            SoundEnhancerTracker.GainChange(0,0, 0, 0, oldLeft, newLeft, programIndex, environment, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void Noise(string featureName, uint environment, uint programID, bool isInFavorite)
        {
            // Only the Watch source differs from the phone-side call, so the category and payload
            // keys are the same.
            SoundEnhancerTracker.NoiseChanged(featureName, environment, programID, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void Speech(string featureName, uint environment, uint programID, bool isInFavorite)
        {
            SoundEnhancerTracker.SpeechFocusChanged(featureName, environment, programID, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void Wind(string featureName, uint environment, uint programID, bool isInFavorite)
        {
            SoundEnhancerTracker.WindReductionChanged(featureName, environment, programID, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }


        /// <summary>
        /// The device type is fixed to "Volume" for microphone mutes. StreamerMute passes the
        /// caller's deviceType instead.
        /// </summary>
        public static void MicrophoneMute(bool muted, uint environment, int programID, bool isInFavorite)
        {
            // Watch mutes always report "Both" sides.
            MuteTracker.VolumeMuted("Both", muted, environment, programID,isInFavorite, "Volume", TrackHelper.CustomDimensionValueWatch);
        }

        public static void StreamerMute(bool muted, uint environment, int programID, string deviceType, bool isInFavorite)
        {
            MuteTracker.VolumeMuted("Both", muted, environment, programID, isInFavorite, deviceType,TrackHelper.CustomDimensionValueWatch);
        }

        public static void MicrophoneVolume(int old_value, int new_value, uint environment, int programID,  string type, bool isInFavorite)
        {
            // Always reported for "Both" sides. type goes under "StreamerID" in the volume
            // payload.
            VolumeTracker.VolumeChanged("Both", old_value, new_value, environment, programID, type, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void StreamerVolume(int old_value, int new_value, uint environment, int programID,  string deviceType, bool isInFavorite)
        {
            VolumeTracker.VolumeChanged("Both", old_value, new_value, environment, programID, deviceType, isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void ProgramChanged(int index, uint environment, bool isInFavorite)
        {
            // "Watch" becomes the originated attribute, so watch program changes are marked both
            // in the attribute and in the source dimension.
            ProgramTracker.ChangedProgram( index,  environment,  "Watch", isInFavorite, TrackHelper.CustomDimensionValueWatch);
        }

        public static void QuickButton(int environment, int index, string buttonId, bool status)
        {
            // Watch quick-button events send "Activated" or "Deactivated" as the attribute instead
            // of a caller-supplied string.
            string temp = status == true ? "Activated" : "Deactivated";
            // A null buttonId makes QuickButtonTracker.Selected throw while building its payload,
            // so no event is sent.
            QuickButtonTracker.Selected(environment, index, buttonId, temp, TrackHelper.CustomDimensionValueWatch);
        }
    }

    public static class NotificationTracker
    {
        public static void NotificationOpened(string type, string source, string decision)
        {
            // The decision becomes the attribute. type and source are the only labels.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"Type", type },
                    {"Source", source},
                };

            TrackHelper.Event(EventCategory.NotificationOpened, "Action", decision, dic);
        }
    }

    public class ChargingTracker
    {
        public static void BatteryChargingChanged(string side, int level, bool action)
        {
            // level is sent as its decimal text, for example 85 becomes "85". No range check is
            // made, so values outside 0 to 100 are sent as is.
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"Ear", side },
                    {"BatteryLevel(%)", level.ToString()},
                };

            TrackHelper.Event(EventCategory.ChargingStatusChanged, "Action", BoolToChargingStatus(action), dic);
        }

        private static string BoolToChargingStatus(bool status)
        {
            // true gives "ChargingStarted" and false gives "ChargingStopped".
            return status == true ? "ChargingStarted" : "ChargingStopped";
        }
    }

    public static class MixInTracker
    {
        public static void MixInStatusChanged(uint environment, uint programID, bool inCall, bool mixInActive)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"ProgramIndex", programID.ToString()},
                    {"EnvironmentID", environment.ToString()},
                };

            // The attribute is computed from both flags. For example, inCall false and mixInActive
            // true gives "Media".
            TrackHelper.Event(EventCategory.MixinStatusChanged, "Type", GetMixinTrackingText(inCall, mixInActive), dic);
        }

        /// <summary>
        /// Reports "Phone" when mix-in is active during a call and "Media" when it is active
        /// outside one. Whenever mix-in is inactive, it reports "No Mixin" regardless of the call
        /// state.
        /// </summary>
        private static string GetMixinTrackingText(bool inCall, bool mixInActive)
        {
            if (mixInActive)
            {
                if (inCall)
                    return "Phone";
                else
                    return "Media";
            }
            else
                return "No Mixin";
                
            
        }
                
        
    }

    public static class FinderTracker
    {
        public static void FindMyHearingAidsDecision(string decision)
        {
            // The decision is sent as the attribute with no payload.
            TrackHelper.Event(EventCategory.FindMyHearingAids, "Decision", decision, null);
        }
    }

    public static class FittingRating
    {
        public static void FittingRatingSucceded(string source, string satisfactionLevel, string answer)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>
                {
                    {"SatisfactionLevel", satisfactionLevel},
                    {"Answer", answer},
                };

            // The activity type is the fixed text "Source", and the caller's source is the
            // attribute.
            TrackHelper.Event(EventCategory.FittingRating, "Source", source, dic);
        }
    }

    public static class OptimizeMFITracker
    {
        public static void OptimizeMFIChanged(bool result) {
            // true gives "ON" and false gives "OFF". The event carries no payload.
            var resultString = result ? "ON" : "OFF";
            TrackHelper.Event(EventCategory.OptimizeMFI, "Result", resultString, null);
        }
    }



}
