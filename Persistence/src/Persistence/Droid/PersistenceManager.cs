/*
 * Backs the shared persistence interface on Android with two stores: user settings live in the
 * default shared preferences through PreferenceUtil, and feature records come from a SQLite
 * database file in the Personal folder. The database file is copied out of a bundled raw resource
 * the first time a connection is requested and is reused afterwards. Each setter saves first and
 * then raises OnUserSettingChanged with the key, so handlers already see the new value. Firmware
 * data is read as plain text files from a fixed device folder.
 */
using System;
using System.Collections.Generic;

using System.IO;

using SQLite;
using Common;

using Environment = System.Environment;
using Path = System.IO.Path;
using File = System.IO.File;
using Stream = System.IO.Stream;
using System.Linq;
using Android.Content;
using Gandalf.Droid;

namespace Persistence.Droid
{
    internal class PersistenceManager : IPersistenceManager
    {
        private Context mContext;

        public PersistenceManager(Context mContext)
        {
            this.mContext = mContext;
        }

        public string MainBundleIdentifier => mContext.PackageName;

        /// <summary>
        /// Raised with the key name after any SetUserSetting overload has stored its value.
        /// </summary>
        public event UserSettingChanged OnUserSettingChanged;

        private List<Feature> GetFeaturesForCriteria(string criteria, params object[] args)
        {
            // Called so that the database file exists before the query runs; the returned
            // connection is closed at once, and a fresh connection on the same path performs the
            // query.
            SQLiteConnection db = GetConnectionAndroid();

            if (db != null)
            {
                db.Close();
                string sql = PersistenceGlobals.GetFeaturesSQL(criteria);
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var path = Path.Combine(folder, PersistenceGlobals.FeatureDatabaseFilename);
                SQLiteConnection db2 = new SQLiteConnection(path, true);
                // The values in args fill the ? placeholders of the criteria in order.
                var features = db2.Query<Feature>(sql, args);
                db2.Close();

                return features;
            }
            else return null;
        }

        public List<Feature> GetFeatures(string platform, string pricePoint, uint[] environmentIds)
        {
            // The ids are written straight into the SQL text rather than bound as parameters; for
            // {3, 7} the clause becomes "(3,7)", and an empty array gives "()".
            var environmentCriteria = "(" + string.Join(",", environmentIds) + ")";
            var fullCriteria = "Platform.Name=? and Environment.EnvironmentId in " + environmentCriteria +
                               " and PricePoint.Name= ?";

            // platform binds the first ?, and pricePoint binds the second.
            return GetFeaturesForCriteria(fullCriteria, platform, pricePoint);
        }

        public KeyValuePair<string, object>[] GetUserSettingsForStringWildCard(string wildCard)
        {
            var preferences = PreferenceUtil.GetPreferences(mContext);

            // Matches any key that contains wildCard as a plain, case-sensitive substring, not as
            // a pattern; for example, "gocr" matches both "gocr_a" and "x_gocr".
            var gocrKeys = preferences.Where(x => x.Key.Contains(wildCard)).Select(x => new KeyValuePair<string, object>(x.Key.ToString(),
                x.Value)).ToArray();
            return gocrKeys;
        }

        public string GetUserSettingAsString(string preferenceName)
        {
            return PreferenceUtil.GetPreferenceAsString(mContext, preferenceName);
        }

        public int GetUserSettingAsInt(string preferenceName)
        {
            return PreferenceUtil.GetPreferenceAsInt(mContext, preferenceName);
        }

        public bool GetUserSettingAsBool(string preferenceName)
        {
            return PreferenceUtil.GetPreferenceAsBool(mContext, preferenceName);
        }

        public bool? GetUserSettingAsBoolNullable(string preferenceName)
        {
            return PreferenceUtil.GetPreferenceAsBoolNullable(mContext, preferenceName);
        }

        public void SetUserSetting(string preferenceName, string preferenceValue)
        {
            PreferenceUtil.SavePreference(mContext, preferenceName, preferenceValue);
            OnUserSettingChanged?.Invoke(preferenceName);
        }

        public void SetUserSetting(string preferenceName, int preferenceValue)
        {
            PreferenceUtil.SavePreference(mContext, preferenceName, preferenceValue);
            OnUserSettingChanged?.Invoke(preferenceName);
        }

        public void SetUserSetting(string preferenceName, bool preferenceValue)
        {
            PreferenceUtil.SavePreference(mContext, preferenceName, preferenceValue);
            OnUserSettingChanged?.Invoke(preferenceName);
        }

        public void FlushUserSettings()
        {

        }

        public void OnManagerSystemShutdown()
        {
            
        }

        public void OnManagerSystemReady()
        {
            
        }

        private SQLiteConnection GetConnectionAndroid()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var path = Path.Combine(folder, PersistenceGlobals.FeatureDatabaseFilename);
            System.Console.WriteLine(path);

            // The copy happens only when the file is absent, so an existing database file is never
            // replaced by the bundled one.
            if (!File.Exists(path))
            {
                Stream inputStream = mContext.Resources.OpenRawResource(Resource.Raw.featuredbP5D1);
                FileStream outputStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);               
                ReadWriteStream(inputStream, outputStream);
            }

            SQLiteConnection db = new SQLiteConnection(path, true);
            return db;
        }

        private void ReadWriteStream(Stream readStream, Stream writeStream)
        {
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            // Copies in 256-byte chunks until Read returns 0 at end of stream, writing only
            // bytesRead bytes each time because the last chunk may be partial.
            int bytesRead = readStream.Read(buffer, 0, Length);
            // write the required bytes
            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);
            }
            // Closes both streams, so the caller must not use them afterwards.
            readStream.Close();
            writeStream.Close();
        }

        public string GetFirmwareUpdateData()
        {
            return GetFirmwareData("update.rfu");
        }

        public string GetFirmwareRestoreData()
        {
            return GetFirmwareData("restore.rfu");
        }

        private string GetFirmwareData(string filename)
        {
            var folder = "/data/local/tmp/";

            try
            {
                // Only a missing file maps to null; other errors, such as a missing folder or
                // denied access, still throw.
                return File.ReadAllText(Path.Combine(folder, filename));
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
    }
}
