/*
 * Backs the map section of a favorite's detail screen, where a switch ties the favorite to a
 * geofenced location. SetCurrentRegion subscribes to the location manager and works out
 * CurrentRegion, either from the favorite's stored coordinates or from a live position fix. The
 * location manager's event handlers keep CurrentRegion and the GPS overlay up to date. The
 * MapSwitchState setter turns that region on or off for the favorite, asking through dialogs when
 * audio mixing, a nearby favorite or an existing location is involved. StoreCurrentGeoLocation and
 * StartMonitoringRegion then copy the region into the model and register it for monitoring.
 */
using Gandalf.Extensions;
using Gandalf.Location;
using Gandalf.ViewModels.Common;
using Gandalf.Managers.CallManager;
using Geofence.Plugin.Abstractions;
using System;
using System.Threading.Tasks;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using Plugin.Geolocator.Abstractions;
using Resources;


namespace Gandalf.ViewModels.Favorites
{
    public class FavoriteMapLocationViewModel : MapLocationViewModel
    {
		#region Member Variables

        /// <summary>
        /// Starts true, so the alert view is flagged as shown until a location event or failure
        /// says otherwise.
        /// </summary>
        private bool gpsAvailableOverlay = true;
		private bool dimmMap;
		private bool showUserLocation;
		/// <summary>
		/// Region built either from the favorite's stored coordinates or from the latest position
		/// fix. It stays null until SetCurrentRegion or a position event fills it.
		/// </summary>
		private GeofenceCircularRegion currentRegion;
		public IPersistenceManager persistenceManager {get;set;}
		#endregion Member Variables

		#region Constructors

		/// <summary>
		/// Throws ArgumentNullException on a null favorite. The persistence manager is resolved
		/// here by blocking on the singleton task's Result.
		/// </summary>
		public FavoriteMapLocationViewModel(FavoriteViewModel favoritesViewModel)
		{
			if (favoritesViewModel == null)
				throw new ArgumentNullException("FavoriteViewModel");

			Favoritemodel = favoritesViewModel;
			persistenceManager = global::Common.Singleton.Get<IPersistenceManager>().Result;
			// The alert starts with empty text and hidden. GPSAvailableOverlay later toggles its
			// visibility.
			AlertLabelViewModel = new AlertLabelViewModel {Text = "", ShowAlertView = false, AnimatedAlertViewModel = new AnimatedAlertViewModel()};

		}

		#endregion Constructors

		#region Properties

        public FavoriteViewModel Favoritemodel { get; set; }
	    /// <summary>
	    /// Reads straight from the favorite model. Several setter branches show a dialog and return
	    /// early, leaving LocationEnabled untouched until a dialog button re-enters this setter.
	    /// </summary>
	    public bool MapSwitchState
	    {
            get
            {
                return Favoritemodel.LocationEnabled;
            }
            set
            {

                if(value)
                {
                    hearingModel = Mvx.GetSingleton<IHearingModel>();                  
                    var left = hearingModel.CurrentHearingSystem.HILeft.MixInState;
                    var right = hearingModel.CurrentHearingSystem.HIRight.MixInState;
                    // While either hearing instrument mixes in a call or an audio stream, location
                    // cannot be enabled. Raising the change without storing anything makes a bound
                    // switch snap back to the model value.
                    if (left != HIMixInState.NoMixIn || right != HIMixInState.NoMixIn)
                    {
                        RaisePropertyChanged(()=> MapSwitchState);
                        var callmanager = Mvx.GetSingleton<ICallManager>();
						var messageText = callmanager.IsInCall ? Strings.FavoriteDetailsLocationNotAvailablePhoneCallBody : Strings.FavoriteDetailsLocationNotAvailableAudioStreamingBody;
                        DialogViewModel.ShowDialog(Strings.FavoriteDetailsLocationNotAvailableTitle, messageText);
                        return;
                    }
                    // The auto-update question is asked once per install. The flag is saved as
                    // soon as the dialog is shown, before the user answers it.
                    var showedOnce = persistenceManager.GetUserSettingAsBool("settings.auto.program.change.dialog.shown");
                    if (!showedOnce)
                    {
                        var okButton = DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonOK, new MvxCommand(() => FavoritesAutoUpdate = true));
                        var cancelButton = DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonCancel, new MvxCommand(() => FavoritesAutoUpdate = false));
                        DialogViewModel.ShowDialog(Strings.FavoriteDetailsLocationQueryAutoChangeHeader, Strings.FavoriteDetailsLocationQueryAutoChange, new[] { cancelButton, okButton });
                        persistenceManager.SetUserSetting("settings.auto.program.change.dialog.shown", true);
                    }
                    // With no stored position, the new region is checked against every other
                    // favorite. A favorite closer than RegionAvoidConflictingRadius is offered to
                    // give up its place.
                    if (!HasPosition)
                    {
                        Favorite occupyingFavorite = null;
                        var favoriteManager = Mvx.GetSingleton<FavoriteManager>();
                        // The search is skipped when no favorites exist or no region has been
                        // resolved yet. In either case occupyingFavorite stays null and no dialog
                        // appears.
                        if (favoriteManager.Favorites.Count > 0 && CurrentRegion != null)
                        {
                            var currentCoordinate = new LocationCoordinate { Longitude = CurrentRegion.Longitude, Latitude = CurrentRegion.Latitude };
                            foreach (var favorite in favoriteManager.Favorites)
                            {
                                if (favorite.Id != Favoritemodel.Id)
                                {
                                    var favoriteCoordinate = new LocationCoordinate { Longitude = favorite.Longitude, Latitude = favorite.Latitude };
                                    if (Distance.BetweenTwoLocationsInMeters(favoriteCoordinate, currentCoordinate) < Distance.RegionAvoidConflictingRadius)
                                    {
                                        occupyingFavorite = favorite;
                                        break;
                                    }
                                }
                            }
                        }

                        // The dialog is not awaited, so the setter carries on and enables
                        // location. OK then clears the other favorite's region, and Cancel
                        // re-enters this setter with false.
                        if (occupyingFavorite != null)
                        {
                            var dialogOkButtonViewModel = DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonOK, new MvxCommand(() => TransferRegion(occupyingFavorite)));
                            var dialogCancelButtonViewModel = DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonCancel, new MvxCommand(() => FavoriteKeepRegion(false)));
                            DialogViewModel.ShowDialog(Strings.FavoriteDetailsLocationPlaceTakenHeader, Strings.FavoriteDetailsLocationPlaceTakenOption, new[] { dialogOkButtonViewModel, dialogCancelButtonViewModel });
                        }
                    }
                    else
                    {
                        // A favorite that already has a position shows its region as the map tag
                        // again.
                        MapTag = CurrentRegion;
                    }
                }
                else
                {
                    // With no saved position there is nothing to confirm, so the tag is cleared
                    // and listening resumes.
                    if (!HasPosition)
                        MapTag = null;
                    else 
                    {
                        // Turning off a saved location needs confirmation. OK runs
                        // FavoriteDeleteRegion, while Cancel sets the switch back to true, which
                        // takes the HasPosition branch above and restores the tag.
                        var dialogOkButtonViewModel = DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonOK, new MvxCommand(FavoriteDeleteRegion));
                        var dialogCancelButtonViewModel = DialogViewModelInitArguments.CreateDefaultButton(Strings.FavoriteDetailsButtonCancel, new MvxCommand(() => FavoriteKeepRegion(true)));
                        DialogViewModel.ShowDialog(Strings.FavoriteDetailsLocationDeleteLocationHeader, Strings.FavoriteDetailsLocationDeleteLocation, new[]{dialogOkButtonViewModel, dialogCancelButtonViewModel});
                        return;
                    }

                    locationManager.StartListening();
                }

                // Only reached when no dialog returned early. The map is dimmed exactly while
                // location is enabled.
                Favoritemodel.LocationEnabled = value;
                DimmMap = Favoritemodel.LocationEnabled;
                // The ShowUserLocation setter decides the final value: true only while the
                // favorite has no stored position.
                ShowUserLocation = true;
                RaisePropertyChanged(()=> MapSwitchState);
                RaisePropertyChanged(()=> LocationSectionText);
            }
	    }

        public bool DimmMap
        {
            get
            {
                return dimmMap;
            }
            private set
            {
                dimmMap = value;
                RaisePropertyChanged(()=> DimmMap);
            }
        }

        /// <summary>
        /// The incoming value is kept only when it is true and HasPosition is false. Every other
        /// combination stores false.
        /// </summary>
        public override bool ShowUserLocation
        {
            get
            {
                return showUserLocation;
            }
            set
            {
                showUserLocation = value;

                if(showUserLocation && !HasPosition)
                {
                    showUserLocation = true;
                }
                else 
                {
                    showUserLocation = false;    
                }

                RaisePropertyChanged(()=> ShowUserLocation);
            }
        }

        public AlertLabelViewModel AlertLabelViewModel { get; }

        public void SetAlertView(bool status)
        {
            AlertLabelViewModel.ShowAlertView = status;
            RaisePropertyChanged(() => AlertLabelViewModel);
        }
        /// <summary>
        /// Builds a fresh label on each read: the remove caption while the switch is on, the add
        /// caption otherwise.
        /// </summary>
        public LabelViewModel LocationSectionText
        {
            get
            {
                if (MapSwitchState)
                {
                    return new LabelViewModel() { Text = Strings.FavoriteDetailsLabelRemoveLocation, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft };
                }
                else
                {
					return new LabelViewModel() { Text = Strings.FavoriteDetailsLabelAddLocation, FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft };
                }
            }
        }

        /// <summary>
        /// Mirrors the value into AlertLabelViewModel.ShowAlertView, so the alert view is visible
        /// exactly while this is true.
        /// </summary>
        public bool GPSAvailableOverlay
        {
            get { return gpsAvailableOverlay; }
            set
            {
                gpsAvailableOverlay = value;
                SetAlertView(value);
                RaisePropertyChanged(() => GPSAvailableOverlay); 
            }
        }

        public GeofenceCircularRegion CurrentRegion
        {
            get 
            { 
                return currentRegion;
            }
            set
            {
                currentRegion = value;
                RaisePropertyChanged(() => CurrentRegion);
            }
        }
		#endregion Properties

		#region Methods

        /// <summary>
        /// Passes through the MapSwitchState setter, so it can show the same dialogs. Example: a
        /// stored position gives true and restores the map tag, while no position and an undimmed
        /// map give false.
        /// </summary>
        public void InitSwitch()
	    {
			MapSwitchState = HasPosition || DimmMap;
	    }

		/// <summary>
		/// Copies the region and map state into the model only while the switch is on and a region
		/// exists. Otherwise the model keeps its earlier coordinates.
		/// </summary>
		public void StoreCurrentGeoLocation()
	    {
	        if (MapSwitchState &&  CurrentRegion != null)
            {
                Favoritemodel.MapState = MapState;
                Favoritemodel.Longitude = CurrentRegion.Longitude;
                Favoritemodel.Latitude = CurrentRegion.Latitude;
            }
	    }

        /// <summary>
        /// The region takes the favorite's id as its identifier before it is handed to the location
        /// manager for monitoring. FavoriteDeleteRegion and TransferRegion stop monitoring by that
        /// same id.
        /// </summary>
        public void StartMonitoringRegion(Favorite favorite)
        {
            if(MapSwitchState && CurrentRegion != null)
            {
                CurrentRegion.Id = favorite.Id.ToString();
                locationManager.StartMonitoringRegion(CurrentRegion);
            }
        }

        /// <summary>
        /// True only when both coordinates are non-zero. A favorite at exactly 0° latitude or
        /// longitude therefore counts as having no position, which matches how FavoriteDeleteRegion
        /// and TransferRegion clear a location.
        /// </summary>
        public bool HasPosition
        {
            get
            {
                return (Math.Abs(Favoritemodel.Latitude) > Double.Epsilon) && (Math.Abs(Favoritemodel.Longitude) > Double.Epsilon);
            }
        }

        /// <summary>
        /// Handlers are attached on every call. Listening starts only when there is no stored
        /// position, because a stored position already fixes the region.
        /// </summary>
        public async Task SetCurrentRegion()
        {
            locationManager.ConnectionChangedChanged += LocationManager_ConnectionChanged;
            locationManager.LocationChanged += Listener_LocationChanged;
            locationManager.ErrorChanged += Listener_OnErrorChanged;
            locationManager.PositionChanged += LocationManager_PositionChanged;

			if(!HasPosition)
				locationManager.StartListening();

            ShowUserLocation = true;

			if (IsConnected)
	        {
                // The overlay follows the manager's own connectivity flag before a fix is
                // attempted.
                GPSAvailableOverlay = locationManager.connectivity.IsConnected;
		        if (HasPosition == false)
		        {
			        Position position = new Position();
			        position = await locationManager.GetPosAsync();
			        // A null fix leaves CurrentRegion unchanged and marks GPS unavailable.
			        if (position == null)
			        {
				        GPSAvailableOverlay = false;
				        return;
			        }
			        CurrentRegion = locationManager.CreateGeoFenceregion(Favoritemodel.Id, position.Latitude,position.Longitude);
		        }
		        else
		        {
			        // A stored position wins over the live one, so editing an existing favorite
			        // keeps its saved place.
			        CurrentRegion = locationManager.CreateGeoFenceregion(Favoritemodel.Id, Favoritemodel.Latitude, Favoritemodel.Longitude);
		        }
	        }
	        else
	        {
				// Without a connection no region is built, and CurrentRegion keeps whatever value
				// it had.
				GPSAvailableOverlay = false;
	        }
        }

		/// <summary>
		/// Stored per demo mode through the persistence manager, so demo and normal use keep
		/// separate settings.
		/// </summary>
		public bool FavoritesAutoUpdate
        {
            get
            {
                var model = Mvx.GetSingleton<IHearingModel>();
                var state = persistenceManager.GetFavoritesAutoUpdate(model.DemoMode);
                return state;
            }
            set
            {
                var model = Mvx.GetSingleton<IHearingModel>();
                persistenceManager.SetFavoritesAutoUpdate(value, model.DemoMode);
            }
        }

        /// <summary>
        /// Re-enters the MapSwitchState setter, which shows dialogs or changes the map tag
        /// depending on HasPosition.
        /// </summary>
        void FavoriteKeepRegion(bool value)
        {
            MapSwitchState = value;
            RaisePropertyChanged(() => MapSwitchState);
        }


        /// <summary>
        /// Zeroing both coordinates makes HasPosition false. The model's id is passed to stop the
        /// monitoring that StartMonitoringRegion registered.
        /// </summary>
        void FavoriteDeleteRegion()
        {        
            Favoritemodel.Longitude = 0.0;
            Favoritemodel.Latitude = 0.0;
            MapTag = null;
            locationManager.StopMonitoring(Favoritemodel.Id.ToString());

            Favoritemodel.LocationEnabled = false;
            DimmMap = Favoritemodel.LocationEnabled;
            // With location disabled this requests the user's position. The ShowUserLocation
            // setter still drops it to false while a position is stored.
            ShowUserLocation = !Favoritemodel.LocationEnabled;
			RaisePropertyChanged(() => MapSwitchState);
        }

        /// <summary>
        /// Frees the spot for the current favorite: the other favorite stops being monitored, loses
        /// its coordinates and is saved disabled. The current favorite's region is not changed
        /// here.
        /// </summary>
        void TransferRegion(Favorite occupyingFavorite)
        {
            locationManager.StopMonitoring(occupyingFavorite.Id.ToString());
			occupyingFavorite.Longitude = 0;
			occupyingFavorite.Latitude = 0;
			occupyingFavorite.LocationEnabled = false;

            var favoriteManager = Mvx.GetSingleton<FavoriteManager>();
            favoriteManager.UpdateFavorite(occupyingFavorite);
        }

        /// <summary>
        /// When connected, one position update is enough: the region is rebuilt from it and
        /// listening stops.
        /// </summary>
        public override void LocationManager_PositionChanged(object sender, Gandalf.Location.PositionChangedEventArgs e)
		{
			if (IsConnected)
			{
				CurrentRegion = locationManager.CreateGeoFenceregion(Favoritemodel.Id, e.Position.Latitude, e.Position.Longitude);
				locationManager.StopListening();
			}
		}

        /// <summary>
        /// When connectivity returns, listening restarts so that a new fix can arrive.
        /// </summary>
        public override void LocationManager_ConnectionChanged(object sender, ConnectivityChangedEventArgs e)
		{
		    GPSAvailableOverlay = e.IsConnected;

		    if (GPSAvailableOverlay)
                locationManager.StartListening();
		}

		/// <summary>
		/// A null location marks GPS unavailable; any non-null location marks it available.
		/// </summary>
		protected override void Listener_LocationChanged(object sender, LocationChangedEventArgs e)
		{
            if (e.Location != null)
                GPSAvailableOverlay = true;
            else
                GPSAvailableOverlay = false;
		}
		protected override void Listener_OnErrorChanged(object sender, ErrorChangedEventArgs e)
		{		    
            GPSAvailableOverlay = false;
		}

		#endregion Methods
    }
}
