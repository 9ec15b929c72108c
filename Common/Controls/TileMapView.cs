using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Common.BitmapFont;
using Common.DependencyServices;
using Common.Overlay;
using TileEngine;
using TileEngine.TileProvider;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// A zoomable tile map with overlays, drawn by a renderer surface. Three spaces: view units
    /// (taps), canvas pixels (view units times TileRenderPixelScale) and map coordinates (the tile
    /// provider's). The surface shows a text account of each frame: the viewport and what every
    /// overlay draws where, in view units.
    /// </summary>
    public class TileMapView : ContentView, MR.Gestures.IGestureAwareElement, IDisposable
    {
        protected IRenderer renderer;
        protected MR.Gestures.ContentView rendererView;
        protected TileRender tileRender = new TileRender();
        protected FontAtlas font = new FontAtlas(7, 14);
        readonly Label frame = new Label();
        bool initialized;

        public TileMapView()
        {
            renderer = StandInRenderer.Create();
            rendererView = renderer.Init(rect => OnDisplay(renderer, rect), false);
            rendererView.Content = frame;
            Content = rendererView;
        }

        public event EventHandler<MR.Gestures.TapEventArgs> Tapped;

        /// <summary>Raised for a gesture that is not a tap (a pan or a long press).</summary>
        public event EventHandler OtherThanTappedDetected;

        /// <summary>Raised with the first frame, once the renderer draws.</summary>
        public event EventHandler TileRenderInitialized;

        public TileProviderBase TileProvider
        {
            get => tileRender.Provider;
            set
            {
                tileRender.Provider = value;
                RequestRefresh();
            }
        }

        public double ZoomLevel
        {
            get => tileRender.ZoomLevel;
            set
            {
                tileRender.ZoomLevel = value;
                RequestRefresh();
            }
        }

        /// <summary>The map position at the middle of the view.</summary>
        public Double2 Center
        {
            get => tileRender.Center;
            set
            {
                tileRender.Center = value;
                RequestRefresh();
            }
        }

        /// <summary>Device pixels per view unit.</summary>
        public double TileRenderPixelScale() => Device.Info?.ScalingFactor ?? 1;

        public Double2 PixelToMapSpace(Point viewPoint) => Viewport().CanvasToMapSpace(new Double2(viewPoint.X, viewPoint.Y) * TileRenderPixelScale());

        public Double2 MapToCanvasSpace(Double2 mapPosition) => Viewport().MapToCanvasSpace(mapPosition);

        /// <summary>Moves the map with a finger drag of (dx, dy) view units.</summary>
        public void Pan(double dx, double dy)
        {
            var viewport = Viewport();
            Center = viewport.CanvasToMapSpace(viewport.ViewSize / 2 - new Double2(dx, dy) * TileRenderPixelScale());
            OtherThanTappedDetected?.Invoke(this, EventArgs.Empty);
        }

        public void AddOverlayElement(OverlayElementBase element)
        {
            tileRender.AddOverlayElement(element);
            RequestRefresh();
        }

        public void AddOverlayElement(IEnumerable<OverlayElementBase> elements)
        {
            foreach (var element in elements)
            {
                tileRender.AddOverlayElement(element);
            }
            RequestRefresh();
        }

        public void RequestRefresh() => renderer?.RequestRefresh();

        public void SetRendererVisibility(bool visible)
        {
            rendererView.IsVisible = visible;
            RequestRefresh();
        }

        public void Dispose()
        {
            renderer?.Dispose();
            renderer = null;
        }

        /// <summary>Draws one frame: the tiles of the viewport, then the overlays.</summary>
        protected virtual void OnDisplay(IRenderer renderer, Rectangle rect)
        {
            if (!initialized)
            {
                initialized = true;
                TileRenderInitialized?.Invoke(this, EventArgs.Empty);
            }
            frame.Text = string.Join("\n", Describe());
        }

        /// <summary>The lines of the frame's text account.</summary>
        protected virtual IEnumerable<string> Describe()
        {
            if (TileProvider == null)
            {
                return new[] { "(no map)" };
            }
            var scale = TileRenderPixelScale();
            var viewport = Viewport();
            var header = FormattableString.Invariant($"map: zoom {ZoomLevel:0.#}, centre {Center}");
            return new[] { header }.Concat(viewport.Overlays.SelectMany(o => o.Describe(scale)));
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            Viewport();
            RequestRefresh();
        }

        /// <summary>The viewport sized to the view, or to the screen before the view is laid out.</summary>
        protected TileRender Viewport()
        {
            var size = StandInRenderer.SizeOf(this);
            tileRender.ViewSize = new Double2(size.Width, size.Height) * TileRenderPixelScale();
            return tileRender;
        }

        public virtual bool HandlesTap => Tapped != null;

        public bool HandlesLongPress => OtherThanTappedDetected != null;

        /// <summary>A tap at a point in view units, as the touch screen delivers it.</summary>
        public virtual void RaiseTap(Point at)
        {
            Tapped?.Invoke(this, new MR.Gestures.TapEventArgs(new[] { at }, Bounds, false));
        }

        public void RaiseLongPress(Point at)
        {
            OtherThanTappedDetected?.Invoke(this, EventArgs.Empty);
        }
    }
}
