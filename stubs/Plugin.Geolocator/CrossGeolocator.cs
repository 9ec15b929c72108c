// Stand-in for Plugin.Geolocator's CrossGeolocator: the device's position comes from the setting
// FM_POSITION ("latitude,longitude", invariant culture, read at each request). Without it the device has
// no fix: the request waits out its timeout and fails with TaskCanceledException, as the package does.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new SettingGeolocator();

        sealed class SettingGeolocator : IGeolocator
        {
            public async Task<Position> GetPositionAsync(TimeSpan timeout)
            {
                var setting = Environment.GetEnvironmentVariable("FM_POSITION");
                if (string.IsNullOrWhiteSpace(setting))
                {
                    await Task.Delay(timeout);
                    throw new TaskCanceledException("No position fix within " + timeout);
                }
                var parts = setting.Split(',');
                if (parts.Length != 2
                    || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                    || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                    throw new FormatException("FM_POSITION must be \"latitude,longitude\", not \"" + setting + "\"");
                return new Position { Latitude = latitude, Longitude = longitude };
            }
        }
    }
}
