// Stand-in for Plugin.Geolocator's abstractions: a one-shot position fix and the position it gives.
using System;
using System.Threading.Tasks;

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        /// <summary>The current position; fails with TaskCanceledException when no fix arrives within timeout.</summary>
        Task<Position> GetPositionAsync(TimeSpan timeout);
    }

    public class Position
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
