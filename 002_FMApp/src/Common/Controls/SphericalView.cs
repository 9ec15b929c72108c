/*
 * Shows a panoramic picture, either a still image or a camera's live preview, as a view the user
 * can drag to look around, with a semi-transparent loading overlay on top. Drag gestures change
 * the heading and pitch of a ViewController and ask for a redraw. The renderer's display callback
 * draws the current texture as a quad cut from the panorama, using those angles. In livestream
 * mode, the first display opens an HTTP stream, and a background task splits it into frames. The
 * task hands the newest frame to the display callback through the currentImage and newImage
 * fields. The file also holds an image control that measures itself square and a small struct of
 * layout values.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Common.Utilities;
using Common.DependencyServices;
using Common.BimEngine;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using FMApp.Common.Models;
using FMApp.Common.Service;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Net;
using System.Text;

namespace FMApp.Common.Controls
{
    public class SphericalView : Xamarin.Forms.ContentView
    {
        public IRenderer Renderer;
        private MR.Gestures.ContentView rendererView;
        /// <summary>
        /// The handler's Tick is called once per draw, at the end of OnDisplay.
        /// </summary>
        public MultiTouchHandler panner;
        private ViewController controller;
        public EventHandler TextureLoadedHandler;
        public EventHandler ConnectionFailedHandler;
        /// <summary>
        /// Once set, OnDisplay draws nothing more, because no code here clears it.
        /// </summary>
        private bool connectionFailed;
        public SharedOscClient OscClient;

        #region Properties
        private bool isLivestream;
        /// <summary>
        /// Changing the mode also raises a change for IsLoading, so anything bound to IsLoading
        /// reads it again, even though its value stays the same.
        /// </summary>
        public bool IsLivestream
        {
            get { return isLivestream; }
            set
            {
                if (isLivestream != value)
                {
                    isLivestream = value;
                    OnPropertyChanged("IsLivestream");
                    OnPropertyChanged("IsLoading");
                }
            }
        }

        private bool isLoading;
        public bool IsLoading
        {
            get { return isLoading; }
            set
            {
                if (isLoading != value)
                {
                    isLoading = value;
                    OnPropertyChanged("IsLoading");
                }
            }
        }
        #endregion

        #region Stream
        private Texture texture;
        /// <summary>
        /// Set before the connection is attempted, so OnDisplay tries StartStream at most once per
        /// view, whether or not it succeeds.
        /// </summary>
        private bool streamLoaded;
        private BinaryReader reader;
        /// <summary>
        /// newImage and currentImage are written by the reader task and read by OnDisplay on the
        /// display side; newImage tells whether currentImage holds a frame not yet turned into a
        /// texture.
        /// </summary>
        private bool newImage;
        private byte[] currentImage;
        private Stream stream;
        #endregion

        public SphericalView()
        {
            BackgroundColor = Color.FromHex("#C8C7CC");

            // Initialize renderer
            Renderer = DependencyService.Get<IRenderer>(DependencyFetchTarget.NewInstance);
            // OnDisplay is handed to the renderer as its draw callback, so all drawing and texture
            // swaps happen inside that callback.
            rendererView = Renderer.Init(OnDisplay, false);
            controller = new ViewController();

            // Get view content
            Content = GetViewContent();

            // Setup pan translator
            panner = new MultiTouchHandler((center, fingers, offset, scale) =>
            {
                // Offsets with length 0.01 or less leave the angles unchanged, but a refresh is
                // still requested below.
                if (offset.Length() > 0.01)
                {
                    // The width terms cancel, so the heading moves by offset.X times FieldOfViewY
                    // divided by the view height. For example, a 50-pixel drag in a 500-pixel-high
                    // view with a field of view of 1.0 lowers the heading by 0.1.
                    controller.Heading -= offset.X * controller.FieldOfViewY * rendererView.Width / rendererView.Height / rendererView.Width;
                    // Pitch uses the same scale per pixel and is then clamped to between -1.4 and
                    // 1.4.
                    controller.Pitch = Math.Max(-1.4, Math.Min(1.4, controller.Pitch - offset.Y * controller.FieldOfViewY / rendererView.Height));
                }

                RequestRefresh(true);
            }, rendererView);
        }

        ~SphericalView()
        {
            Dispose();
        }

        public void SetRendererVisibility(bool visible)
        {
            rendererView.IsVisible = visible;
        }

        #region Dispose
        /// <summary>
        /// Stops the reader loop through its token and the running flag, then releases the reader,
        /// the stream and the renderer. Because Renderer becomes null, later RequestRefresh calls
        /// do nothing and OnDisplay returns at once.
        /// </summary>
        public void Dispose()
        {
            if (cancellationTokenSource != null)
                cancellationTokenSource.Cancel();

            newImage = false;
            running = false;

            if (reader != null)
                reader.Dispose();

            reader = null;

            if (stream != null)
                stream.Close();

            stream = null;

            if (Renderer != null)
                Renderer.Dispose();

            Renderer = null;
        }

        /// <summary>
        /// Removing any child from this view disposes the whole view, including the renderer and
        /// any live stream.
        /// </summary>
        protected override void OnChildRemoved(Element child)
        {
            base.OnChildRemoved(child);

            Dispose();
        }

        View GetViewContent()
        {
            var actIndicator = new ActivityIndicator()
            {
                BackgroundColor = Color.Transparent,
                IsRunning = true,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            var overlayLayout = new StackLayout()
            {
                BackgroundColor = new Color(255, 255, 255, 0.7),
            };
            // The overlay is shown exactly while IsLoading is true; TexLoaded clears the flag when
            // it accepts a texture.
            overlayLayout.SetBinding(View.IsVisibleProperty, "IsLoading");
            overlayLayout.BindingContext = this;
            overlayLayout.Children.Add(actIndicator);

            // Children added later are drawn on top, so the overlay covers the renderer.
            return new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    rendererView,
                    overlayLayout,
                },
            };
        }
        #endregion

        #region Texture
        public void SetTexture(Stream stream, List<string> urls)
        {
            TexLoaded(stream, urls, 123456);
        }

        /// <summary>
        /// Builds a texture from the stream, marks loading as finished, raises TextureLoadedHandler
        /// and asks for a redraw. The texture it replaces is disposed only after all of that.
        /// </summary>
        void TexLoaded(Stream imageStream, List<string> urls, int hash)
        {
            var oldTexture = texture;

            // Null streams and streams shorter than 10000 bytes are ignored, and the current
            // texture stays in place.
            if (imageStream == null || imageStream.Length < 10000)
                return;

            // urls must hold at least one entry, because the first one is passed to the renderer
            // along with the image.
            texture = Renderer.CreateTexture(imageStream, urls[0]);
            IsLoading = false;

            TextureLoadedHandler?.Invoke(this, null);
            RequestRefresh();

            if (oldTexture != null)
                oldTexture.Dispose();
        }
        #endregion

        #region Rendering
        /// <summary>
        /// Each call uses the newest stream frame if there is one, then renders the quad for the
        /// current view angles. On the first call in livestream mode it only opens the stream and
        /// draws nothing.
        /// </summary>
        void OnDisplay(Rectangle rect)
        {
            if (Renderer == null || connectionFailed)
                return;

            if (IsLivestream)
            {
                if (!streamLoaded)
                {
                    StartStream();

                    return;
                }

                if (newImage)
                {
                    // Turns the latest decoded frame into a texture on the display callback. Only
                    // the most recent frame is used, and earlier ones are dropped. The flag is
                    // cleared first, so a frame that arrives meanwhile is shown on its own refresh.
                    newImage = false;
                    TexLoaded(new MemoryStream(currentImage), new List<string>() { "preview" }, 123456);
                }
            }

            var source = GetQuad();
            Renderer.RenderEquirectangularQuad(source);

            panner.Tick();
        }

        public void RequestRefresh(bool sceneChanged = true)
        {
            Renderer?.RequestRefresh();
        }

        /// <summary>
        /// Maps the whole screen, from -1 to 1 on both axes, onto a window of the panorama. The
        /// window is centred on the negated heading and pitch and spans the horizontal and vertical
        /// fields of view.
        /// </summary>
        TexturedQuad GetQuad()
        {
            var camera = controller;
            var heading = (float)-camera.Heading;
            var pitch = (float)-camera.Pitch;
            var vFov = (float)camera.FieldOfViewY;
            var aspect = (float)(rendererView.Width / rendererView.Height);
            // The horizontal field of view is derived from the vertical one and the view's
            // width-to-height ratio, using the Viewing zoom conversions.
            var hFov = (float)Viewing.ZoomToFov(Viewing.FovToZoom(vFov) / aspect);

            return new TexturedQuad
            {
                x1 = -1,
                x2 = 1,
                y1 = -1,
                y2 = 1,
                u1 = heading - hFov / 2,
                u2 = heading + hFov / 2,
                v1 = pitch - vFov / 2,
                v2 = pitch + vFov / 2,
                texture = texture,
            };
        }
        #endregion

        #region Stream
        /// <summary>
        /// Connects to camera and loads a stream
        /// </summary>
        public void StartStream()
        {
            try
            {
                // Set first so that the next refreshes do not start a second connection while this
                // one is opened, or after it fails.
                streamLoaded = true;

                var request = (HttpWebRequest)WebRequest.Create("http://" + SharedOscClient.CameraAddress + "/osc/commands/execute");
                request.Method = "POST";
                // The request gives up after 5000 milliseconds, and the failure lands in the catch
                // below.
                request.Timeout = 5000;
                request.ContentType = "application/json; charset = utf-8";

                var paramString = "{\"name\": \"camera.getLivePreview\"}";
                var bytes = Encoding.Default.GetBytes(paramString);
                request.ContentLength = bytes.Length;

                var requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                stream = request.GetResponse().GetResponseStream();
                // The reader reads bytes through a buffer, so reading one byte at a time in
                // StreamThread does not read the network one byte at a time.
                reader = new BinaryReader(new BufferedStream(stream), new ASCIIEncoding());

                StartStreamThread();
            }
            catch (Exception)
            {
                // Rendering stops for good, and the owner is notified once.
                connectionFailed = true;

                ConnectionFailedHandler?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Start new thread for reading the stream
        /// </summary>
        public void StartStreamThread()
        {
            cancellationTokenSource = new CancellationTokenSource();
            // LongRunning asks the scheduler for a dedicated thread, since the loop blocks on
            // reads for the life of the stream.
            Task.Factory.StartNew(StreamThread, TaskCreationOptions.LongRunning, cancellationTokenSource.Token);
        }

        CancellationTokenSource cancellationTokenSource;
        bool running;

        /// <summary>
        /// Reads the stream
        /// </summary>
        void StreamThread(object o)
        {
            // Bytes are collected from a 0xFF 0xD8 pair to the next 0xFF 0xD9 pair. Each complete
            // run becomes one frame, and bytes outside such a run are skipped.
            var jpegBytes = new List<byte>();
            var sequence = false;
            byte b = 0;
            running = true;

            while (running && reader != null)
            {
                try
                {
                    if (reader == null)
                        break;

                    // One byte a pass; a marker is the previous byte and this one, at any offset.
                    var a = b;
                    b = reader.ReadByte();

                    if (!sequence)
                    {
                        if (a == 0xff && b == 0xd8)
                        {
                            jpegBytes.Add(a);
                            jpegBytes.Add(b);
                            sequence = true;
                        }
                    }
                    else
                    {
                        jpegBytes.Add(b);

                        // For example, the bytes FF D8 12 FF D9 give a five-byte frame, and
                        // collecting starts over at the next FF D8.
                        if (a == 0xff && b == 0xd9)
                        {
                            currentImage = jpegBytes.ToArray();
                            jpegBytes.Clear();
                            sequence = false;
                            // Set after currentImage so the display side only sees the flag once
                            // the frame is stored, and before the refresh that shows it.
                            newImage = true;
                            RequestRefresh();
                        }
                    }
                }
                catch (Exception)
                {
                    // Any read error, including the end of the stream, ends the loop and drops the
                    // partial frame. streamLoaded stays true, so the display keeps the last
                    // texture and does not reconnect.
                    jpegBytes.Clear();
                    sequence = false;
                    newImage = false;
                    running = false;
                    reader = null;
                    RequestRefresh();
                }
            }
        }
        #endregion
    }

    public class SquareImageView : Image
    {
        /// <returns>An equally sized SizeRequest.</returns>
        /// <summary>
        /// Measures the item and returns an equally sized request.
        /// </summary>
        /// <param name="widthConstraint">Width constraint.</param>
        /// <param name="heightConstraint">Height constraint.</param>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // The smaller constraint sets the side of the square. For example, constraints of 300
            // by 200 give a request of 200 by 200, and that side is infinite only when both
            // constraints are.
            var availSize = Math.Min(widthConstraint, heightConstraint);
            var sizeRequest = base.OnMeasure(availSize, availSize);

            if (!double.IsInfinity(availSize)) //if we are laying out in a sized context, fill it
            {
                sizeRequest.Request = new Size(availSize, availSize);
            }
            else //if we are laying out in a WrapContent context, we provide the default request
            {
                // With no finite size to fill, the base measurement, taken with infinite
                // constraints, is returned unchanged.
                sizeRequest.Request = new Size(sizeRequest.Request.Width, sizeRequest.Request.Height);
            }

            return sizeRequest;
        }
    }

    /// <summary>
    /// Holds a layout's visible child count, cell size, and number of rows and columns. It can only
    /// be set through the constructor.
    /// </summary>
    struct LayoutData
    {
        public int VisibleChildCount { get; private set; }
        public Size CellSize { get; private set; }
        public int Rows { get; private set; }
        public int Columns { get; private set; }

        public LayoutData(int visibleChildCount, Size cellSize, int rows, int columns)
        {
            VisibleChildCount = visibleChildCount;
            CellSize = cellSize;
            Rows = rows;
            Columns = columns;
        }
    }
}
