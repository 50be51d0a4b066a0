/*
 * Connects the shared geolocation, geofence and connectivity plugins to the app's favorites and
 * hearing programs. Dialogs, distance, background detection and region creation are left to
 * subclasses. Plugin callbacks are re-raised as this class's own ErrorChanged, PositionChanged,
 * LocationChanged and ConnectionChangedChanged events. When a geofence region is entered,
 * GeoRegionStateChanged matches it to a favorite and then applies it, defers it, notifies or asks
 * the user. Two private flags hold deferred entries, one for an entry seen during mix-in and one
 * for an entry seen in background while disconnected. Property-change handlers on the current
 * hearing system's instruments replay those entries by checking the current position against the
 * monitored regions again.
 */
namespace Gandalf.Location {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Common;
    using Common.ErrorHandling;
    using Common.Tracking;
    using Gandalf.Extensions;
    using Geofence.Plugin;
    using Geofence.Plugin.Abstractions;
    using Model;
    using MvvmCross.Platform;
    using Persistence;
    using Plugin.Connectivity;
    using Plugin.Connectivity.Abstractions;
    using Plugin.Geolocator;
    using Plugin.Geolocator.Abstractions;

    public abstract class AbstractLocationManager : ILocationManager, IManager {
        public FavoriteManager favoriteManager;
        public LogManager logManager;
        public IPersistenceManager persistenceManager;

        /// <summary>
        /// The hearing system whose left and right instruments currently have OnHiPropertyChanged
        /// attached; it is replaced only through AttachToHearingSystem.
        /// </summary>
        private IHearingSystem hearingSystem;
        protected IHearingModel hearingModel;

        public event EventHandler<ErrorChangedEventArgs> ErrorChanged;
        public event EventHandler<PositionChangedEventArgs> PositionChanged;
        public event EventHandler<LocationChangedEventArgs> LocationChanged;
        public event EventHandler<ConnectivityChangedEventArgs> ConnectionChangedChanged;

        /// <summary>
        /// Both lifecycle callbacks are empty: setup happens in the constructor, and position
        /// updates start only through StartListening.
        /// </summary>
        public void OnManagerSystemShutdown() {}
        public void OnManagerSystemReady() {}

        /// <summary>
        /// Always returns the plugin's shared geolocator, and the setter discards any assigned
        /// value; fence and connectivity behave the same way.
        /// </summary>
        public IGeolocator locator {
            get { return CrossGeolocator.Current; }
            set { }
        }

        public IGeofence fence {
            get { return CrossGeofence.Current; }
            set { }
        }

        public IConnectivity connectivity
        {
            get { return CrossConnectivity.Current; }
            set { }
        }

        /// <summary>
        /// Within this class only SetupDialog and AppIsInBackground are called; GetDistanceBetween
        /// and CreateGeoFenceregion are only declared for subclasses.
        /// </summary>
        public abstract void SetupDialog(Favorite favorite);
        public abstract float GetDistanceBetween(Position locationA, Position locationB);
        public abstract bool AppIsInBackground();
        public abstract GeofenceCircularRegion CreateGeoFenceregion(int Id, double latitude, double longitude);

        /// <summary>
        /// The CurrentHearingSystemChanged subscription is made before the first attach, so later
        /// hearing-system swaps move the instrument handlers along with the active system.
        /// </summary>
        public AbstractLocationManager()
        {
            connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            logManager = GetLogManager();
            persistenceManager = Mvx.GetSingleton<IPersistenceManager>();

            hearingModel = Mvx.GetSingleton<IHearingModel>();
            hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);

            RegionWasEnteredDuringMixInSession = false;

            RegionEvaluatedWhileIBackground = false;
        }

        /// <summary>
        /// Set when a background entry had to wait for a connection poll; cleared when a connected
        /// instrument lets OnHiPropertyChanged finish the work.
        /// </summary>
        private bool RegionEvaluatedWhileIBackground { get; set; }

        /// <summary>
        /// Set when an entry arrives while either instrument is mixing in; cleared by any entry
        /// that is evaluated outside mix-in.
        /// </summary>
        private bool RegionWasEnteredDuringMixInSession { get; set; }

        /// <summary>
        /// Only Entered transitions are handled, and only for an unselected favorite. With
        /// auto-update on, the program is switched and the favorite applied at once, unless the app
        /// is in background with disconnect-on-background configured; in that case the work is
        /// deferred through a poll. With auto-update off, a background app posts a notification and
        /// a foreground app shows a dialog.
        /// </summary>
        public void GeoRegionStateChanged(GeofenceResult e)
        {

            if (e.Transition == GeofenceTransition.Entered)
            {
                // An entry while either side is mixing in is only remembered; OnHiPropertyChanged
                // replays it once every instrument reports NoMixIn.
                if (hearingModel.CurrentHearingSystem.HILeft.MixInState != HIMixInState.NoMixIn || hearingModel.CurrentHearingSystem.HIRight.MixInState != HIMixInState.NoMixIn)
                {
                    RegionWasEnteredDuringMixInSession = true;
                    return;
                }

                RegionWasEnteredDuringMixInSession = false;

                favoriteManager = Mvx.GetSingleton<FavoriteManager>();

                if (fence.Regions.ContainsKey(e.RegionId))
                {

                    var actualRegion = fence.Regions[e.RegionId];

                    // A region is matched to a favorite by exact equality of both center
                    // coordinates, so a favorite whose stored coordinates differ in any digit is
                    // never found.
                    Favorite favorite = favoriteManager.Favorites.FirstOrDefault(fav => fav.Latitude == actualRegion.Latitude && fav.Longitude == actualRegion.Longitude);

                    if (favorite != null && favorite.IsSelected == false)
                    {
                        bool autoUpdate = persistenceManager.GetFavoritesAutoUpdate(hearingModel.DemoMode);
                        if (autoUpdate)
                        {
                            if (AppIsInBackground())
                            {
                                var co = Mvx.GetSingleton<IConnectionManager>();
                                var connectionConfiguration = Mvx.GetSingleton<IConnectionManagerConfiguration>();

                                if (connectionConfiguration.DisconnectWhenGoingToBackground)
                                {
                                    // Polling starts here, and the favorite is resolved again in
                                    // OnHiPropertyChanged when an instrument reports a connected
                                    // state.
                                    RegionEvaluatedWhileIBackground = true;
                                    co.StartPoll();
                                }
                                else
                                {
                                    FavoriteRegionEnteredChangeProgram(favorite);
                                    var fm = Mvx.GetSingleton<FavoriteManager>();
                                    fm.ApplyFavorite(favorite);
                                }
                            }
                            else
                            {
                                FavoriteRegionEnteredChangeProgram(favorite);
                                var fm = Mvx.GetSingleton<FavoriteManager>();
                                fm.ApplyFavorite(favorite);
                            }

                        }
                        else
                        {
                            if (AppIsInBackground())
                            {
                                PostNotification(favorite);
                            }else
                            {
                                SetupDialog(favorite);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Called for a background entry when auto-update is off; it does nothing unless
        /// overridden.
        /// </summary>
        public virtual void PostNotification(Favorite favorite)
        {

        }

        /// <summary>
        /// Picks the last program definition whose Favorite compares equal to this favorite with
        /// ==, records the change for tracking with source "GPS", then asks ProgramManager to
        /// select that program.
        /// </summary>
        public void FavoriteRegionEnteredChangeProgram(Favorite favorite)
        {
            var progMan = Mvx.GetSingleton<ProgramManager>();
            var programInfo = progMan.AvailableProgramDefinitions.LastOrDefault(prog => prog.Favorite == favorite);
            ProgramTracker.ChangedProgram((int)programInfo.Index, programInfo.EnvironmentId, "GPS", progMan.IsInFavorite, "SmartPhone");
            progMan.SelectFavoriteOnRegionChange(programInfo);
        }

        public void FavoriteRegionEnteredChangeProgramCancel()
        {

        }

        /// <summary>
        /// Waits synchronously on the singleton task, so the constructor blocks until the
        /// LogManager is available.
        /// </summary>
        private static LogManager GetLogManager() {
            var logManagerTask = Singleton.Get<LogManager>();
            logManagerTask.Wait();
            return logManagerTask.Result;
        }

        #region Regions

        public void GeoLocationChanged(GeofenceLocation location)
        {
            LocationChangedEventArgs ea = new LocationChangedEventArgs();
            ea.Location = location;

            OnLocationChanged(ea);
        }

        public void OnLocationChanged(LocationChangedEventArgs args)
        {
            LocationChanged.Raise(this, args);

        }

        public void GeoErrorChanged(string error)
        {
            ErrorChangedEventArgs ea = new ErrorChangedEventArgs();
            ea.Status = error;

            OnErrorChanged(ea);
        }

        public void OnErrorChanged(ErrorChangedEventArgs args)
        {
            ErrorChanged.Raise(this, args);

        }

        /// <summary>
        /// Async void handler: it awaits a fresh position fix, which can take up to the 10-second
        /// timeout in GetPosAsync, before raising the event. Location stays null when no fix is
        /// obtained.
        /// </summary>
        public async void Connectivity_ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e)
        {
            ConnectivityChangedEventArgs con = new ConnectivityChangedEventArgs();

            Position curr = await GetPosAsync();
            if (curr != null)
            {
                con.Location = new GeofenceLocation();
                con.Location.Latitude = curr.Latitude;
                con.Location.Longitude = curr.Longitude;
            }

            con.IsConnected = e.IsConnected;

            OnConnectionChanged(con);
        }

        public void OnConnectionChanged(ConnectivityChangedEventArgs args)
        {
            ConnectionChangedChanged.Raise(this, args);

        }

        #endregion

        #region GPS

        /// <summary>
        /// Returns early when already listening, which also keeps Locator_PositionChanged from
        /// being attached twice. Updates are requested at least 2 seconds and 15 meters apart,
        /// without heading, and are allowed in background. The start call is not awaited, so the
        /// handler is attached while startup may still be running.
        /// </summary>
        public void StartListening()
        {
            if (locator.IsListening)
                return;
            locator.DesiredAccuracy = 15;

            var ls = new ListenerSettings { AllowBackgroundUpdates = true };

            locator.StartListeningAsync(TimeSpan.FromSeconds(2), 15, false, ls);
            locator.PositionChanged += Locator_PositionChanged;
        }

        /// <summary>
        /// Mirrors StartListening: the listener is stopped and the handler detached only while
        /// listening is active.
        /// </summary>
        public void StopListening()
        {
            if (!locator.IsListening)
                return;

            locator.StopListeningAsync();
            locator.PositionChanged -= Locator_PositionChanged;
        }

        public void Locator_PositionChanged(object sender, Plugin.Geolocator.Abstractions.PositionEventArgs e)
        {
            PositionChangedEventArgs ea = new PositionChangedEventArgs();
            ea.Position = e.Position;

            OnPositionChanged(ea);
        }

        public void OnPositionChanged(PositionChangedEventArgs args)
        {
            PositionChanged.Raise(this, args);
        }

        /// <summary>
        /// Returns null when geolocation is unavailable or disabled, or when the fetch throws, for
        /// example after the 10-second timeout. It sets the shared locator's DesiredAccuracy to 10,
        /// replacing the 15 set by StartListening.
        /// </summary>
        public async System.Threading.Tasks.Task<Position> GetPosAsync()
        {

            if (locator.IsGeolocationAvailable && locator.IsGeolocationEnabled)
            {
                try
                {
                    locator.DesiredAccuracy = 10;
                    var position = await locator.GetPositionAsync(TimeSpan.FromSeconds(10));
                    // Returns a new Position built from the fetched one, not the plugin's own
                    // instance.
                    return new Plugin.Geolocator.Abstractions.Position(position);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return null;
        }

        public bool IsConnected
        {
            // True when either the network is connected or geolocation is enabled, so it can be
            // true with no network at all.
            get { return connectivity.IsConnected || locator.IsGeolocationEnabled; }
        }

        public bool IsGeolocationAvailable
        {
            get { return locator.IsGeolocationAvailable; }
        }

        public bool IsGeolocationEnabled
        {
            get { return locator.IsGeolocationEnabled; }
        }
        #endregion

        #region Geofence

        /// <summary>
        /// The plugin's live dictionary, keyed by region id; GeofenceResult.RegionId is looked up
        /// against these keys.
        /// </summary>
        public IReadOnlyDictionary<string, GeofenceCircularRegion> GetRegions()
        {
            return fence.Regions;
        }

        /// <summary>
        /// Returns at once when no region is monitored. Otherwise it stops all monitoring, sets
        /// ShowNotification to status on each region and restarts monitoring with the same regions,
        /// so the new flag takes effect through the restart.
        /// </summary>
        public void BroadcastLocalNotifications(bool status)
        {
            if (fence.Regions.Count == 0) return;

            // The regions are copied first, so the list to restart does not depend on
            // fence.Regions after monitoring stops.
            var d = new Dictionary<string, GeofenceCircularRegion>();

            foreach (KeyValuePair<string, GeofenceCircularRegion> regionPair in fence.Regions)
            {
                d.Add(regionPair.Key, regionPair.Value);
            }

            StopMonitoringAllRegions();
            var arr = (new List<GeofenceCircularRegion>(d.Values)).ToArray();

            foreach (var g in arr)
            {
                g.ShowNotification = status;
            }
            StartMonitoringAllRegions(arr);
        }

        /// <summary>
        /// Plugin exceptions are swallowed here and in the two all-regions methods, while
        /// StartMonitoringRegion lets them propagate.
        /// </summary>
        public void StopMonitoring(string ID)
        {
            try
            {
                fence.StopMonitoring(ID);
            }
            catch (Exception)
            { }
        }

        public void StartMonitoringAllRegions(GeofenceCircularRegion[] regions)
        {
            try
            {
                fence.StartMonitoring(regions);
            }
            catch (Exception)
            { }


        }

        public void StartMonitoringRegion(GeofenceCircularRegion region)
        {
            fence.StartMonitoring(region);
        }

        public void StopMonitoringAllRegions()
        {
            try
            {
                fence.StopMonitoringAllRegions();
            }
            catch (Exception)
            { }

        }

        /// <summary>
        /// Returns the geofence plugin's last known location, not a fresh fix as GetPosAsync does.
        /// </summary>
        public GeofenceLocation GetLastKnownLocation()
        {
            return fence.LastKnownLocation;
        }

        /// <summary>
        /// Reads the same plugin instance that fence returns.
        /// </summary>
        public bool IsMonitoring()
        {
            return CrossGeofence.Current.IsMonitoring;
        }
        #endregion

        /// <summary>
        /// Detaching before attaching keeps handlers only on the active system's instruments, so
        /// none fire for the previous system.
        /// </summary>
        private void OnCurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            DetachFromHearingSystem(oldHearingSystem);
            AttachToHearingSystem(newHearingSystem);
        }

        /// <summary>
        /// One handler serves both instruments; the MixInState branch checks all instruments, and
        /// the State branch asks the hearing system whether any instrument is connected.
        /// </summary>
        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            hearingSystem.HILeft.PropertyChanged += OnHiPropertyChanged;
            hearingSystem.HIRight.PropertyChanged += OnHiPropertyChanged;
        }

        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= OnHiPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= OnHiPropertyChanged;
        }

        /// <summary>
        /// Async void handler. A MixInState change replays a deferred mix-in entry only when no
        /// instrument is still mixing in and the current position lies in a monitored region. A
        /// State change with any instrument connected finishes a background entry that was deferred
        /// for the connection poll.
        /// </summary>
        private async void OnHiPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var hi = sender as HearingInstrument;

            if (e.PropertyName == "MixInState")
            {
                var his = hearingSystem.HearingInstruments;
                foreach (var hiAid in his)
                {
                    if (hiAid.MixInState != HIMixInState.NoMixIn)
                    {
                        // The hearing system is still in mixin
                        return;
                    }
                }

                GeofenceResult geoResult = await PresentInKnownGeoRegion();
                if (geoResult != null && RegionWasEnteredDuringMixInSession)
                {
                    GeoRegionStateChanged(geoResult);
                }
            }

            if (e.PropertyName == "State")
            {
                if (hearingSystem.AnyConnectedHearingInstruments())
                {
                    // The flag is cleared before the await, so another State change during the
                    // position fetch does not run this block a second time.
                    if (RegionEvaluatedWhileIBackground)
                    {
                        RegionEvaluatedWhileIBackground = false;

                        GeofenceResult geoResult = await PresentInKnownGeoRegion();
                        if (geoResult != null)
                        {
                            // This path skips the auto-update and mix-in checks, because both were
                            // evaluated in GeoRegionStateChanged when the flag was set.
                            var actualRegion = fence.Regions[geoResult.RegionId];

                            // favoriteManager was assigned in GeoRegionStateChanged before the
                            // background flag could be set, so it is available here.
                            var favorite = favoriteManager.Favorites.FirstOrDefault(fav => fav.Latitude == actualRegion.Latitude && fav.Longitude == actualRegion.Longitude);
                            if (favorite != null && !favorite.IsSelected)
                                FavoriteRegionEnteredChangeProgram(favorite);
                            
                            var fm = Mvx.GetSingleton<FavoriteManager>();
                            fm.ApplyFavorite(favorite);

                            // Discovery is suspended after applying the favorite only if the app
                            // is still in background.
                            if (AppIsInBackground())
                            {
                                var connectionManager = Mvx.GetSingleton<IConnectionManager>();
                                connectionManager.SuspendDiscovery();
                            }
                        }
                    }
                }
            }
        }

        /// <returns>A GeofenceResult describing an entered event on the first region within 50 meters</returns>
        private async System.Threading.Tasks.Task<GeofenceResult> PresentInKnownGeoRegion()
        {
            // Returns null when no position fix is available or when no monitored region is close
            // enough.
            GeofenceResult result = null;

            Position curr = await GetPosAsync();
            if (curr != null)
            {
                var pos = new LocationCoordinate { Longitude = curr.Longitude, Latitude = curr.Latitude };

                foreach (var region in fence.Regions)
                {
                    var regPos = new LocationCoordinate { Longitude = region.Value.Longitude, Latitude = region.Value.Latitude };
                    // Regions are scanned in dictionary enumeration order and the first one that
                    // matches wins. For example, a fix 30 m from a region's center matches if
                    // Distance.RegionRadius is greater than 30.
                    if (Distance.BetweenTwoLocationsInMeters(regPos, pos) < Distance.RegionRadius)
                    {
                        result = new GeofenceResult { RegionId = region.Value.Id, Latitude = region.Value.Latitude, Longitude = region.Value.Longitude, Transition = GeofenceTransition.Entered };
                        break;
                    }
                }
            }

            return result;
        }
    }
}
