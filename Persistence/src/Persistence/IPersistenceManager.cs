using System.Collections.Generic;
using Common;

namespace Persistence
{
    /// <summary>
    /// Raised with the name of a user setting after it was written.
    /// </summary>
    public delegate void UserSettingChanged(string preferenceName);

    /// <summary>
    /// The app's user settings, kept by the platform. Unset settings read as "", -1 and false.
    /// </summary>
    public interface IPersistenceManager : IManager
    {
        event UserSettingChanged OnUserSettingChanged;

        KeyValuePair<string, object>[] GetUserSettingsForStringWildCard(string wildCard);

        string GetUserSettingAsString(string preferenceName);

        int GetUserSettingAsInt(string preferenceName);

        bool GetUserSettingAsBool(string preferenceName);

        bool? GetUserSettingAsBoolNullable(string preferenceName);

        void SetUserSetting(string preferenceName, string preferenceValue);

        void SetUserSetting(string preferenceName, int preferenceValue);

        void SetUserSetting(string preferenceName, bool preferenceValue);

        void FlushUserSettings();
    }
}
