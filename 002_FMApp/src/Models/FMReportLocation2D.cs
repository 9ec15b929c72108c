/*
 * A report group that locates an item on a floor drawing by map position, with the IDs needed to
 * open that drawing and an access flag.
 */
namespace FMApp.Models
{
    public class FMReportLocation2D : IFMReportGroupItem
    {
        public string ImageNearURL;
        public string ImageFarURL;
        public int DrawingMasterID;
        public int BuildingMasterID;
        public int FloorMasterID;

        public double MapPositionX;
        public double MapPositionY;

        public bool HasAccess;
    }
}
