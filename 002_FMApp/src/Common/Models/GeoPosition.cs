/*
 * Stores a latitude/longitude pair, converts it to and from a "lat;lon" string and Xamarin
 * positions, and measures great-circle distance in kilometres.
 */
using System;
using System.Globalization;
using Plugin.Geolocator.Abstractions;

namespace FMApp.Common.Models {
	public class GeoPosition {
		private const char geoPositionSeparator = ';';
		private readonly NumberFormatInfo numberFormatProvider = new NumberFormatInfo { NumberDecimalSeparator = "." };

		public GeoPosition() : this(0, 0) { }

		public GeoPosition(double latitude, double longitude) {
			Latitude = latitude;
			Longitude = longitude;
		}

		public GeoPosition(Position input) : this(input.Latitude, input.Longitude) { }

		/// <summary>
		/// The text is split on ';' and both parts are read with '.' as decimal separator whatever
		/// the device culture, so "55.6;12.5" gives 55.6 and 12.5; a null, one-part or unparsable
		/// string leaves 0,0.
		/// </summary>
		public GeoPosition(string semiColonSeparatedLatLong) {
			try {
				var parts = semiColonSeparatedLatLong.Split(new[] { geoPositionSeparator });

				Latitude = Convert.ToDouble(parts[0], numberFormatProvider);
				Longitude = Convert.ToDouble(parts[1], numberFormatProvider);
			}
			catch {
				Latitude = 0;
				Longitude = 0;
			}
		}

		public double Latitude { get; set; }
		public double Longitude { get; set; }

		/// <summary>
		/// Availability is read from the sum, so 0,0 and any pair adding to zero, such as 10 and
		/// -10, report false.
		/// </summary>
		public bool IsAvailable { get { return !((Latitude + Longitude) == 0); } }

		public string ToSemiColonSepString() {
			var lat = Latitude.ToString(numberFormatProvider);
			var lon = Longitude.ToString(numberFormatProvider);

			return $"{lat}{geoPositionSeparator}{lon}";
		}

		public string GetDistanceString(double latitude, double longitude) {
			var d = GetDistanceTo(latitude, longitude, 2);
			var uom = "km";

			return $"∼ {d.ToString("N")} {uom}";
		}

		/// <summary>
		/// With two plain doubles a call binds to this unrounded overload rather than the one with
		/// an optional rounding argument.
		/// </summary>
		public double GetDistanceTo( double latitude, double longitude )
		{
			return Distance( Latitude, Longitude, latitude, longitude );
		}

		public double GetDistanceTo( double latitude, double longitude, int roundToDecimals = 2 )
		{
			return GetDistanceTo( new GeoPosition( latitude, longitude ), roundToDecimals );
		}

		public double GetDistanceTo(GeoPosition other, int roundToDecimals = 2)
		{
			return Math.Round( Distance( Latitude, Longitude, other.Latitude, other.Longitude ), roundToDecimals);
		}

		public double GetDistanceTo( GeoPosition other )
		{
			return Distance( Latitude, Longitude, other.Latitude, other.Longitude );
		}

		public static double Distance(double lat1, double lon1, double lat2, double lon2) {
			double theta = lon1 - lon2;
			// Spherical law of cosines; the cosine is clamped to [-1, 1] so rounding on equal or
			// antipodal points can't make Acos return NaN. The angle in degrees times 60 nautical
			// miles, 1.1515 miles per nautical mile and 1.609344 km per mile gives kilometres.
			double dist = Rad2Deg(Math.Acos(Math.Max(-1.0, Math.Min(1.0, Math.Sin(Deg2Rad(lat1)) * Math.Sin(Deg2Rad(lat2)) + Math.Cos(Deg2Rad(lat1)) * Math.Cos(Deg2Rad(lat2)) * Math.Cos(Deg2Rad(theta))))));
			return dist * 60 * 1.1515 * 1.609344;
		}

		private static double Deg2Rad(double deg) {
			return deg * Math.PI / 180.0;
		}

		private static double Rad2Deg(double rad) {
			return rad / Math.PI * 180.0;
		}

		public Position ToXamarinPosition() {
			return new Position { Latitude = Latitude, Longitude = Longitude };
		}
	}
}
