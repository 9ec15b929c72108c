using System;
using Common.Controls;
using Common.DependencyServices;
using Common.Models;

namespace Common.Droid.DependencyServices
{
    /// <summary>
    /// Joins the 2D drawing and the 3D view into one photo. Drawing bitmaps is the renderer's work, which the
    /// stand-in host does not do: the joined photo is a blank placeholder of the size the two images take side
    /// by side (horizontal) or one above the other.
    /// </summary>
    public class PhotoUtil : IPhotoUtil
    {
        public PhotoFile Create2D3DDrawingPhotoFile(byte[] drawing2D, byte[] view3D, bool horizontalLayout)
        {
            var (width, height) = SizeOf(drawing2D);
            var (width3D, height3D) = view3D == null ? (0, 0) : SizeOf(view3D);
            var bytes = horizontalLayout
                ? PlaceholderImage.Png(width + width3D, Math.Max(height, height3D))
                : PlaceholderImage.Png(Math.Max(width, width3D), height + height3D);
            return new PhotoFile { OriginalImageBytes = bytes };
        }

        /// <summary>A PNG's width and height, from its IHDR chunk.</summary>
        static (int, int) SizeOf(byte[] png)
        {
            int Read(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
            return (Read(16), Read(20));
        }
    }
}
