/*
 * Holds a latitude/longitude pair and gives the great-circle distance between two points by the
 * spherical law of cosines on a sphere with a 6371 km radius.
 */
using System;

namespace Common.Models
{
    /// <summary>
    /// Latitude and longitude in degrees; 0,0 stands for "no position".
    /// </summary>
    public class GeoPosition
    {
        public GeoPosition() { }

        public GeoPosition(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>
        /// A point exactly at latitude 0 and longitude 0 also counts as unavailable.
        /// </summary>
        public bool IsAvailable => Latitude != 0 || Longitude != 0;

        /// <summary>The great-circle distance in kilometres.</summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double r(double d) => d * Math.PI / 180.0;
            var cos = Math.Sin(r(lat1)) * Math.Sin(r(lat2)) + Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * Math.Cos(r(lon1 - lon2));
            // Rounding can push the cosine just past 1 for identical points, which would make Acos
            // return NaN. Clamping to [-1, 1] gives 0 km instead.
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * 6371.0;
        }
    }
}
