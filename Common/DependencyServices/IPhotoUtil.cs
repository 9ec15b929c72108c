using Common.Models;

namespace Common.DependencyServices
{
    public interface IPhotoUtil
    {
        /// <summary>
        /// One photo of the 2D drawing beside (horizontal) or above the 3D view; the 3D shot may be null.
        /// </summary>
        PhotoFile Create2D3DDrawingPhotoFile(byte[] drawing2D, byte[] view3D, bool horizontalLayout);
    }
}
