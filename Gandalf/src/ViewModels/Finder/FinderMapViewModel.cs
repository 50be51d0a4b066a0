/*
 * Holds the marker the user pressed on the finder map, and precomputes two display strings for its
 * time when that marker is set. HiAnnotationModel is the per-marker data: title, icon, position
 * and time, plus fixed light-theme styling for both normal and selected looks.
 */
using System;
using Gandalf.ViewModels.Favorites;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Newtonsoft.Json;
using Persistence;
using Plugin.Geolocator.Abstractions;

namespace Gandalf.ViewModels.Finder
{
    public class FinderMapViewModel : MapLocationViewModel
    {


        HiAnnotationModel pressedMarkerData;
        public string readableTimeString { get; set; }
        public string readableNewTimeString { get; set; }

        public FinderMapViewModel()
        {

        }

        public HiAnnotationModel PressedMarkerData
        {
            get { return pressedMarkerData; }
            // The value must not be null, because its PastTime is read right away. The two strings
            // are computed by a separate MapLocationViewModel instance and stored without change
            // notifications, so they are current only after this setter has run.
            set
            {
                pressedMarkerData = value;
                var myBase = new MapLocationViewModel();
                this.readableTimeString = myBase.GetHumanReadableTimeDifferenceFromNow(pressedMarkerData.PastTime);
                this.readableNewTimeString = myBase.GetTimeString(pressedMarkerData);
            }
        }

    }

    public class HiAnnotationModel
    {
        public string Title { get; set; }
        /// <summary>
        /// Styling members have no setters and read the light theme on every access.
        /// </summary>
        public FontStyle TitleFontStyle { get { return SharedThemeManager.LightTheme.FontStyles.Button1; } }
        public String Icon { get; set; }

        public Position Location { get; set; }

        public DateTime PastTime { get; set; }

        public bool IsSelected { get; set; }
        #region COLORS
        public PelnoDor IconTextColor { get { return SharedThemeManager.LightTheme.Element; } }
        public PelnoDor BorderColor { get { return SharedThemeManager.LightTheme.Divider; } }
        public PelnoDor BackgroundColor { get { return SharedThemeManager.LightTheme.BackgroundDialog; } }
        public PelnoDor SelectedIconTextColor { get { return SharedThemeManager.LightTheme.Background; } }
        public PelnoDor SelectedBorderColor { get { return SharedThemeManager.LightTheme.Background; } }
        public PelnoDor SelectedBackgroundColor { get { return SharedThemeManager.LightTheme.Brand; } }
        #endregion
    }
}
