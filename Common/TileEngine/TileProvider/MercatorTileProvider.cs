/*
 * Converts between degrees and the tile engine's world coordinates in 0..1 for the web Mercator
 * map, passing 256 and 21 to TileProviderBase.
 */
using System;
using Calbedex.Shared.Geometry2D;

namespace TileEngine.TileProvider
{
    /// <summary>
    /// The world map in the web Mercator projection; map positions are (latitude, longitude) in
    /// degrees.
    /// </summary>
    public class MercatorTileProvider : TileProviderBase
    {
        public MercatorTileProvider()
            : base(256, 21)
        {
        }

        public override Double2 DefaultCenter => new Double2(0, 0);

        public override Double2 MapToWorld(Double2 map)
        {
            // Here map.X is the latitude and map.Y the longitude. For example, latitude 0 and
            // longitude 0 give world (0.5, 0.5). The y value grows southwards and reaches 0 near
            // 85.05°N, and at ±90° the log term becomes infinite.
            var latitude = map.X * Math.PI / 180;
            var x = (map.Y + 180) / 360;
            var y = (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2;
            return new Double2(x, y);
        }

        public override Double2 WorldToMap(Double2 world)
        {
            var latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * world.Y))) * 180 / Math.PI;
            return new Double2(latitude, world.X * 360 - 180);
        }
    }
}
