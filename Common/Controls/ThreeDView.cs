using System;
using System.Linq;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Common.BimEngine;
using Common.DependencyServices;
using Xamarin.Forms;
using static Common.BimEngine.Loader;

namespace Common.Controls
{
    /// <summary>
    /// The 3D model viewer: a first-person camera in a building model. A tap picks the nearest
    /// shown element under it; one-finger drags turn the camera, two-finger drags walk. Public
    /// positions are world coordinates (render space plus the model's render offset). The surface
    /// shows a text account of each frame.
    /// </summary>
    public class ThreeDView : ContentView, MR.Gestures.IGestureAwareElement, IDisposable
    {
        public RenderEngine engine = new RenderEngine();
        readonly Action<bool> engineReady;
        readonly Camera camera = new Camera();
        readonly Label frame = new Label();
        readonly MR.Gestures.ContentView rendererView;
        readonly MultiTouchHandler touch;
        IRenderer renderer;
        LoadedModelData model;
        bool ready;
        bool takeScreenshot;

        /// <param name="engineReady">Told once whether the device can run the free 3D viewer.</param>
        public ThreeDView(Action<bool> engineReady)
        {
            this.engineReady = engineReady;
            renderer = StandInRenderer.Create();
            rendererView = renderer.Init(OnDisplay, false);
            rendererView.Content = frame;
            Content = rendererView;
            touch = new MultiTouchHandler(OnMove, rendererView);
            RequestRefresh();
        }

        /// <summary>A tap: its point when it hit the model, else null.</summary>
        public event EventHandler<Point?> Tapped;
        public event EventHandler<int> ElementSelected;
        /// <summary>The camera turned by (heading, pitch) radians.</summary>
        public event EventHandler<Double2> Rotated;
        /// <summary>The camera walked to this world position.</summary>
        public event EventHandler<Double3> Moved;
        public event EventHandler GPUBuffersDisposed;
        public event EventHandler<byte[]> ScreenshotTaken;

        public bool CanFreeMode => ready;
        public bool FreeMode { get; set; }
        public bool PickingEnabled { get; set; } = true;
        public bool AllowElevationControl { get; set; }

        /// <summary>Where the last tap hit the model.</summary>
        public Double3 ClickPosition { get; private set; }

        /// <summary>The direction of the last tap's ray.</summary>
        public Double3? ClickDirection { get; private set; }

        public double FieldOfViewY => camera.FieldOfViewY;

        public Double3 CameraDirection
        {
            get => camera.GetViewDirection();
            set
            {
                camera.SetViewDirection(value);
                RequestRefresh();
            }
        }

        Double3 Offset => model?.RenderOffset ?? default(Double3);

        public void SetScene(int buildingBaseID, LoadedModelData data)
        {
            model = data;
            engine.Nodes = data.Nodes;
            RequestRefresh();
        }

        /// <summary>Puts the camera's eye at the world position.</summary>
        public void SetPosition(Double3 position)
        {
            camera.EyePos = position - Offset;
            RequestRefresh();
        }

        /// <summary>The middle of the model's bounds, in world coordinates.</summary>
        public Double3 GetModelCenterPoint()
        {
            var nodes = engine.Nodes;
            if (nodes.Count == 0)
            {
                return Offset;
            }
            var min = new Double3(nodes.Min(n => n.Min.X), nodes.Min(n => n.Min.Y), nodes.Min(n => n.Min.Z));
            var max = new Double3(nodes.Max(n => n.Max.X), nodes.Max(n => n.Max.Y), nodes.Max(n => n.Max.Z));
            return (min + max) / 2 + Offset;
        }

        /// <summary>Cuts the model away above the last picked point, or removes the cut.</summary>
        public void CutAtSelection(bool cut)
        {
            engine.CutHeight = cut ? ClickPosition.Y - Offset.Y : (double?)null;
            RequestRefresh();
        }

        public void DeselectElement(bool refresh)
        {
            engine.Marked = 0;
            if (refresh)
            {
                RequestRefresh();
            }
        }

        /// <summary>The next frame is delivered through ScreenshotTaken.</summary>
        public void TakeScreenshot()
        {
            takeScreenshot = true;
            RequestRefresh();
        }

        public void DisposeGPUBuffers()
        {
            engine.DisposeGPUBuffers();
            GPUBuffersDisposed?.Invoke(this, EventArgs.Empty);
        }

        public void RequestRefresh() => renderer?.RequestRefresh();

        public void SetRendererVisibility(bool visible)
        {
            rendererView.IsVisible = visible;
        }

        public void Dispose()
        {
            renderer?.Dispose();
            renderer = null;
        }

        /// <summary>Turns the camera to the element and taps the middle of the view.</summary>
        public void PickElement(int id)
        {
            var node = engine.ShownNodes.FirstOrDefault(n => n.ID == id);
            if (node != null)
            {
                camera.SetViewDirection(node.Center - camera.EyePos);
                var size = ViewSize();
                RaiseTap(new Point(size.Width / 2, size.Height / 2));
            }
        }

        public bool HandlesTap => Tapped != null || ElementSelected != null;

        public bool HandlesLongPress => false;

        public void RaiseTap(Point at)
        {
            var size = ViewSize();
            var direction = camera.RayThrough(at.X, at.Y, size.Width, size.Height);
            ClickDirection = direction;
            var hit = default(Double3);
            var node = PickingEnabled ? engine.Pick(camera.EyePos, direction, out hit) : null;
            if (node != null)
            {
                ClickPosition = hit + Offset;
            }
            Tapped?.Invoke(this, node != null ? at : (Point?)null);
            if (node != null)
            {
                ElementSelected?.Invoke(this, node.ID);
            }
            RequestRefresh();
        }

        /// <summary>A long press picks as a tap does.</summary>
        public void RaiseLongPress(Point at) => RaiseTap(at);

        void OnDisplay(Rectangle rect)
        {
            if (!ready)
            {
                ready = true;
                engineReady(true);
            }
            touch.Tick();
            var drawn = model == null ? 0 : engine.Draw();
            var eye = camera.EyePos + Offset;
            var floor = model?.Floors.Where(f => f.Elevation <= camera.EyePos.Y).OrderBy(f => f.Elevation).LastOrDefault();
            frame.Text = model == null
                ? "3D: no model"
                : $"3D: {drawn} of {engine.Nodes.Count} elements, {floor?.Name}, eye {eye}, looking {camera.GetViewDirection()}"
                  + (engine.Marked > 0 ? $", element {engine.Marked} marked" : "");
            if (takeScreenshot)
            {
                takeScreenshot = false;
                ScreenshotTaken?.Invoke(this, renderer.BackbufferToJpeg());
            }
        }

        /// <summary>One finger turns the camera; more fingers walk it over the ground.</summary>
        void OnMove(Double2 center, int fingers, Double2 offset, double scale)
        {
            var height = ViewSize().Height;
            if (fingers == 1)
            {
                var turn = new Double2(offset.X * camera.FieldOfViewY / height, offset.Y * camera.FieldOfViewY / height);
                camera.Heading += turn.X;
                camera.Pitch = Math.Max(-1.4, Math.Min(1.4, camera.Pitch + turn.Y));
                Rotated?.Invoke(this, turn);
            }
            else
            {
                var forward = camera.GetViewDirection();
                var ground = new Double3(forward.X, 0, forward.Z).Normalized();
                var right = ground.Cross(new Double3(0, 1, 0));
                camera.EyePos += ground * (offset.Y / height * 10) - right * (offset.X / height * 10);
                Moved?.Invoke(this, camera.EyePos + Offset);
            }
            RequestRefresh();
        }

        Size ViewSize() => StandInRenderer.SizeOf(this);
    }
}
