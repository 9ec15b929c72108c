// Stands in for the platform's GPU renderer (the GL surface and its textures): it keeps what the app
// draws and hands out frames on the main thread, without drawing pixels.
using System;
using System.IO;
using Common.Controls;
using Common.DependencyServices;
using Xamarin.Forms;

[assembly: Dependency(typeof(StandInRenderer))]

namespace Common.DependencyServices
{
    public class StandInRenderer : IRenderer
    {
        readonly object gate = new object();
        Action<Rectangle> onDisplay;
        MR.Gestures.ContentView view;
        bool framePending;
        bool disposed;

        /// <summary>Whether the surface lets the views below show through.</summary>
        public bool Transparent { get; private set; }

        /// <summary>The last panorama window drawn.</summary>
        public TexturedQuad LastQuad { get; private set; }

        /// <summary>The platform's renderer when it registered one, else this stand-in.</summary>
        public static IRenderer Create()
        {
            return DependencyService.Get<IRenderer>(DependencyFetchTarget.NewInstance) ?? new StandInRenderer();
        }

        public MR.Gestures.ContentView Init(Action<Rectangle> onDisplay, bool transparent)
        {
            this.onDisplay = onDisplay;
            Transparent = transparent;
            view = new MR.Gestures.ContentView();
            return view;
        }

        public Texture CreateTexture(Stream stream, string name)
        {
            var data = new MemoryStream();
            stream?.CopyTo(data);
            return new Texture(name, data.ToArray());
        }

        public void RenderEquirectangularQuad(TexturedQuad quad)
        {
            LastQuad = quad;
        }

        public void RequestRefresh()
        {
            lock (gate)
            {
                if (framePending || disposed || onDisplay == null)
                {
                    return;
                }
                framePending = true;
            }
            Device.BeginInvokeOnMainThread(DrawFrame);
        }

        /// <summary>A hidden surface draws nothing; the request is dropped as a GL view would.</summary>
        void DrawFrame()
        {
            lock (gate)
            {
                framePending = false;
                if (disposed || !view.IsVisible)
                {
                    return;
                }
            }
            var size = SizeOf(view);
            onDisplay(new Rectangle(0, 0, size.Width, size.Height));
        }

        /// <summary>A blank white image of the surface's pixel size.</summary>
        public byte[] BackbufferToJpeg()
        {
            var scale = Device.Info?.ScalingFactor ?? 1;
            var size = SizeOf(view);
            return PlaceholderImage.Png((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale));
        }

        /// <summary>A view's size, or the screen's before the view has been laid out.</summary>
        public static Size SizeOf(VisualElement view)
        {
            return view.Width > 0 && view.Height > 0 ? new Size(view.Width, view.Height) : Device.Info?.ScaledScreenSize ?? new Size(1, 1);
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
            }
        }
    }
}
