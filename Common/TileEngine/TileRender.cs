using System;
using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using Common.Overlay;
using TileEngine.TileProvider;

namespace TileEngine
{
    /// <summary>
    /// The viewport of a tile map: which map position is at the middle of the view, at which zoom,
    /// and the overlays drawn over the tiles. Canvas space is the view in device pixels, origin top
    /// left.
    /// </summary>
    public class TileRender
    {
        readonly List<OverlayElementBase> overlays = new List<OverlayElementBase>();
        TileProviderBase provider;
        double zoomLevel;

        public TileProviderBase Provider
        {
            get => provider;
            set
            {
                provider = value;
                Center = value?.DefaultCenter ?? default(Double2);
                ZoomLevel = zoomLevel;
            }
        }

        /// <summary>The map position at the middle of the view.</summary>
        public Double2 Center { get; set; }

        /// <summary>Zoom level, kept between 0 and the provider's deepest level.</summary>
        public double ZoomLevel
        {
            get => zoomLevel;
            set => zoomLevel = Math.Max(0, Math.Min(provider?.MaxZoom ?? 0, value));
        }

        /// <summary>The view's size in canvas pixels.</summary>
        public Double2 ViewSize { get; set; }

        public IReadOnlyList<OverlayElementBase> Overlays => overlays;

        public Double2 MapToCanvasSpace(Double2 map)
        {
            var pixels = provider.WorldPixels(zoomLevel);
            return (provider.MapToWorld(map) - provider.MapToWorld(Center)) * pixels + ViewSize / 2;
        }

        public Double2 CanvasToMapSpace(Double2 canvas)
        {
            var pixels = provider.WorldPixels(zoomLevel);
            return provider.WorldToMap((canvas - ViewSize / 2) / pixels + provider.MapToWorld(Center));
        }

        /// <summary>Where a map position is on screen, as whole view units, e.g. "120,340".</summary>
        public string ViewPoint(Double2 map, double pixelScale)
        {
            var view = MapToCanvasSpace(map) / pixelScale;
            return $"{(int)view.X},{(int)view.Y}";
        }

        public void AddOverlayElement(OverlayElementBase element)
        {
            element.Render = this;
            overlays.Add(element);
        }

        public void RemoveOverlayElement(OverlayElementBase element)
        {
            overlays.Remove(element);
        }
    }
}
