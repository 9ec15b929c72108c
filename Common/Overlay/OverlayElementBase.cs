using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using TileEngine;
using TileEngine.TileProvider;

namespace Common.Overlay
{
    /// <summary>Something drawn over the tiles of a tile map, placed in map coordinates.</summary>
    public abstract class OverlayElementBase
    {
        protected OverlayElementBase(TileProviderBase provider)
        {
            Provider = provider;
        }

        public TileProviderBase Provider { get; }

        public bool Visible { get; set; } = true;

        /// <summary>The viewport the element was added to; null until then.</summary>
        public TileRender Render { get; internal set; }

        /// <summary>
        /// True when the element covers the map position. pixelScale is the device pixels per view
        /// unit, for elements whose size is given on screen.
        /// </summary>
        public abstract bool ContainsPoint(Double2 mapPosition, double pixelScale);

        /// <summary>One line per thing the element shows in the viewport, for the text screen.</summary>
        public abstract IEnumerable<string> Describe(double pixelScale);
    }
}
