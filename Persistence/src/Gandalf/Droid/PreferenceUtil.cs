/*
 * Reads and writes values in the app's default shared preferences, with one typed getter per kind
 * of value and one typed save overload per kind. Each method looks up the default preferences from
 * the given context on every call, so nothing is cached here. The public save overloads pass their
 * value, plus filler values for the other slots, to one private writer. That writer uses the enum
 * to pick the single matching put call before applying the edit.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using System.Linq;
using Android.Preferences;

namespace Gandalf.Droid
{
    /// <summary>
    /// Preference util.
    /// </summary>
    public static class PreferenceUtil
    {
        /// <summary>
        /// Selects which of the private writer's three value arguments gets stored; the other two
        /// are ignored.
        /// </summary>
        public enum PreferenceType { isBoolean, isString, isInteger };

        public static IDictionary<string, object> GetPreferences(Context mContext)
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(mContext);
            // All returns every stored key with its value, whatever its stored type, so callers
            // can filter across kinds.
            IDictionary<string, object> map = prefs.All;
            return map;

        }

        public static string GetPreferenceAsString(Context mContext, string preferenceName)
        {
            ISharedPreferences prefs = PreferenceManager
                .GetDefaultSharedPreferences(mContext);

            // A missing key yields the empty string, so an absent key and a stored empty value
            // look the same.
            return prefs.GetString(preferenceName, "");
        }

        public static int GetPreferenceAsInt(Context mContext, string preferenceName)
        {
            ISharedPreferences prefs = PreferenceManager
                .GetDefaultSharedPreferences(mContext);

            // A missing key yields -1, which cannot be told apart from a stored -1.
            return prefs.GetInt(preferenceName, -1);
        }

        public static bool? GetPreferenceAsBoolNullable(Context mContext, string preferenceName)
        {
            ISharedPreferences prefs = PreferenceManager
                .GetDefaultSharedPreferences(mContext);

            // Checking Contains first lets callers tell an unset flag (null) from one saved as
            // false.
            if (!prefs.Contains(preferenceName))
                return null;

            return prefs.GetBoolean(preferenceName, false);
        }

        public static bool GetPreferenceAsBool(Context mContext, string preferenceName)
        {
            ISharedPreferences prefs = PreferenceManager
                .GetDefaultSharedPreferences(mContext);

            // A missing key reads as false; use the nullable variant when unset must differ from
            // false.
            return prefs.GetBoolean(preferenceName, false);
           
        }

    

        public static void SavePreference(Context mContext, string preferenceName, int preferenceValue)
        {
            SavePreference(mContext, preferenceName, preferenceValue, "", false, PreferenceType.isInteger);
        }



        public static void SavePreference(Context mContext, string preferenceName, string preferenceValue)
        {
            SavePreference(mContext, preferenceName, -1, preferenceValue, false, PreferenceType.isString);
        }


        public static void SavePreference(Context mContext, string preferenceName, bool preferenceValue)
        {
            SavePreference(mContext, preferenceName, -1, "", preferenceValue, PreferenceType.isBoolean);
        }

        private static void SavePreference(Context mContext, string preferenceName, int preferenceVal,
            string preferenceValStr, bool preferenceValBool, PreferenceType preferenceType)
        {
            ISharedPreferences prefs = PreferenceManager
                .GetDefaultSharedPreferences(mContext);

            ISharedPreferencesEditor editor = prefs.Edit();

            switch (preferenceType)
            {
                case PreferenceType.isString:
                        editor.PutString(preferenceName, preferenceValStr);
                    break;
                case PreferenceType.isInteger:
                    editor.PutInt(preferenceName, preferenceVal);
                        break;
                case PreferenceType.isBoolean:
                    editor.PutBoolean(preferenceName, preferenceValBool);
                    break;
        

            }

            // Apply updates the in-memory preferences at once and writes to disk in the
            // background, without reporting any failure.
            editor.Apply();
        }
    }
}
