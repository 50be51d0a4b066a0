// Stands in for the Xamarin Geofence plugin (Geofence.Plugin, Geofence.Plugin.Abstractions):
// CrossGeofence.Initialize<TListener>() makes the listener; StartMonitoring keeps the regions and
// tells the listener. GeofenceImplementation.ReportTransition (entering a monitored region) and
// ReportLocation stand for what the phone would detect, and call the listener.
using System;
using System.Collections.Generic;
using Geofence.Plugin.Abstractions;

namespace Geofence.Plugin.Abstractions
{
    public enum GeofenceTransition
    {
        Entered
    }

    public enum GeofencePriority
    {
        BalancedPower
    }

    public class GeofenceCircularRegion
    {
        /// <summary>
        /// The radius argument is ignored and not stored, so no distance is ever checked, and a
        /// region is entered only when ReportTransition names it.
        /// </summary>
        public GeofenceCircularRegion(string id, double centerLatitude, double centerLongitude, double radius)
        {
            Id = id;
            Latitude = centerLatitude;
            Longitude = centerLongitude;
        }

        public string Id { get; set; }
        public double Latitude { get; }
        public double Longitude { get; }
        public bool ShowNotification { get; set; }
    }

    public class GeofenceLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class GeofenceResult
    {
        public string RegionId { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public GeofenceTransition Transition { get; set; }
    }

    public interface IGeofenceListener
    {
        void OnMonitoringStarted(string identifier);
        void OnMonitoringStopped();
        void OnMonitoringStopped(string identifier);
        void OnRegionStateChanged(GeofenceResult result);
        void OnError(string error);
        void OnLocationChanged(GeofenceLocation location);
        void OnAppStarted();
    }

    public interface IGeofence
    {
        IReadOnlyDictionary<string, GeofenceCircularRegion> Regions { get; }
        bool IsMonitoring { get; }
        GeofenceLocation LastKnownLocation { get; }
        void StartMonitoring(GeofenceCircularRegion region);
        void StartMonitoring(IList<GeofenceCircularRegion> regions);
        void StopMonitoring(string regionIdentifier);
        void StopMonitoringAllRegions();
        void IsLocationEnabled(Action<bool> returnAction);
    }
}

namespace Geofence.Plugin
{
    public static class CrossGeofence
    {
        public static bool IsInitialized { get; private set; }
        public static GeofencePriority GeofencePriority { get; set; }
        public static IGeofenceListener GeofenceListener { get; private set; }
        public static IGeofence Current { get; } = new GeofenceImplementation();

        public static void Initialize<TListener>() where TListener : IGeofenceListener, new()
        {
            GeofenceListener = new TListener();
            IsInitialized = true;
            GeofenceListener.OnAppStarted();
        }
    }

    public class GeofenceImplementation : IGeofence
    {
        private readonly Dictionary<string, GeofenceCircularRegion> regions = new Dictionary<string, GeofenceCircularRegion>();

        /// <summary>A copy of the monitored regions by id.</summary>
        public IReadOnlyDictionary<string, GeofenceCircularRegion> Regions
        {
            get { lock (regions) return new Dictionary<string, GeofenceCircularRegion>(regions); }
        }

        public bool IsMonitoring
        {
            get { lock (regions) return regions.Count > 0; }
        }

        public GeofenceLocation LastKnownLocation { get; private set; }

        public void StartMonitoring(GeofenceCircularRegion region)
        {
            lock (regions) regions[region.Id] = region;
            CrossGeofence.GeofenceListener?.OnMonitoringStarted(region.Id);
        }

        public void StartMonitoring(IList<GeofenceCircularRegion> regionsToMonitor)
        {
            foreach (var region in regionsToMonitor)
                StartMonitoring(region);
        }

        public void StopMonitoring(string regionIdentifier)
        {
            bool removed;
            lock (regions) removed = regions.Remove(regionIdentifier);
            if (removed)
                CrossGeofence.GeofenceListener?.OnMonitoringStopped(regionIdentifier);
        }

        public void StopMonitoringAllRegions()
        {
            lock (regions) regions.Clear();
            CrossGeofence.GeofenceListener?.OnMonitoringStopped();
        }

        /// <summary>
        /// Answers true at once; the plugin asks the phone whether location services are turned on.
        /// </summary>
        public void IsLocationEnabled(Action<bool> returnAction) => returnAction(true);

        /// <summary>The phone entered a monitored region; false if no such region is monitored.</summary>
        public bool ReportTransition(string regionId, GeofenceTransition transition)
        {
            GeofenceCircularRegion region;
            lock (regions)
                if (!regions.TryGetValue(regionId, out region))
                    return false;
            CrossGeofence.GeofenceListener?.OnRegionStateChanged(new GeofenceResult { RegionId = region.Id, Latitude = region.Latitude, Longitude = region.Longitude, Transition = transition });
            return true;
        }

        public void ReportLocation(double latitude, double longitude)
        {
            LastKnownLocation = new GeofenceLocation { Latitude = latitude, Longitude = longitude };
            CrossGeofence.GeofenceListener?.OnLocationChanged(LastKnownLocation);
        }
    }
}
