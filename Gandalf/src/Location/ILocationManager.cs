/*
 * Contract for the app's location service. It exposes the geolocator, geofence and connectivity
 * plugin instances and connection and geolocation-enabled flags, and raises events for errors,
 * positions, geofence locations and connectivity. Geofence callbacks come in through the Geo*
 * methods, which CrossGeofenceListener calls on the main thread. The plugin event handlers are
 * public members too. The On* methods take the event-args types declared below, and as an IManager
 * it also carries the system ready and shutdown members.
 */
using Common;
using Geofence.Plugin.Abstractions;
using Plugin.Geolocator.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Gandalf.Location
{
    public interface ILocationManager : IManager
    {
        event EventHandler<ErrorChangedEventArgs> ErrorChanged;
        event EventHandler<PositionChangedEventArgs> PositionChanged;
        event EventHandler<LocationChangedEventArgs> LocationChanged;
        event EventHandler<ConnectivityChangedEventArgs> ConnectionChangedChanged;

        IGeolocator locator { get; set; }
        IGeofence fence { get; set; }
        Plugin.Connectivity.Abstractions.IConnectivity connectivity { get; set; }

        bool IsConnected { get; }
        bool IsGeolocationEnabled { get; }

        /// <summary>
        /// Entry points used by CrossGeofenceListener; they receive raw plugin values rather than
        /// the event-args types.
        /// </summary>
        void GeoRegionStateChanged(GeofenceResult e);
        void GeoLocationChanged(GeofenceLocation location);
        void OnLocationChanged(LocationChangedEventArgs args);
        void GeoErrorChanged(string error);
        void OnErrorChanged(ErrorChangedEventArgs args);
        void Connectivity_ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e);
        /// <summary>
        /// Takes an int id, while GetRegions keys its regions by string.
        /// </summary>
        GeofenceCircularRegion CreateGeoFenceregion(int Id, double latitude, double longitude);
        void OnConnectionChanged(ConnectivityChangedEventArgs args);
        void StartListening();
        void StopListening();
        void Locator_PositionChanged(object sender, PositionEventArgs e);
        void OnPositionChanged(PositionChangedEventArgs args);
        /// <summary>
        /// FinderLocationManager awaits this only when IsConnected is true and treats a null result
        /// as no position.
        /// </summary>
        Task<Position> GetPosAsync();
        IReadOnlyDictionary<string, GeofenceCircularRegion> GetRegions();
        void BroadcastLocalNotifications(bool status);
        void StopMonitoring(string ID);
        void StartMonitoringAllRegions(GeofenceCircularRegion[] regions);
        void StartMonitoringRegion(GeofenceCircularRegion region);
        void StopMonitoringAllRegions();
        GeofenceLocation GetLastKnownLocation();
        float GetDistanceBetween(Position locationA, Position locationB);
        bool IsMonitoring();
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public GeofenceLocation Location { get; set; }
    }

    public class ErrorChangedEventArgs : EventArgs
    {
        public string Status { get; set; }
    }

    public class PositionChangedEventArgs : EventArgs
    {
        public Position Position { get; set; }
    }

    /// <summary>
    /// Carries both the connectivity flag and a geofence location in one payload.
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
        public GeofenceLocation Location { get; set; }
    }
}
