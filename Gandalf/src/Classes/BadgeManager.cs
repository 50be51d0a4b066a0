/*
 * Keeps badge counts per notification key. They are loaded lazily from a JSON file through the
 * file system adapter on first access and written back only when Save is called. SetCount changes
 * the in-memory dictionary and raises TotalChanged, while GetTotal and GetMyBrandNameTotal sum
 * either all counts or the branded subset. SyncMyBrandNameTotal clears the consent count once a
 * 14-day grace period has passed, counted from a start time stored in user settings, so it depends
 * on Initialize having finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud;
using Common;
using Gandalf.ROS.Common;
using MvvmCross.Platform;
using Newtonsoft.Json;
using Persistence;

namespace Gandalf.Classes
{
    public class BadgeManager
    {
        /// <summary>
        /// Raised after each SetCount, including one that removes a key that was never stored; Load
        /// and Save do not raise it.
        /// </summary>
        public event EventHandler TotalChanged;

        /// <summary>
        /// Each value equals its own identifier through nameof, and these strings are the keys
        /// written to the JSON file. Renaming a constant therefore leaves counts saved under the
        /// old name out of GetTotal(key) and GetMyBrandNameTotal, though GetTotal() still sums
        /// them.
        /// </summary>
        public const string CloudUpdatesAndRequests = nameof(CloudUpdatesAndRequests);
        public const string RftPushCountKey = nameof(RftPushCountKey);
        public const string RfuPushCountKey = nameof(RfuPushCountKey);
        public const string RfuPushDemoCountKey = nameof(RfuPushDemoCountKey);
        public const string RftRatingPushCountKey = nameof(RftRatingPushCountKey);
        public const string RftRatingDemoCountKey = nameof(RftRatingDemoCountKey);
        public const string ConsentCountKey = nameof(ConsentCountKey);
        const string Filename = "NotificationsManager.json";

        /// <summary>
        /// These keys make up GetMyBrandNameTotal; the two demo count keys are left out.
        /// </summary>
        private static readonly string[] MyBrandNameKeys =
        {
            CloudUpdatesAndRequests,
            RftPushCountKey,
            ConsentCountKey,
            RfuPushCountKey,
            RftRatingPushCountKey
        };

        private IFileSystemAdapter fileSystemAdapter;
        
        private Dictionary<string, int> countsDictionary;
		private IPersistenceManager _persistenceManager;

        /// <summary>
        /// Added to the stored start time in GracePeriodHasExpired.
        /// </summary>
        private TimeSpan Interval { get; set; } = TimeSpan.FromDays(14);

        private void OnTotalChanged()
        {
            TotalChanged.Raise(this);
        }

        private readonly object fsLock = new object();
        private readonly object dicLock = new object();

        public BadgeManager()
        {
			Initialize();
        }

		/// <summary>
		/// async void: callers are not told when it ends, and _persistenceManager stays null until
		/// the await completes.
		/// </summary>
		private async void Initialize()
		{
            _persistenceManager = await Singleton.Get<IPersistenceManager>();
			
			// Each constructed BadgeManager adds one more handler to this static event.
			DemoModeHelper.IsInDemoModeChanged += (sender, e) => ROSCacheHelper.UpdateNotificationsCount();
		}

        /// <summary>
        /// Resolved from the Mvx container on first use under a double-checked lock, then cached
        /// for this instance.
        /// </summary>
        IFileSystemAdapter FileSystemAdapter
        {
            get
            {
                if (fileSystemAdapter == null)
                {
                    lock (fsLock)
                    {
                        if (fileSystemAdapter == null)
                            fileSystemAdapter = Mvx.GetSingleton<IFileSystemAdapter>();
                    }
                }
                return fileSystemAdapter;
            }
        }

        /// <summary>
        /// Loaded once under a double-checked lock. Reads and writes of the dictionary itself are
        /// not locked.
        /// </summary>
        Dictionary<string,int> CountsDictionary
        {
            get
            {
                if (countsDictionary == null)
                {
                    lock (dicLock)
                    {
                        if (countsDictionary == null)
                        {
                            countsDictionary = Load();
                        }
                    }
                }
                return countsDictionary;
            }
        }

        public int GetTotal()
        {
            // Sums every stored count, demo keys included; an empty dictionary gives 0.
            return CountsDictionary.Sum(kv => kv.Value);
        }

        public int GetTotal(string key)
        {
            int count;
            if (CountsDictionary.TryGetValue(key, out count))
                return count;
            return 0;
        }

        /// <summary>
        /// With ConsentCountKey 2, RfuPushDemoCountKey 3 and CloudUpdatesAndRequests 1 stored,
        /// GetTotal() is 6 and this returns 3.
        /// </summary>
        public int GetMyBrandNameTotal()
        {
            return CountsDictionary.Where(kv => MyBrandNameKeys.Contains(kv.Key)).Sum(kv => kv.Value);
        }

        public void SetCount(int count, string key)
        {
            // An empty or whitespace-only key also throws ArgumentNullException, not
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "Count must be 0 or higher");
            }

            // A zero count removes the key, so only positive counts are stored and saved.
            if (count == 0)
            {
                CountsDictionary.Remove(key);
            }
            else
            {
                CountsDictionary[key] = count;
            }

            OnTotalChanged();
        }

        /// <summary>
        /// Counts are written to the file only when Save is called; SetCount alone does not write
        /// them.
        /// </summary>
        public void Save()
        {            
            FileSystemAdapter.WriteText(Filename, JsonConvert.SerializeObject(CountsDictionary));
        }

        public void SyncMyBrandNameTotal()
        {
            // Only the consent count is reconciled here, and the change is not written to the file
            // until Save is called.
            SyncConsentGracePeriod();
        }

        Dictionary<string,int> Load()
        {
            var stringValue = FileSystemAdapter.ReadText(Filename);

            Dictionary<string,int> result;

            // Null or empty file text yields an empty dictionary, so every total starts at 0.
            if (!string.IsNullOrEmpty(stringValue))
                result = JsonConvert.DeserializeObject<Dictionary<string,int>>(stringValue);
            else
                result = new Dictionary<string, int>();

            return result;
        }

        void SyncConsentGracePeriod()
        {
            var currentBadgeCount = GetTotal(ConsentCountKey);
            // The && short-circuits, so the start time is read from settings only when a consent
            // badge is counted. With a start time of day 0, the badge is cleared once the current
            // time is strictly after day 14.
            if (currentBadgeCount > 0 && GracePeriodHasExpired(DateTime.UtcNow))
            {
                SetCount(0, ConsentCountKey);
            }
        }

        bool GracePeriodHasExpired(DateTime currentUtcTime)
        {
            // With no stored start time, MinValue plus 14 days is in the past, so the grace period
            // counts as expired.
            var startPlusGracePeriod = UtcStartTime + Interval;
            return currentUtcTime > startPlusGracePeriod;
        }

        DateTime UtcStartTime
        {
            get
            {
                // Needs _persistenceManager to have been set by Initialize. The stored text must
                // parse under the invariant culture, or DateTime.Parse throws.
                string value = _persistenceManager.GetUserSettingAsString("Gandalf.Consent.ConsentRule.CurrentUtcStartTimeKey");
                if (string.IsNullOrEmpty(value))
                    return DateTime.MinValue;
                else
                    return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
