/*
 * Settable description of a circular geofence: its id, center, radius, which transitions (entry,
 * stay, exit) notify and with what messages, whether it persists, and how long a stay must last
 * before it is reported.
 */
using System;
using Plugin.Geolocator.Abstractions;

namespace Gandalf.Location
{
    public class GeofenceRegion
    {
        public string Id { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Radius { get; set; }

        public bool NotifyOnEntry { get; set; }

        public bool NotifyOnStay { get; set; }

        public bool NotifyOnExit { get; set; }

        public string NotificationEntryMessage { get; set; }

        public string NotificationExitMessage { get; set; }

        public string NotificationStayMessage { get; set; }

        public bool Persistent { get; set; }

        public bool ShowNotification { get; set; }

        public bool ShowEntryNotification { get; set; }

        public bool ShowExitNotification { get; set; }

        public bool ShowStayNotification { get; set; }

        /// <summary>
        /// A field, not a property; it stays TimeSpan.Zero unless it is assigned.
        /// </summary>
        public TimeSpan StayedInThresholdDuration;
    }
}
