/*
 * Extension methods on IPersistenceManager that read and write model user settings under fixed
 * keys. They cover entry-flow completion, the bimodal locked-in side, the left and right locked-in
 * instrument strings, the flag saying that locked-in instruments are used, and the model version.
 * Each getter and its setter share one name and differ only in their arguments.
 */
using Persistence;
using System;

namespace Model
{
    public static class ModelPersistenceSettingsExtension
    {
        const string LockedInInstrumentsStatus = "users.locked.in.instruments";
        const string BimodalLockedInKey = "users.bimodal.locked.in";
        const string ModelVersionKey = "users.model.version";

        public static string EmptyToNull(string value)
        {
            // Turns an empty stored string into null so callers need to test only one case;
            // ClearLockInInstruments stores empty strings, which read back here as null.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static bool EntryFlowCompleted(this IPersistenceManager persistenceManager)
        {
            return persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed");
        }

        public static void EntryFlowCompleted(this IPersistenceManager persistenceManager, bool completed)
        {
            persistenceManager.SetUserSetting("settings.entry.flow.completed", completed);
        }

        public static BimodalSide BimodalLockedIn(this IPersistenceManager persistenceManager)
        {
            var rawValue = persistenceManager.GetUserSettingAsString(BimodalLockedInKey);
            // A missing or empty setting reads as None instead of being passed to Enum.Parse.
            if (string.IsNullOrEmpty(rawValue)) {
                return BimodalSide.None;
            }
            // Enum.Parse accepts the names the setter writes, so "Left" gives BimodalSide.Left;
            // text that is neither a member name nor a number makes it throw.
            return (BimodalSide)Enum.Parse(typeof(BimodalSide), rawValue);
        }

        public static void BimodalLockedIn(this IPersistenceManager persistenceManager, BimodalSide side)
        {
            persistenceManager.SetUserSetting(BimodalLockedInKey, side.ToString());
        }

        public static string LockInLeftInstrument(this IPersistenceManager persistenceManager)
        {
            return EmptyToNull(persistenceManager.GetUserSettingAsString("model.locked.in.hi.left"));
        }

        public static void LockInLeftInstrument(this IPersistenceManager persistenceManager, string value)
        {
            persistenceManager.SetUserSetting("model.locked.in.hi.left", value);
        }

        public static string LockInRightInstrument(this IPersistenceManager persistenceManager)
        {
            return EmptyToNull(persistenceManager.GetUserSettingAsString("model.locked.in.hi.right"));
        }

        public static void LockInRightInstrument(this IPersistenceManager persistenceManager, string value)
        {
            persistenceManager.SetUserSetting("model.locked.in.hi.right", value);
        }

        /// <summary>
        /// Clears both sides and resets the flag, so afterwards AnyLockedInInstruments and
        /// UsesLockedInInstrument both return false.
        /// </summary>
        public static void ClearLockInInstruments(this IPersistenceManager persistenceManager)
        {
            LockInLeftInstrument(persistenceManager, "");
            LockInRightInstrument(persistenceManager, "");
            persistenceManager.SetUserSetting(LockedInInstrumentsStatus, false);
        }

        public static bool AnyLockedInInstruments(this IPersistenceManager persistenceManager)
        {
            // True if either side has a stored value; this checks the side strings, not the
            // LockedInInstrumentsStatus flag.
            return !string.IsNullOrEmpty(LockInLeftInstrument(persistenceManager)) || !string.IsNullOrEmpty(LockInRightInstrument(persistenceManager));
        }

        public static bool UsesLockedInInstrument(this IPersistenceManager persistenceManager)
        {
            return persistenceManager.GetUserSettingAsBool(LockedInInstrumentsStatus);
        }

        public static void UsesLockedInInstrument(this IPersistenceManager persistenceManager, bool usesLockedIn)
        {
            // Passing false clears both instrument strings as well as the flag; passing true only
            // sets the flag and leaves the stored sides as they are.
            if (!usesLockedIn)
                ClearLockInInstruments(persistenceManager);
            else
                persistenceManager.SetUserSetting(LockedInInstrumentsStatus, usesLockedIn);
        }

        public static void ModelVersion(this IPersistenceManager persistenceManager, int version)
        {
            persistenceManager.SetUserSetting(ModelVersionKey, version);
        }

        public static int ModelVersion(this IPersistenceManager persistenceManager)
        {
            return persistenceManager.GetUserSettingAsInt(ModelVersionKey);
        }
    }
}
