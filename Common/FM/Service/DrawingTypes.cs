using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>How far the server has got with a drawing. A drawing that is ready is also "done" and its PDF mapping complete.</summary>
    public enum DrawingStatusEnum
    {
        DRAWING_STATUS_NO_DRAWING = 0,
        DRAWING_STATUS_PROCESSING = 1,
        DRAWING_STATUS_READY = 2,
        Done = DRAWING_STATUS_READY,
        PDFMappingComplete = DRAWING_STATUS_READY
    }

    public enum DrawingFormatTypeEnum
    {
        PDF,
        Model
    }

    public class DrawingInfo
    {
        public int DrawingMasterID { get; set; }
        public DrawingStatusEnum Status { get; set; }
        /// <summary>Where the drawing's tiles are (MapProperties.xml, ImageProperties.xml, TileGroup0/...); null until it is ready.</summary>
        public string URL { get; set; }
        /// <summary>Drawing coordinates to model coordinates; null for a drawing without a model.</summary>
        public ViewUVTransformation Mapping { get; set; }
    }

    public class ViewUVTransformation
    {
        public ViewUVTransformationVec3 Origin { get; set; }
        public ViewUVTransformationVec3 UVec { get; set; }
        public ViewUVTransformationVec3 VVec { get; set; }
    }

    public class ViewUVTransformationVec3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>A room outline on a drawing: points are x, y, z triples, indices name the triangles' corners.</summary>
    public class RoomPolygonMesh
    {
        public int roomMasterID { get; set; }
        public List<double> points { get; set; }
        public List<int> indices { get; set; }
    }

    public class GetRoomPolygonMeshResult
    {
        public List<RoomPolygonMesh> roomPolygons { get; set; }
    }

    /// <summary>A registration shown on a drawing (MapX/MapY) or on the map (Latitude/Longitude).</summary>
    public class SignPosition
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public uint Color { get; set; }
        public int FloorMasterID { get; set; }
        public int DrawingMasterID { get; set; }
        public double MapX { get; set; }
        public double MapY { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    /// <summary>A marker the drawing and map views draw.</summary>
    public class RegistrationSign
    {
        public Calbedex.Shared.Geometry2D.Double2 Position { get; set; }
        public uint Color { get; set; }
        public string Text { get; set; }
    }

    /// <summary>Where on a drawing or in the model a new registration was placed.</summary>
    public class PlacementResponse
    {
        public int BuildingMasterID { get; set; }
        public string BuildingName { get; set; }
        public int RoomMasterID { get; set; }
        public string RoomName { get; set; }
        public int BuildingPartMasterID { get; set; }
        public string BuildingPartName { get; set; }
        public int BIMElementID { get; set; }
        public string BIMElementName { get; set; }
    }

    /// <summary>What a placement refers to.</summary>
    public enum PlacementType
    {
        Building,
        Room,
        BuildingPart,
        BIMElement
    }

    public class PlacementImages
    {
        public PlacementImage2D Screenshot2DNear { get; set; }
        public PlacementImage2D Screenshot2DFar { get; set; }
        public PlacementImage3D Screenshot3D { get; set; }
    }

    public class PlacementImage2D
    {
        public double ClickX { get; set; }
        public double ClickY { get; set; }
        public byte[] TileViewScreenshotBytes { get; set; }
    }

    public class PlacementImage3D
    {
        public byte[] CubeViewScreenshotBytes { get; set; }
        public double WorldPositionX { get; set; }
        public double WorldPositionY { get; set; }
        public double WorldPositionZ { get; set; }
        public double ClickDirectionX { get; set; }
        public double ClickDirectionY { get; set; }
        public double ClickDirectionZ { get; set; }
        public double CameraDirectionX { get; set; }
        public double CameraDirectionY { get; set; }
        public double CameraDirectionZ { get; set; }
        public double YFov { get; set; }
    }

    /// <summary>An element of a building's model, found by its render colour.</summary>
    public class BIMElement
    {
        public int RenderColor { get; set; }
        public string Name { get; set; }
        public double MapX { get; set; }
        public double MapY { get; set; }
    }

    public class BIMCheckResult
    {
        public string UniqueID { get; set; }
        public BIMElement BIMElement { get; set; }
        /// <summary>The asset linked to the element, if any.</summary>
        public AssetReport AssetReport { get; set; }
    }

    public class AssetReport
    {
        public AssetMobile Asset { get; set; }
    }
}
