using System;
using Calbedex.Shared.Geometry2D;

namespace TileEngine.TileProvider
{
    /// <summary>
    /// A tiled map: how map coordinates lie in the tile pyramid. "World" space is the unit square
    /// the pyramid covers; at zoom z it is TileSize * 2^z canvas pixels wide.
    /// </summary>
    public abstract class TileProviderBase
    {
        protected TileProviderBase(int tileSize, int maxZoom)
        {
            TileSize = tileSize;
            MaxZoom = maxZoom;
        }

        /// <summary>The side of one tile in pixels.</summary>
        public int TileSize { get; }

        /// <summary>The deepest zoom level a view may go to.</summary>
        public int MaxZoom { get; }

        /// <summary>The map position shown when a view has no centre of its own.</summary>
        public abstract Double2 DefaultCenter { get; }

        public abstract Double2 MapToWorld(Double2 map);

        public abstract Double2 WorldToMap(Double2 world);

        /// <summary>The width of the whole world in canvas pixels at the given zoom.</summary>
        public double WorldPixels(double zoomLevel) => TileSize * Math.Pow(2, zoomLevel);
    }
}
