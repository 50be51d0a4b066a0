// Stands in for the Xamarin Geolocator plugin (Plugin.Geolocator, Plugin.Geolocator.Abstractions):
// a phone's location that is whatever was last set through GeolocatorImplementation.SetPosition.
// Setting it raises PositionChanged; GetPositionAsync returns it, and fails while none has been
// set, as a phone without a fix does.
using System;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position()
        {
        }

        public Position(Position position)
        {
            Latitude = position.Latitude;
            Longitude = position.Longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }

    public class ListenerSettings
    {
        public bool AllowBackgroundUpdates { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsListening { get; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        Task<Position> GetPositionAsync(TimeSpan? timeout = null);
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null);
        Task<bool> StopListeningAsync();
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new GeolocatorImplementation();
    }

    public class GeolocatorImplementation : IGeolocator
    {
        private volatile Position position;

        public double DesiredAccuracy { get; set; } = 100;
        public bool IsListening { get; private set; }
        public bool IsGeolocationAvailable { get; } = true;
        public bool IsGeolocationEnabled { get; } = true;

        public event EventHandler<PositionEventArgs> PositionChanged;

        public void SetPosition(double latitude, double longitude)
        {
            position = new Position { Latitude = latitude, Longitude = longitude };
            PositionChanged?.Invoke(this, new PositionEventArgs(new Position(position)));
        }

        /// <summary>
        /// The timeout is ignored: with no position set, the task fails at once instead of waiting
        /// for a fix.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null)
        {
            var current = position;
            if (current == null)
                return Task.FromException<Position>(new TimeoutException("No position is known"));
            return Task.FromResult(new Position(current));
        }

        /// <summary>
        /// The arguments are ignored and only the flag changes; PositionChanged is raised by
        /// SetPosition whether or not listening, unlike the plugin.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null)
        {
            IsListening = true;
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            IsListening = false;
            return Task.FromResult(true);
        }
    }
}
