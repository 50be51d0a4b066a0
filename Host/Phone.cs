using System.Globalization;
using Geofence.Plugin;
using Geofence.Plugin.Abstractions;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

namespace Host
{
    /// <summary>What the phone's own services report: where it is, and the geofence regions it enters.</summary>
    public partial class HostSession
    {
        void Phone(string verb, string argument)
        {
            var words = (argument ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (verb == "place" && words.Length == 2)
            {
                double latitude = double.Parse(words[0], CultureInfo.InvariantCulture), longitude = double.Parse(words[1], CultureInfo.InvariantCulture);
                ((GeolocatorImplementation)CrossGeolocator.Current).SetPosition(latitude, longitude);
                ((GeofenceImplementation)CrossGeofence.Current).ReportLocation(latitude, longitude);
            }
            else if (verb == "enter" && words.Length == 1)
            {
                if (!((GeofenceImplementation)CrossGeofence.Current).ReportTransition(words[0], GeofenceTransition.Entered))
                    Say("no region " + words[0] + " is monitored");
            }
            else
                Say(Help);
        }
    }
}
