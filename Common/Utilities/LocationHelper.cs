/*
 * Polls the device location on a background loop, checks each fix against the last major position,
 * raises the matching event, and stores the latest fix in the app settings as a "lat;lon" string.
 * StartMonitoring first requests the location permission and reports the result through
 * PermissionStatusUpdated; StopMonitoring cancels the loop's token. The loop state lives on the
 * Instance singleton, while the saved position is static.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Common.DependencyServices;
using Common.Models;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

namespace Common.Utilities
{
    /// <summary>
    /// The device's position. While monitoring, a fix is read every PollInterval; a fix further
    /// than the monitoring distance (metres) from the last major one is a MajorPositionChange,
    /// a nearer one a MinorPositionChange. The last fix is kept in the settings as SavedPosition.
    /// </summary>
    public class LocationHelper
    {
        const string SavedPositionKey = "location_saved_position";
        public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
        static readonly TimeSpan FixTimeout = TimeSpan.FromSeconds(5);

        public static LocationHelper Instance { get; } = new LocationHelper();

        public event EventHandler<bool> PermissionStatusUpdated;
        public event EventHandler<GeoPosition> MajorPositionChange;
        public event EventHandler<GeoPosition> MinorPositionChange;

        static GeoPosition savedPosition;

        /// <summary>The last known position; 0,0 (not available) before the first fix.</summary>
        public static GeoPosition SavedPosition
        {
            get
            {
                if (savedPosition == null)
                {
                    // The setting is read lazily, once. A missing setting, a value without exactly
                    // one ';', or a number that won't parse all give the unavailable 0,0 position.
                    // That result is cached as well, so the setting is not read again.
                    var parts = DependencyServiceFactory.AppSettings?.GetString(SavedPositionKey, null)?.Split(';');
                    savedPosition = parts != null && parts.Length == 2
                        && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
                        ? new GeoPosition(lat, lon) : new GeoPosition();
                }
                return savedPosition;
            }
            private set
            {
                savedPosition = value;
                // Using the invariant culture on both sides keeps '.' as the decimal separator, so
                // a value such as 55.5;12.25 round-trips even where the culture writes commas.
                DependencyServiceFactory.AppSettings?.SetString(SavedPositionKey,
                    value.Latitude.ToString(CultureInfo.InvariantCulture) + ";" + value.Longitude.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static bool IsValidLocation(double latitude, double longitude)
        {
            // Exactly 0,0 is rejected as well as NaN and out-of-range values, which matches
            // GeoPosition.IsAvailable.
            return !double.IsNaN(latitude) && !double.IsNaN(longitude)
                && Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180
                && (latitude != 0 || longitude != 0);
        }

        public static bool IsValidLocation(GeoPosition position) => position != null && IsValidLocation(position.Latitude, position.Longitude);

        public static bool IsValidLocation(Position position) => position != null && IsValidLocation(position.Latitude, position.Longitude);

        CancellationTokenSource monitoring;
        GeoPosition lastMajor;

        /// <summary>Asks for the location permission, then reads fixes until StopMonitoring.</summary>
        public void StartMonitoring(int majorChangeMetres)
        {
            // Any previous loop is cancelled first. Each loop captures its own token source, so a
            // later Start or Stop call never revives a cancelled loop.
            StopMonitoring();
            var cts = monitoring = new CancellationTokenSource();
            Task.Run(async () =>
            {
                var granted = await PermissionUtil.RequestPermission(Permission.Location).ConfigureAwait(false);
                PermissionStatusUpdated?.Invoke(this, granted);
                // If the permission is denied, no fix is read. A cancelled delay is caught, and
                // the while condition then ends the loop.
                while (granted && !cts.IsCancellationRequested)
                {
                    await ReadFix(majorChangeMetres, cts.Token).ConfigureAwait(false);
                    try { await Task.Delay(PollInterval, cts.Token).ConfigureAwait(false); }
                    catch (TaskCanceledException) { }
                }
            });
        }

        public void StopMonitoring()
        {
            monitoring?.Cancel();
            monitoring = null;
        }

        async Task ReadFix(int majorChangeMetres, CancellationToken token)
        {
            Position fix;
            try
            {
                // Timeouts and format errors skip only this round. Any other exception leaves the
                // loop and ends monitoring.
                fix = await CrossGeolocator.Current.GetPositionAsync(FixTimeout).ConfigureAwait(false);
            }
            catch (Exception e) when (e is TaskCanceledException || e is FormatException)
            {
                return;
            }
            if (token.IsCancellationRequested || !IsValidLocation(fix))
                return;
            var position = new GeoPosition(fix.Latitude, fix.Longitude);
            SavedPosition = position;
            // Distance returns kilometres, hence the factor of 1000. With majorChangeMetres set to
            // 50, a fix 0.03 km away is 30 m and counts as minor, while 0.08 km is 80 m, counts as
            // major and becomes the new reference. lastMajor survives StopMonitoring.
            var major = lastMajor == null
                || GeoPosition.Distance(lastMajor.Latitude, lastMajor.Longitude, position.Latitude, position.Longitude) * 1000 > majorChangeMetres;
            if (major)
            {
                lastMajor = position;
                MajorPositionChange?.Invoke(this, position);
            }
            else
                MinorPositionChange?.Invoke(this, position);
        }
    }
}
