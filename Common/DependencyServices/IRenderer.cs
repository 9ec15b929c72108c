using System;
using System.IO;
using Xamarin.Forms;

namespace Common.DependencyServices
{
    /// <summary>A GPU surface: a view that calls back to draw each frame, and the textures it draws with.</summary>
    public interface IRenderer : IDisposable
    {
        /// <summary>Creates the surface's view; onDisplay draws one frame into the given rectangle.</summary>
        MR.Gestures.ContentView Init(Action<Rectangle> onDisplay, bool transparent);

        Texture CreateTexture(Stream stream, string name);

        /// <summary>Draws part of an equirectangular (360°) texture over the view.</summary>
        void RenderEquirectangularQuad(TexturedQuad quad);

        /// <summary>Asks for a frame; several requests before it is drawn give one frame.</summary>
        void RequestRefresh();

        /// <summary>The last drawn frame as a JPEG.</summary>
        byte[] BackbufferToJpeg();
    }
}
