using Common;
using Geofence.Plugin.Abstractions;
using Plugin.Geolocator.Abstractions;
using System;


namespace Gandalf.Location
{
    /// <summary>
    /// Event payload for a geofence location update.
    /// </summary>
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
    /// Event payload for a connectivity change; Location may go with it.
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
        public GeofenceLocation Location { get; set; }
    }
}
