using System.Collections.Generic;

namespace BIMProxy
{
    /// <summary>A building of the BIM service; BaseID is what FM buildings name as BIM_BuildingBaseID.</summary>
    public class ViewBuilding
    {
        public int ID { get; set; }
        public int BaseID { get; set; }
        public string Name { get; set; }
        /// <summary>The version of the building's model; a downloaded model older than this is out of date.</summary>
        public int ModelVersion { get; set; }
    }

    /// <summary>The rooms of a building's model, in room coordinates, with the transformation to site coordinates.</summary>
    public class ResponseRoom
    {
        public ViewUVTransformation Room2Site { get; set; }
        public List<ViewRoom> Rooms { get; set; }
    }

    public class ViewRoom
    {
        public int BimID { get; set; }
        public string ExternalID { get; set; }
        public string Name { get; set; }
        public string RoomNumber { get; set; }
        public string DisplayName { get; set; }
        public double Area { get; set; }
        public double MinElevation { get; set; }
        public double MaxElevation { get; set; }
        /// <summary>The floor outline as XML: &lt;t coords="x y x y ..." indices="i j k ..."/&gt;.</summary>
        public string Triangles { get; set; }
    }

    public class ViewDrawing
    {
        public ViewDrawingGeometry Geometry { get; set; }
    }

    public class ViewDrawingGeometry
    {
        /// <summary>Where the drawing's tiles are.</summary>
        public string CachePath { get; set; }
        public ViewUVTransformation Drawing2Site { get; set; }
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

    /// <summary>A node of a building's drawing tree: levels, drawings and level cuts.</summary>
    public class DrawingHierarchyItem
    {
        public DrawingHierarchyType Type { get; set; }
        public int BuildingBaseID { get; set; }
        public int DrawingID { get; set; }
        public string Header { get; set; }
        public string Label { get; set; }
        public string LevelExternalID { get; set; }
        public List<DrawingHierarchyItem> Children { get; set; }
    }

    public enum DrawingHierarchyType
    {
        Building,
        Level,
        Drawing,
        Grouping,
        LevelCut,
        Infrastructure
    }
}
