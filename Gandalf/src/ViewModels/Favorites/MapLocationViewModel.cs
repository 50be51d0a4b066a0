/*
 * Backs a map screen that shows the user's location and details of a marked place: it holds the
 * map mode chosen by a two-segment control, the current position, a GPS availability flag and two
 * text labels. SetCurrentPosition subscribes to the singleton ILocationManager's events and starts
 * listening. From then on its handlers keep GPSAvailableOverlay and CurrentPosition in step with
 * connection, location, position and error events, until Unhook (also reached through Dispose)
 * stops listening and detaches them. Separate helpers turn a past time into a localized "last
 * seen" phrase, choosing between now and a marker's stored time from the connection state of the
 * hearing instruments.
 */
using System;
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using System.Globalization;
using MvvmCross.Core.ViewModels;
using Plugin.Geolocator.Abstractions;
using Gandalf.Location;
using Geofence.Plugin.Abstractions;
using MvvmCross.Platform;
using Model;
using Resources;
using Gandalf.ViewModels.Finder;
using Geofence.Plugin;

namespace Gandalf.ViewModels.Favorites
{
    public class MapLocationViewModel : MvxViewModel, IDisposable
    {
        #region Properties

        /// <summary>
        /// Taken from the MvvmCross singleton registry in the constructor. Every use is
        /// null-checked, so without a registered manager the view model reports not connected and
        /// skips listening.
        /// </summary>
        internal ILocationManager locationManager;

        /// <summary>
        /// Fetched again on each GetTimeString call rather than once in the constructor.
        /// </summary>
        internal IHearingModel hearingModel;

        /// <summary>
        /// False when no location manager is registered.
        /// </summary>
        public bool IsConnected { get { return locationManager != null ? locationManager.IsConnected : false; } }

        /// <summary>
        /// Integer view of MapState for binding to the segmented control. Setting it casts the
        /// index straight to MapState, so notifications are raised for both MapState and
        /// SelectedSegment.
        /// </summary>
        public int SelectedSegment { get { return (int)MapState; } set { MapState = (MapState)value; RaisePropertyChanged(() => SelectedSegment); } }

        public Position CurrentPosition
        {
            get
            {
                return currentPosition;
            }
            set
            {
                currentPosition = value;
                RaisePropertyChanged(() => CurrentPosition);
            }
        }

        public MapState MapState
        {
            get { return mapState;}
            set
            {
                mapState = value;
                RaisePropertyChanged(() => MapState);
            }
        }

        Position currentPosition;

        MapState mapState;

        public LabelViewModel GPSAvailableOverlayTextHeader { get; set; } = new LabelViewModel { Text = Strings.FavoriteDetailsLocationNoGPS, FontStyle = SharedThemeManager.LightTheme.FontStyles.HeaderCenter };

        public LabelViewModel GPSAvailableOverlayText { get; set; } = new LabelViewModel { Text = Strings.FavoriteDetailsLocationNoGPSOptions, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft };

        public string SegmentedControlMapLabel { get; set; } = Strings.FinderMapButtonMap;

        public string SegmentedControlSatelliteLabel { get; set; } = Strings.FinderMapButtonSatellite;

        /// <summary>
        /// Font style reused by every last-seen label built here, so replacement labels keep the
        /// same look.
        /// </summary>
        FontStyle _LocationLastSeenLabelFontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft;

        LabelViewModel _LocationLastSeenLabelModel;
        public LabelViewModel LocationLastSeenLabelModel
        {
            get
            {
                return _LocationLastSeenLabelModel;
            }

            set
            {
                _LocationLastSeenLabelModel = value;
                RaisePropertyChanged(() => LocationLastSeenLabelModel);
            }
        }

        /// <summary>
        /// Font style reused by every address label built by UpdateLocationAddressLabel.
        /// </summary>
        FontStyle _LocationAddressLabelFontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered;

        LabelViewModel _LocationAddressLabelModel;
        public LabelViewModel LocationAddressLabelModel
        {
            get
            {
				return _LocationAddressLabelModel;
            }

            set
            {
				_LocationAddressLabelModel = value;
                RaisePropertyChanged(() => LocationAddressLabelModel);
            }
        }

        SegmentedViewModel _LocationSegmentedViewModel;
        public SegmentedViewModel LocationSegmentedViewModel
        {
            get
            {
                return _LocationSegmentedViewModel;
            }

            set
            {
                _LocationSegmentedViewModel = value;
                RaisePropertyChanged(() => LocationSegmentedViewModel);
            }
        }

        /// <summary>
        /// Starts true. After SetCurrentPosition it becomes true on connection or position events
        /// and false after errors, location events without a location, or a failed position read.
        /// </summary>
        bool gpsAvailableOverlay = true;

        bool showUserLocation;

        public virtual bool ShowUserLocation
        {
            get { return showUserLocation; }
            set { showUserLocation = value; RaisePropertyChanged(() => ShowUserLocation); }
        }

        public bool GPSAvailableOverlay
        {
            get { return gpsAvailableOverlay; }
            set { gpsAvailableOverlay = value; RaisePropertyChanged(() => GPSAvailableOverlay); }
        }

        GeofenceCircularRegion mapTag;
        public GeofenceCircularRegion MapTag
        {
            get { return mapTag; }
            set { mapTag = value; RaisePropertyChanged(() => MapTag); }
        }

        PelnoDor _SegmentedControlColor;
        public PelnoDor SegmentedControlColor
        {
            get
            {
                return _SegmentedControlColor;
            }
            set
            {
                // Unlike the label and position setters, these colour setters raise a notification
                // only when the value actually changes.
                if (_SegmentedControlColor != value)
                {
                    _SegmentedControlColor = value;
                    RaisePropertyChanged("SegmentedControlColor");
                }
            }
        }

        PelnoDor _LocationAddressLabelBackgroundColor;
        public PelnoDor LocationAddressLabelBackgroundColor
        {
            get
            {
                return _LocationAddressLabelBackgroundColor;
            }
            set
            {
                if (_LocationAddressLabelBackgroundColor != value)
                {
                    _LocationAddressLabelBackgroundColor = value;
                    RaisePropertyChanged("LocationAddressLabelBackgroundColor");
                }
            }
        }

        PelnoDor _SegmentedControlBackgroundColor;
        public PelnoDor SegmentedControlBackgroundColor
        {
            get
            {
                return _SegmentedControlBackgroundColor;
            }
            set
            {
                if (_SegmentedControlBackgroundColor != value)
                {
                    _SegmentedControlBackgroundColor = value;
                    RaisePropertyChanged("SegmentedControlBackgroundColor");
                }
            }
        }

        PelnoDor _MapUserLocationColor;
        public PelnoDor MapUserLocationColor
        {
            get
            {
                return _MapUserLocationColor;
            }
            set
            {
                if (_MapUserLocationColor != value)
                {
                    _MapUserLocationColor = value;
                    RaisePropertyChanged("MapUserLocationColor");
                }
            }
        }
        #endregion

        #region Constructors

        public MapLocationViewModel ()
        {
			locationManager = Mvx.GetSingleton<ILocationManager>();

			// Set before the segmented control is built because its TintColor reads this property.
			SegmentedControlColor = SharedThemeManager.LightTheme.BrandAlternate;
            MapUserLocationColor = SharedThemeManager.LightTheme.BrandAlternate;

			// Both labels start with empty text so bindings have an object before any time or
			// address is known.
			LocationLastSeenLabelModel = new LabelViewModel { Text = "", FontStyle = _LocationLastSeenLabelFontStyle };
			LocationAddressLabelModel = new LabelViewModel { Text = "", FontStyle = _LocationAddressLabelFontStyle };

			LocationAddressLabelBackgroundColor = SharedThemeManager.LightTheme.BackgroundDialog;
			SegmentedControlBackgroundColor = SharedThemeManager.LightTheme.SliderTrack;

			// The property initializers for the segment labels have already run by now, so both
			// segments get their localized titles. By their labels, index 0 is the map view and
			// index 1 is the satellite view.
			LocationSegmentedViewModel = new SegmentedViewModel(new[] {
				new SegmentViewModel(SegmentedControlMapLabel, ""),
				new SegmentViewModel(SegmentedControlSatelliteLabel, "")
			})
			{
				SelectedIndex = 0,
                TintColor = SegmentedControlColor,
                BackColor = SharedThemeManager.LightTheme.Background,
                UseArrow = false,
                Visible = true
			};
			// Routes the user's segment choice into SelectedSegment and from there into MapState.
			LocationSegmentedViewModel.SelectedIndexChanged += LocationSegmentedViewModel_SelectedIndexChanged;
        }

        void LocationSegmentedViewModel_SelectedIndexChanged (object sender, System.EventArgs e)
        {
            // This handler is attached only to LocationSegmentedViewModel, so the sender is that
            // control.
            SegmentedViewModel seg = sender as SegmentedViewModel;
            this.SelectedSegment = seg.SelectedIndex;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Each call adds one more subscription of every handler, and Unhook removes one of each,
        /// so calls should be paired with Unhook.
        /// </summary>
        public async void SetCurrentPosition()
        {
            if (locationManager != null)
            {
                locationManager.ConnectionChangedChanged += LocationManager_ConnectionChanged;
                locationManager.LocationChanged += Listener_LocationChanged;
                locationManager.ErrorChanged += Listener_OnErrorChanged;
                locationManager.PositionChanged += LocationManager_PositionChanged;

                locationManager.StartListening();
            }
            // The user's location is shown even without a connection; only the overlay flag
            // reflects availability.
            ShowUserLocation = true;

            // IsConnected is read after StartListening, so it reflects the manager's state at that
            // point.
            if (IsConnected)
            {
                GPSAvailableOverlay = true;
                if (locationManager != null)
                    CurrentPosition = await locationManager.GetPosAsync ();
                // A null result from GetPosAsync means no fix was obtained, so GPS is reported
                // unavailable.
                if (CurrentPosition == null)
                    GPSAvailableOverlay = false;
            }
            else
            {
                GPSAvailableOverlay = false;
				// Clearing the position means the map keeps no earlier fix while disconnected.
				CurrentPosition = null;
            }
        }
		/// <summary>
		/// Any position update marks GPS available again; the new position itself is not stored
		/// here.
		/// </summary>
		public virtual void LocationManager_PositionChanged (object sender, PositionChangedEventArgs e)
		{
			this.GPSAvailableOverlay = true;
		}

		public virtual void LocationManager_ConnectionChanged (object sender, ConnectivityChangedEventArgs e)
		{
			// Availability follows the connection state. The position is replaced only when the
			// event carries a location, so a disconnect without a location keeps the last known
			// position.
			GPSAvailableOverlay = e.IsConnected;
			if (e.Location != null)
			{
				CurrentPosition = new Position
				{
					Latitude = e.Location.Latitude,
					Longitude = e.Location.Longitude
				};
			}
		}

		protected virtual void Listener_LocationChanged (object sender, LocationChangedEventArgs e)
		{
			if (e.Location != null)
				GPSAvailableOverlay = true;
			else
				GPSAvailableOverlay = false;
		}

		/// <summary>
		/// After any reported error, GPS stays unavailable until a later position, location or
		/// connection event sets the flag again.
		/// </summary>
		protected virtual void Listener_OnErrorChanged (object sender, ErrorChangedEventArgs e)
		{
			GPSAvailableOverlay = false;
		}

		/// <summary>
		/// Stops listening before detaching the four handlers. It does nothing when no manager is
		/// registered.
		/// </summary>
		public void Unhook()
		{
			if (locationManager != null)
			{
                locationManager.StopListening ();
				locationManager.PositionChanged -= LocationManager_PositionChanged;
				locationManager.LocationChanged -= Listener_LocationChanged;
				locationManager.ErrorChanged -= Listener_OnErrorChanged;
				locationManager.ConnectionChangedChanged -= LocationManager_ConnectionChanged;
			}
		}

		/// <summary>
		/// Because Double.Epsilon is the smallest positive double, each test holds only for exactly
		/// zero, including -0.0. For example, (0, 0) returns true, but (0, 1e-300) returns false.
		/// </summary>
		public bool IsDefaultLocation(double latitude, double longitude)
		{
			var latDefault = false;
			var lngDefault = false;

			if (Math.Abs(latitude - 0.0) < Double.Epsilon)
			{
				latDefault = true;
			}
			if (Math.Abs(longitude - 0.0) < Double.Epsilon)
			{
				lngDefault = true;
			}
			if (latDefault && lngDefault)
			{
				return true;
			}

			return false;
		}

        /// <summary>
        /// Picks the reference time for a tapped marker by matching the marker's Title against the
        /// string form of each instrument's Side, left first. A matched instrument that is
        /// connected yields DateTime.Now; otherwise the marker's PastTime is used. For a title
        /// matching neither side, now is used only when both instruments exist and are connected. A
        /// missing hearing model or hearing system falls back to PastTime.
        /// </summary>
        public string GetTimeString(HiAnnotationModel pressedMarkerData)
        {
            string timeString = Strings.FinderLocationLabelJustNow;

            hearingModel = Mvx.GetSingleton<IHearingModel>();
            if (hearingModel != null && hearingModel.CurrentHearingSystem != null)
            {
                if (hearingModel.CurrentHearingSystem.HILeft != null && hearingModel.CurrentHearingSystem.HILeft.Side.ToString().Equals(pressedMarkerData.Title))
                {
                    IHearingInstrument ihi = hearingModel.CurrentHearingSystem.HILeft;
                    if (ihi.State == HearingInstrumentState.Connected)
                    {
                        // The difference from now is about zero, so this returns the just-now
                        // text.
                        return GetHumanReadableTimeDifferenceFromNow(DateTime.Now);
                    } else
                    {
                        return GetHumanReadableTimeDifferenceFromNow(pressedMarkerData.PastTime);
                    }
                } else if (hearingModel.CurrentHearingSystem.HIRight != null && hearingModel.CurrentHearingSystem.HIRight.Side.ToString().Equals(pressedMarkerData.Title))
                {
                    IHearingInstrument ihi = hearingModel.CurrentHearingSystem.HIRight;
                    if (ihi.State == HearingInstrumentState.Connected)
                    {
                        return GetHumanReadableTimeDifferenceFromNow(DateTime.Now);
                    } else
                    {
                        return GetHumanReadableTimeDifferenceFromNow(pressedMarkerData.PastTime);
                    }
                } else
                {

                    if (hearingModel.CurrentHearingSystem.HILeft != null && hearingModel.CurrentHearingSystem.HIRight != null)
                    {
                        IHearingInstrument hiLeft = hearingModel.CurrentHearingSystem.HILeft;
                        IHearingInstrument hiRight = hearingModel.CurrentHearingSystem.HIRight;

                        if (hiLeft.State == HearingInstrumentState.Connected && hiRight.State == HearingInstrumentState.Connected)
                        {
                            return GetHumanReadableTimeDifferenceFromNow(DateTime.Now);

                        } 
                        else
                        {
                            return GetHumanReadableTimeDifferenceFromNow(pressedMarkerData.PastTime);
                        }
                    }
                    else
                    {
                        return GetHumanReadableTimeDifferenceFromNow(pressedMarkerData.PastTime);
                    }
                   
                }
            }
            else
            {
                return GetHumanReadableTimeDifferenceFromNow(pressedMarkerData.PastTime);
            }
        }

        /// <summary>
        /// Chooses the largest unit whose whole count is at least one, counting a month as 30 days.
        /// For example, 45 days gives months = 1 and a dated string, 29.9 days gives 29 days ago,
        /// 90 minutes gives one hour ago, and 59 seconds gives just now. A pastTime in the future
        /// makes every count zero or negative, which also gives just now.
        /// </summary>
        public string GetHumanReadableTimeDifferenceFromNow(DateTime pastTime)
        {

            TimeSpan difference = DateTime.Now.Subtract(pastTime);

            string timeString = "";

            int diffMonths = (int)(difference.TotalDays / 30);
            int diffDays = (int)difference.TotalDays;
            int diffHours = (int)difference.TotalHours;
            int diffMins = (int)difference.TotalMinutes;


            if (diffMonths >= 1)
            {
                // From one month on, the exact date is shown using the current culture's long date
                // pattern "D".
                var onDateString = Strings.FinderLocationLabelOn + " " + pastTime.ToString("D", CultureInfo.CurrentCulture);

                timeString = onDateString;
            }
            else if (diffDays > 0)
            {
                // Singular and plural wordings are separate resources; the count is passed to
                // string.Format as argument {0}.
                string oneDayAgo = (diffDays == 1) ? Strings.FinderLocationLabelOneDayAgo : Strings.FinderLocationLabelDaysAgo;

                timeString = string.Format(oneDayAgo, diffDays);
            }
            else if (diffHours > 0)
            {
                string oneHourAgo = (diffHours == 1) ? Strings.FinderLocationLabelOneHourAgo : Strings.FinderLocationLabelHoursAgo;

                timeString = string.Format(oneHourAgo, diffHours);
            }
            else if (diffMins > 0)
            {
                string oneMinAgo = (diffMins == 1) ? Strings.FinderLocationLabelOneMinuteAgo : Strings.FinderLocationLabelMinutesAgo;

                timeString = string.Format(oneMinAgo, diffMins);
            }
            else
            {
                timeString = Strings.FinderLocationLabelJustNow;
            }

            return timeString;
        }

		/// <summary>
		/// Year 1 is the year of DateTime's default value, so an unset time keeps the just-now
		/// text. A connected instrument always shows just now, whatever pastTime is. A new
		/// LabelViewModel is assigned instead of changing the old one, so the property setter
		/// raises a change notification.
		/// </summary>
		public string GetLastSeenLabelText ( DateTime pastTime, HearingInstrumentState state ) {
			string timeString = Strings.FinderLocationLabelJustNow;

			if ( state != HearingInstrumentState.Connected && pastTime.Year != 1 ) {
				timeString = GetHumanReadableTimeDifferenceFromNow (pastTime);
			}

			if ( state == HearingInstrumentState.Connected ) {
				timeString = Strings.FinderLocationLabelJustNow;
			}

			LocationLastSeenLabelModel = new LabelViewModel { Text = Strings.FinderLocationLabelLastSeen + " " + timeString, FontStyle = _LocationLastSeenLabelFontStyle };

			return LocationLastSeenLabelModel.Text;
		}

        /// <summary>
        /// Replaces the whole label model so bindings are notified, while the font style stays
        /// fixed.
        /// </summary>
        public void UpdateLocationAddressLabel(string text)
        {
            LocationAddressLabelModel = new LabelViewModel { Text = text, FontStyle = _LocationAddressLabelFontStyle };
        }

        /// <summary>
        /// Suppressing finalization first means the finalizer will not run later; Dispose(true)
        /// then detaches from the location manager.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Unhook();
            }
        }

        /// <summary>
        /// Passes false, so finalization never calls Unhook or touches the location manager.
        /// </summary>
        ~MapLocationViewModel()
        {
            Dispose(false);
        }
		#endregion
    }
}
