/*
 * Plain record of one favourite as FavoritesDataAccess keeps it: the whole list is serialised to
 * JSON with Json.NET under a single user setting and read back when that class is built, so each
 * property name is also a stored field name. Renaming a property leaves values stored under the
 * old name unread, and the property keeps its default.
 */
using System;

namespace Gandalf
{
    /// <summary>
    /// Stored form of a Favorite: plain values only, volumes and gains split per side.
    /// </summary>
    public class FavoriteDb
    {
        /// <summary>
        /// 0 marks a favourite not saved yet. SaveFavorite replaces the stored favourite with the
        /// same id; for an id not found, it assigns one above the highest stored id, or 1 on an
        /// empty list.
        /// </summary>
        public int Id { get; set; }
        public string FriendlyName { get; set; }
        public DateTime Created { get; set; }
        public uint ProgramIndex { get; set; }
        public uint ProgramEnvironmentId { get; set; }
        public bool IsSelected { get; set; }
        public bool IsDemo { get; set; }
        public bool MutedDeviceLeft { get; set; }
        public bool MutedDeviceRight { get; set; }
        public bool MutedHearingLeft { get; set; }
        public bool MutedHearingRight { get; set; }
        /// <summary>
        /// Byte-sized, so each side's volume lies between 0 and 255.
        /// </summary>
        public byte VolumeDeviceLeft { get; set; }
        public byte VolumeDeviceRight { get; set; }
        public byte VolumeHearingLeft { get; set; }
        public byte VolumeHearingRight { get; set; }
        public int LeftBass { get; set; }
        public int RightBass { get; set; }
        public int LeftMiddle { get; set; }
        public int RightMiddle { get; set; }
        public int LeftTreble { get; set; }
        public int RightTreble { get; set; }
        public string LowpassCutoffFrequency { get; set; }
        public string HighpassCutoffFrequency { get; set; }
        public string AmplitudeModulation { get; set; }
        public string NatureSoundsUnified { get; set; }
        public string NoiseValue { get; set; }
        public string BeamwidthValue { get; set; }
        public string BandsplitValue { get; set; }
        public string WindValue { get; set; }
        public string SpeechValue { get; set; }
        public string ActiveSmartButtonKey { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
