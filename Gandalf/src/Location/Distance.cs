using System;

namespace Gandalf.Location
{
    /// <summary>
    /// Distance.cs
    /// To calculate the distance of two gps points
    /// </summary>
    public static class Distance
    {
        //meters
        public const double RegionRadius = 50;
        /// <summary>
        /// Wider ring in meters used to keep regions from conflicting; three times RegionRadius.
        /// </summary>
        public const double RegionAvoidConflictingRadius = 150;

        /// <summary>
        /// Calculates the distance(m) between two locations
        /// </summary>
        /// <param name="loc1">GPS message 1</param>
        /// <param name="loc2">GPS message 2</param>
        /// <returns>Absolute distance</returns>
        public static double BetweenTwoLocationsInMeters(LocationCoordinate loc1, LocationCoordinate loc2)
        {
            // Always overwritten below; the initial value is never returned.
            double distance = double.MinValue;
            var latitude1 = loc1.Latitude * Math.PI / 180;
            var longitude1 = loc1.Longitude * Math.PI / 180;
            var latitude2 = loc2.Latitude * Math.PI / 180;
            var longitude2 = loc2.Longitude * Math.PI / 180;
            var longitudeDes = longitude2 - longitude1;
            var latitudeDes = latitude2 - latitude1;
            // Haversine term: sin²(Δlat/2) + cos(lat1)·cos(lat2)·sin²(Δlon/2), all angles in
            // radians.
            var temp = Math.Pow(Math.Sin(latitudeDes / 2), 2) + Math.Cos(latitude1) * Math.Cos(latitude2) * Math.Pow(Math.Sin(longitudeDes / 2), 2);
            // Central angle in radians; multiplied by the radius below to give kilometers.
            var centralAngle = 2 * Math.Asin(Math.Sqrt(temp));
            // Earth radius taken as 6376.5 km; one degree of latitude gives about 111.29 km.
            distance = 6376.5 * centralAngle;
            // Kilometers to meters; the result is never negative because Asin of a square root
            // lies in [0, π/2].
            return distance * 1000;
        }

    }

    public class Region
    {
        public string ID;
        public int Radius;
        public LocationCoordinate Center;
    }

    public class LocationCoordinate
    {
        public double Longitude { set; get; }
        public double Latitude { set; get; }
    }

    public class Location
    {
        public LocationCoordinate Coordinate { get; set; }
        public DateTime TimeStamp { get; set; }
        public double Accuracy { get; set; }

        /// <summary>
        /// Sentinel for no known location: the coordinates are 0,0 and the timestamp is
        /// DateTime.MinValue; compare against it rather than testing the coordinates.
        /// </summary>
        public static readonly Location Empty = new Location()
        {
            Accuracy = 0,
            Coordinate = new LocationCoordinate() { Latitude = 0, Longitude = 0 },
            TimeStamp = DateTime.MinValue,
        };
    }
}
