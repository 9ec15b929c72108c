/*
 * A report group that combines a 2D placement (drawing, near and far images, map position) with a
 * 3D one (screenshot URL, world position, click and camera directions, element ID), plus an access
 * flag.
 */
namespace FMApp.Models
{
    public class FMReportPlacement2D3D : IFMReportGroupItem
    {
        public int DrawingMasterID;
        public int BuildingMasterID;
        public int FloorMasterID;

        public string Image2DNearUrl;
        public string Image2DFarUrl;
        public double MapPositionX;
        public double MapPositionY;

        public string Image3DUrl;
        public double WorldPositionX;
        public double WorldPositionY;
        public double WorldPositionZ;
        public double ClickDirectionX;
        public double ClickDirectionY;
        public double ClickDirectionZ;
        public double CameraDirectionX;
        public double CameraDirectionY;
        public double CameraDirectionZ;
        /// <summary>
        /// Vertical field of view of the camera that took the 3D image, kept alongside its
        /// direction vectors.
        /// </summary>
        public double YFov;
        public int ElementID;

        public bool HasAccess;
    }
}
