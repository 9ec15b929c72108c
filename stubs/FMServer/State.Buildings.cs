// Stands in for the FM web service's database, area 2: estates, lots, buildings, floors, drawings, rooms, the BIM side,
// the asset hierarchy (disciplines, classifications, layer fields), assets with meters and readings, products, image registrations.
using System;
using System.Collections.Generic;
using System.Linq;
using BIMProxy;
using FM.Service;

namespace FMServer
{
    public partial class State
    {
        public List<MobileEstate> Estates { get; set; } = new List<MobileEstate>();
        public List<LotMobile> Lots { get; set; } = new List<LotMobile>();
        public List<BuildingInfo> Buildings { get; set; } = new List<BuildingInfo>();
        public List<FloorInfo> Floors { get; set; } = new List<FloorInfo>();
        public List<Drawing> Drawings { get; set; } = new List<Drawing>();
        public List<Room> Rooms { get; set; } = new List<Room>();
        /// <summary>The BIM site of the organisation and its buildings' models.</summary>
        public int BimSiteID { get; set; }
        public List<ViewBuilding> BimBuildings { get; set; } = new List<ViewBuilding>();
        public List<BimElement> BimElements { get; set; } = new List<BimElement>();
        public List<DisciplineMobile> Disciplines { get; set; } = new List<DisciplineMobile>();
        public List<ClassificationMobile> Classifications { get; set; } = new List<ClassificationMobile>();
        public List<LayerFieldMobile> LayerFields { get; set; } = new List<LayerFieldMobile>();
        public List<AssetMobile> Assets { get; set; } = new List<AssetMobile>();
        public List<MeasurementMobile> Measurements { get; set; } = new List<MeasurementMobile>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<ImageRegistrationMobile> ImageRegistrations { get; set; } = new List<ImageRegistrationMobile>();

        public BuildingInfo BuildingOf(int masterID) => Buildings.FirstOrDefault(b => b.MasterID == masterID) ?? throw new FaultException("UnknownBuilding", "No building " + masterID);
        public FloorInfo FloorOf(int masterID) => Floors.FirstOrDefault(f => f.MasterID == masterID) ?? throw new FaultException("UnknownFloor", "No floor " + masterID);
        public Room RoomOf(int masterID) => Rooms.FirstOrDefault(r => r.MasterID == masterID) ?? throw new FaultException("UnknownRoom", "No room " + masterID);
        public AssetMobile AssetOf(int masterID) => Assets.FirstOrDefault(a => a.MasterID == masterID) ?? throw new FaultException("UnknownAsset", "No asset " + masterID);
        public FloorInfo FloorOfDrawing(int drawingMasterID) => Floors.FirstOrDefault(f => f.DrawingMasterIds.Contains(drawingMasterID));

        /// <summary>The room of the floor whose outline holds the point, or null.</summary>
        public Room RoomAt(int floorMasterID, double x, double y) => Rooms.FirstOrDefault(r => r.FloorMasterID == floorMasterID && r.Contains(x, y));
    }

    /// <summary>A drawing of a floor and how far its processing has got; Mapping places it in the building's model.</summary>
    public class Drawing
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public DrawingStatusEnum Status { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public FM.Service.ViewUVTransformation Mapping { get; set; }
    }

    /// <summary>A room with its outline on the floor's drawing (x, y corners in order).</summary>
    public class Room
    {
        public int MasterID { get; set; }
        public int FloorMasterID { get; set; }
        public string RoomNumber { get; set; }
        public string RoomName { get; set; }
        public string Category { get; set; }
        public double Area { get; set; }
        public uint Color { get; set; }
        public List<double[]> Outline { get; set; } = new List<double[]>();
        public List<LayerDataMobile> LayerData { get; set; } = new List<LayerDataMobile>();

        /// <summary>Even-odd ray casting: a point is inside when a ray from it crosses the outline an odd number of times.</summary>
        public bool Contains(double x, double y)
        {
            var inside = false;
            for (int i = 0, j = Outline.Count - 1; i < Outline.Count; j = i++)
            {
                var a = Outline[i];
                var b = Outline[j];
                if ((a[1] > y) != (b[1] > y) && x < (b[0] - a[0]) * (y - a[1]) / (b[1] - a[1]) + a[0])
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>The outline as triangles: a fan from the first corner (the outlines are convex).</summary>
        public List<int> TriangleIndices() => Enumerable.Range(1, Math.Max(0, Outline.Count - 2)).SelectMany(i => new[] { 0, i, i + 1 }).ToList();
    }

    /// <summary>An element of a building's model: the colour it is drawn with, where it is on the drawing, and the asset it is.</summary>
    public class BimElement
    {
        public int BuildingBaseID { get; set; }
        public int FloorMasterID { get; set; }
        public int RenderColor { get; set; }
        public string UniqueID { get; set; }
        public string Name { get; set; }
        public double MapX { get; set; }
        public double MapY { get; set; }
        public int AssetMasterID { get; set; }
    }

    public class Product
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public int Warranty { get; set; }
        public string ClassificationCode { get; set; }
    }
}
