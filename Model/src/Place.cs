/*
 * Holds a named location with latitude, longitude and timestamp, plus a factory for an unknown
 * place and value equality over all four fields.
 */
using System;

namespace Model
{
    public class Place
    {
        public static String DefaultName;
        public static DateTimeOffset DefaultTimestamp = DateTimeOffset.MinValue;

        public const Double DefaultLastKnownLocationLatitude = 0;
        public const Double DefaultLastKnownLocationLongitude = 0;
        /// <summary>
        /// Set once when the type is first initialized; it is not refreshed on later reads.
        /// </summary>
        public static DateTimeOffset NowTimestamp = DateTimeOffset.Now;

        public Place (String name, Double latitude, Double longitude, DateTimeOffset timestamp)
        {
            Name = name;
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Sets DefaultName to an empty string on every call and returns a place at latitude 0,
        /// longitude 0, with DateTimeOffset.MinValue as its timestamp.
        /// </summary>
        public static Place Default()
        {
            DefaultName = String.Empty;
            return new Place(DefaultName, DefaultLastKnownLocationLatitude, DefaultLastKnownLocationLongitude, DefaultTimestamp);
        }

        public String Name
        {
            get;
            set;
        }

        public Double Latitude
        {
            get;
            set;
        }

        public Double Longitude
        {
            get;
            set;
        }

        public DateTimeOffset Timestamp
        {
            get;
            set;
        }

        public override string ToString()
        {
            return string.Format("(Name={0}, Latitude={1}, Longitude={2}, Timestamp={3})", Name, Latitude, Longitude, Timestamp);
        }

        public bool Equals(Place other)
        {
            return this == other;
        }
        public override bool Equals(object obj)
        {
            return obj is Place && this == (Place)obj;
        }
        /// <summary>
        /// Two nulls compare equal, and one null compares unequal. Coordinates may differ by no
        /// more than Double.Epsilon, so in practice they must match exactly. Timestamps are
        /// compared as instants, so equal instants with different offsets still match.
        /// </summary>
        public static bool operator ==(Place x, Place y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return false;
            return (x.Name == y.Name)
                   && Math.Abs(x.Latitude - y.Latitude) <= Double.Epsilon
                   && Math.Abs(x.Longitude - y.Longitude) <= Double.Epsilon
                   && (x.Timestamp == y.Timestamp);
        }
        public static bool operator !=(Place x, Place y)
        {
            return !(x == y);
        }
        /// <summary>
        /// Hashes the same four fields through an anonymous type.
        /// </summary>
        public override int GetHashCode()
        {
            return new { Name, Latitude, Longitude, Timestamp }.GetHashCode();
        }
    }
}
