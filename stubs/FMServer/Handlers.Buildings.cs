// Stands in for the FM web service, area 2: buildings, estates, lots, floors, drawings and their tiles, rooms, signs,
// layer data and the BIM calls (site, model buildings, model rooms, model download).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BIMProxy;
using FM.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FMServer
{
    public partial class Server
    {
        /// <summary>Rooms per page of GetRoomResponseForPlacement.</summary>
        public const int RoomPageSize = 4;
        const int TileSize = 256;

        void RegisterBuildingHandlers()
        {
            Register("GetBuildings", args => State.Buildings);
            Register("GetBuildingPageInfo", args => PageInfoOf(State.BuildingOf((int)args[0])));
            Register("GetBuildingUnrestricted", args => new BuildingReport { Building = State.BuildingOf((int)args[0]) });
            Register("SaveBuilding", args =>
            {
                var sent = args[0].ToObject<BuildingInfo>();
                var building = State.BuildingOf(sent.MasterID);
                building.LayerData = CheckedLayerData(sent.LayerData, State.LayerFields.Where(f => f.ObjectType == CalbedexFmObjectTypeEnum.Building));
                return building;
            });
            Register("GetBuildingReport", args =>
            {
                var building = State.BuildingOf((int)args[0]);
                return ObjectReport(building.MasterID.ToString(), building.Name, "Building", new[]
                {
                    Line("Address", building.Address), Line("Estate", building.EstateName),
                    Line("Assets", State.Assets.Count(a => a.RelatedBuildingMasterID == building.MasterID).ToString())
                }, building.LayerData);
            });
            Register("GetRoomReport", args =>
            {
                var room = RoomMobileOf(State.RoomOf((int)args[0]));
                return ObjectReport(room.RoomNumber, room.RoomName, "Room", new[]
                {
                    Line("Building", State.BuildingOf(room.BuildingMasterId).Name), Line("Floor", room.FloorText),
                    Line("Area", room.AreaText), Line("Category", room.CategoryText)
                }, room.LayerData);
            });
            Register("GetEstates", args => State.Estates);
            Register("GetEstatesForRooms", args => State.Estates.Where(e => State.Rooms.Any(r => BuildingOfRoom(r).EstateMasterID == e.MasterID)).ToList());
            Register("GetLots", args => State.Lots);
            Register("GetFloors", args => State.Floors);

            Register("GetDrawingInfo", args => DrawingInfoOf((int)args[0]));
            Register("GetDrawingHierarchyForBuilding", args => new List<DrawingHierarchyItem> { HierarchyOf(State.BuildingOf((int)args[0])) });
            Register("GetRoomPolygonMesh", args =>
            {
                var floor = State.FloorOfDrawing((int)args[0]);
                return new GetRoomPolygonMeshResult
                {
                    roomPolygons = State.Rooms.Where(r => floor != null && r.FloorMasterID == floor.MasterID).Select(r => new RoomPolygonMesh
                    {
                        roomMasterID = r.MasterID,
                        points = r.Outline.SelectMany(p => new[] { p[0], p[1], 0 }).ToList(),
                        indices = r.TriangleIndices()
                    }).ToList()
                };
            });
            Register("GetSignPositionsForFloor", args => SignsOnFloor((int)args[0]));
            Register("GetSignPositionsForGPS", args => SignsWithGPS());

            Register("GetRoomMobile", args => RoomMobileOf(State.RoomOf((int)args[0])));
            Register("GetRoomsForBuilding", args => State.Rooms.Where(r => BuildingOfRoom(r).MasterID == (int)args[0]).Select(RoomMobileOf).ToList());
            Register("GetRoomResponseForPlacement", args =>
            {
                int estate = (int)args[0], building = (int)args[1], floor = (int)args[2], page = (int)args[3];
                var rooms = State.Rooms.Where(r => floor > 0 ? r.FloorMasterID == floor
                        : building > 0 ? BuildingOfRoom(r).MasterID == building
                        : estate <= 0 || BuildingOfRoom(r).EstateMasterID == estate)
                    .OrderBy(r => r.MasterID).ToList();
                return new RoomsResponse
                {
                    PageNumber = page,
                    Rooms = rooms.Skip(page * RoomPageSize).Take(RoomPageSize).Select(RoomMobileOf).ToList(),
                    IsLastPage = (page + 1) * RoomPageSize >= rooms.Count
                };
            });
            Register("SaveRoom", args =>
            {
                var sent = args[0].ToObject<RoomMobile>();
                var room = State.RoomOf(sent.MasterID);
                room.LayerData = CheckedLayerData(sent.LayerData, State.LayerFields.Where(f => f.ObjectType == CalbedexFmObjectTypeEnum.Space));
                return RoomMobileOf(room);
            });
            Register("GetLayerDataForObject", args =>
            {
                var masterID = (int)args[0];
                var type = args[1].ToObject<CalbedexFmObjectTypeEnum>();
                List<LayerDataMobile> data;
                switch (type)
                {
                    case CalbedexFmObjectTypeEnum.Building: data = State.BuildingOf(masterID).LayerData; break;
                    case CalbedexFmObjectTypeEnum.Space:
                    case CalbedexFmObjectTypeEnum.RoomMasterRecord: data = State.RoomOf(masterID).LayerData; break;
                    case CalbedexFmObjectTypeEnum.Asset:
                    case CalbedexFmObjectTypeEnum.BuildingPart:
                    case CalbedexFmObjectTypeEnum.Equipment: data = State.AssetOf(masterID).LayerData; break;
                    default: throw new FaultException("UnknownObjectType", "No layer data for " + type);
                }
                return (data ?? new List<LayerDataMobile>()).Where(d => !string.IsNullOrEmpty(d.TextValue))
                    .Select(d => new LayerDataPair { Name = State.LayerFields.FirstOrDefault(f => f.MasterID == d.LayerFieldMasterID)?.Name, Value = d.TextValue }).ToList();
            });
            Register("GetLayerFields", args => State.LayerFields.Where(f => f.ObjectType == args[0].ToObject<CalbedexFmObjectTypeEnum>()).ToList());

            Register("GetSiteID", args => State.BimSiteID);
            Register("BuildingGetByBaseID", args =>
            {
                var building = State.BimBuildings.FirstOrDefault(b => b.BaseID == (int)args[0]);
                if (building == null && (bool)args[1])
                    throw new FaultException("UnknownBuilding", "No model building " + (int)args[0]);
                return building;
            });
            Register("RoomGetForBuilding", args => BimRoomsOf(BimBuildingOf((int)args[0])));
            Register("ModelGetForBuilding", args =>
            {
                if ((int)args[0] != State.BimSiteID)
                    throw new FaultException("UnknownSite", "No site " + (int)args[0]);
                var building = State.BimBuildings.FirstOrDefault(b => b.BaseID == (int)args[1]) ?? throw new FaultException("UnknownBuilding", "No model building " + (int)args[1]);
                var model = ModelOf(building);
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model));
            });

            RegisterDownload("drawings/", DrawingFile);
        }

        BuildingInfo BuildingOfRoom(Room room) => State.BuildingOf(State.FloorOf(room.FloorMasterID).BuildingMasterId);

        static bool IsOpen(WorkOrderMobile order) => !closedStatuses.Contains(order.Status);

        BuildingPageInfo PageInfoOf(BuildingInfo building)
        {
            var orders = State.WorkOrders.Where(o => o.RelatedBuildingMasterID == building.MasterID && IsOpen(o)).ToList();
            return new BuildingPageInfo
            {
                PhotoUrl = Url + "files/building-" + building.MasterID + ".png",
                RelatedAssets = State.Assets.Count(a => a.RelatedBuildingMasterID == building.MasterID),
                RelatedWorkOrders = orders.Count,
                RelatedOverdueWorkOrders = orders.Count(o => o.EndDate < DateTime.UtcNow),
                RelatedNewTickets = State.Tickets.Count(t => t.RelatedBuildingMasterID == building.MasterID
                    && (t.HDStatus == HelpDeskStatusEnum.Registered || t.HDStatus == HelpDeskStatusEnum.HDStatusRegisteredNew)),
                RelatedContactPersonMasterIDs = building.RelatedContactPersonMasterIDs,
                RelatedSuppliersContactPersonMasterIDs = building.RelatedSuppliersContactPersonMasterIDs
            };
        }

        /// <summary>The layer data sent for an object, refused when an obligatory field of its kind has no value.</summary>
        static List<LayerDataMobile> CheckedLayerData(List<LayerDataMobile> sent, IEnumerable<LayerFieldMobile> fields)
        {
            sent = sent ?? new List<LayerDataMobile>();
            var missing = fields.Where(f => f.IsObligatory && string.IsNullOrWhiteSpace(sent.FirstOrDefault(d => d.LayerFieldMasterID == f.MasterID)?.TextValue)).Select(f => f.Name).ToList();
            if (missing.Any())
                throw new FaultException("MissingField", "Missing: " + string.Join(", ", missing));
            return sent;
        }

        DrawingInfo DrawingInfoOf(int drawingMasterID)
        {
            var drawing = State.Drawings.FirstOrDefault(d => d.MasterID == drawingMasterID);
            if (drawing == null)
                return new DrawingInfo { DrawingMasterID = drawingMasterID, Status = DrawingStatusEnum.DRAWING_STATUS_NO_DRAWING };
            return new DrawingInfo
            {
                DrawingMasterID = drawing.MasterID,
                Status = drawing.Status,
                URL = drawing.Status == DrawingStatusEnum.DRAWING_STATUS_READY ? Url + "drawings/" + drawing.MasterID : null,
                Mapping = drawing.Mapping
            };
        }

        /// <summary>The building, its floors as levels and their drawings; a floor drawn from the model also offers a level cut.</summary>
        DrawingHierarchyItem HierarchyOf(BuildingInfo building)
        {
            DrawingHierarchyItem Node(DrawingHierarchyType type, string label, string header, int drawingID = 0, string level = null) => new DrawingHierarchyItem
            {
                Type = type, Label = label, Header = header, DrawingID = drawingID, LevelExternalID = level,
                BuildingBaseID = building.BIM_BuildingBaseID, Children = new List<DrawingHierarchyItem>()
            };
            var root = Node(DrawingHierarchyType.Building, building.Name, building.Name);
            foreach (var floor in State.Floors.Where(f => f.BuildingMasterId == building.MasterID).OrderBy(f => f.FloorNumber))
            {
                var level = Node(DrawingHierarchyType.Level, floor.Name, building.Name, level: "level-" + floor.MasterID);
                level.Children.AddRange(State.Drawings.Where(d => floor.DrawingMasterIds.Contains(d.MasterID)).Select(d => Node(DrawingHierarchyType.Drawing, d.Name, floor.Name, d.MasterID)));
                if (floor.DrawingType == DrawingFormatTypeEnum.Model && building.Has3D)
                    level.Children.Add(Node(DrawingHierarchyType.LevelCut, floor.Name, floor.Name, floor.DrawingMasterIds.FirstOrDefault(), "level-" + floor.MasterID));
                root.Children.Add(level);
            }
            return root;
        }

        RoomMobile RoomMobileOf(Room room)
        {
            var floor = State.FloorOf(room.FloorMasterID);
            var assets = State.Assets.Count(a => a.RelatedRoomMasterID == room.MasterID);
            return new RoomMobile
            {
                MasterID = room.MasterID,
                Name = room.RoomNumber + " " + room.RoomName,
                RoomName = room.RoomName,
                RoomNumber = room.RoomNumber,
                BuildingMasterId = floor.BuildingMasterId,
                FloorMasterId = floor.MasterID,
                FloorText = floor.Name,
                AreaText = room.Area > 0 ? room.Area.ToString("0.#", CultureInfo.InvariantCulture) + " m²" : "",
                CategoryText = room.Category,
                AssetCountText = assets > 0 ? assets + (assets == 1 ? " asset" : " assets") : "",
                Color = room.Color,
                LayerData = room.LayerData
            };
        }

        const uint AssetColor = 0xFF1565C0, OrderColor = 0xFFF9A825, OverdueColor = 0xFFC62828, TicketColor = 0xFF6A1B9A;

        /// <summary>Placed assets, open work orders and tickets of the floor.</summary>
        List<SignPosition> SignsOnFloor(int floorMasterID)
        {
            var signs = State.Assets.Where(a => a.RelatedFloorMasterID == floorMasterID && !double.IsNaN(a.MapX))
                .Select(a => new SignPosition { MasterID = a.MasterID, Name = a.Name, Detail = ClassificationName(a), ObjectType = CalbedexFmObjectTypeEnum.Asset, Color = AssetColor, FloorMasterID = floorMasterID, DrawingMasterID = a.RelatedDrawingMasterID, MapX = a.MapX, MapY = a.MapY }).ToList();
            signs.AddRange(State.WorkOrders.Where(o => o.FloorMasterID == floorMasterID && !double.IsNaN(o.MapX) && IsOpen(o))
                .Select(o => new SignPosition { MasterID = o.MasterID, Name = o.Name, Detail = o.Status.ToString(), ObjectType = CalbedexFmObjectTypeEnum.ServiceOrder, Color = o.EndDate < DateTime.UtcNow ? OverdueColor : OrderColor, FloorMasterID = floorMasterID, DrawingMasterID = o.DrawingMasterID, MapX = o.MapX, MapY = o.MapY }));
            signs.AddRange(State.Tickets.Where(t => t.FloorMasterID == floorMasterID && !double.IsNaN(t.MapX))
                .Select(t => new SignPosition { MasterID = t.MasterID, Name = t.Description, Detail = t.HDStatus.ToString(), ObjectType = CalbedexFmObjectTypeEnum.Ticket, Color = TicketColor, FloorMasterID = floorMasterID, DrawingMasterID = t.DrawingMasterID, MapX = t.MapX, MapY = t.MapY }));
            return signs;
        }

        /// <summary>Assets, open work orders and tickets that have a GPS position.</summary>
        List<SignPosition> SignsWithGPS()
        {
            var signs = State.Assets.Where(a => !double.IsNaN(a.Latitude))
                .Select(a => new SignPosition { MasterID = a.MasterID, Name = a.Name, Detail = ClassificationName(a), ObjectType = CalbedexFmObjectTypeEnum.Asset, Color = AssetColor, Latitude = a.Latitude, Longitude = a.Longitude }).ToList();
            signs.AddRange(State.WorkOrders.Where(o => !double.IsNaN(o.Latitude) && IsOpen(o))
                .Select(o => new SignPosition { MasterID = o.MasterID, Name = o.Name, Detail = o.Status.ToString(), ObjectType = CalbedexFmObjectTypeEnum.Cases, Color = o.EndDate < DateTime.UtcNow ? OverdueColor : OrderColor, Latitude = o.Latitude, Longitude = o.Longitude }));
            signs.AddRange(State.Tickets.Where(t => t.Latitude.HasValue && t.Longitude.HasValue)
                .Select(t => new SignPosition { MasterID = t.MasterID, Name = t.Description, Detail = t.HDStatus.ToString(), ObjectType = CalbedexFmObjectTypeEnum.TicketIssue, Color = TicketColor, Latitude = t.Latitude.Value, Longitude = t.Longitude.Value }));
            return signs;
        }

        /// <summary>
        /// The model file the 3D view loads (JSON: Version, RenderOffset, Nodes with bounds, a filter per floor, Floors):
        /// each element is a 0.5 m wide box on its floor, placed by the floor drawing's mapping, from the level up 2.5 m.
        /// </summary>
        object ModelOf(ViewBuilding building)
        {
            var floors = State.Floors.Where(f => State.Buildings.Any(b => b.MasterID == f.BuildingMasterId && b.BIM_BuildingBaseID == building.BaseID) && f.BIMLevelHeight.HasValue).ToList();
            var elements = State.BimElements.Where(e => e.BuildingBaseID == building.BaseID).ToList();
            object Point(double x, double y, double z) => new { X = x, Y = y, Z = z };
            object Node(BimElement e)
            {
                var floor = State.FloorOf(e.FloorMasterID);
                var m = State.Drawings.FirstOrDefault(d => floor.DrawingMasterIds.Contains(d.MasterID))?.Mapping;
                var x = m == null ? e.MapX : m.Origin.X + m.UVec.X * e.MapX + m.VVec.X * e.MapY;
                var z = m == null ? e.MapY : m.Origin.Z + m.UVec.Z * e.MapX + m.VVec.Z * e.MapY;
                var y = floor.BIMLevelHeight ?? 0;
                return new { ID = e.RenderColor, e.Name, Min = Point(x - 0.25, y, z - 0.25), Max = Point(x + 0.25, y + 2.5, z + 0.25) };
            }
            return new
            {
                Version = building.ModelVersion,
                RenderOffset = Point(0, 0, 0),
                Nodes = elements.Select(Node).ToList(),
                Filters = floors.Select(f => new { ID = f.MasterID, f.Name, ElementIDs = elements.Where(e => e.FloorMasterID == f.MasterID).Select(e => e.RenderColor).ToList() }).ToList(),
                Floors = floors.OrderBy(f => f.BIMLevelHeight).Select(f => new { f.Name, Elevation = f.BIMLevelHeight.Value }).ToList()
            };
        }

        ViewBuilding BimBuildingOf(int id) => State.BimBuildings.FirstOrDefault(b => b.ID == id) ?? throw new FaultException("UnknownBuilding", "No model building " + id);

        /// <summary>The rooms of the model building's floors, each floor's rooms from its level height up to the next level (or 3 m).</summary>
        ResponseRoom BimRoomsOf(ViewBuilding bimBuilding)
        {
            var floors = State.Floors.Where(f => State.Buildings.Any(b => b.MasterID == f.BuildingMasterId && b.BIM_BuildingBaseID == bimBuilding.BaseID)).OrderBy(f => f.BIMLevelHeight ?? 0).ToList();
            string Coords(IEnumerable<double> values) => string.Join(" ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            // The outlines are in drawing units: the floor drawing's mapping carries them to the model, as ModelOf places the elements.
            var m = floors.SelectMany(f => State.Drawings.Where(d => f.DrawingMasterIds.Contains(d.MasterID))).Select(d => d.Mapping).FirstOrDefault(x => x != null);
            BIMProxy.ViewUVTransformationVec3 Vec(FM.Service.ViewUVTransformationVec3 v) => new BIMProxy.ViewUVTransformationVec3 { X = v.X, Y = v.Y, Z = v.Z };
            return new ResponseRoom
            {
                Room2Site = m == null ? null : new BIMProxy.ViewUVTransformation { Origin = Vec(m.Origin), UVec = Vec(m.UVec), VVec = Vec(m.VVec) },
                Rooms = State.Rooms.Where(r => floors.Any(f => f.MasterID == r.FloorMasterID)).Select(r =>
                {
                    var index = floors.FindIndex(f => f.MasterID == r.FloorMasterID);
                    var bottom = floors[index].BIMLevelHeight ?? 0;
                    var top = index + 1 < floors.Count ? floors[index + 1].BIMLevelHeight ?? bottom + 3 : bottom + 3;
                    return new ViewRoom
                    {
                        BimID = r.MasterID, ExternalID = "room-" + r.MasterID, Name = r.RoomName, RoomNumber = r.RoomNumber, DisplayName = r.RoomNumber + " " + r.RoomName,
                        Area = r.Area, MinElevation = bottom, MaxElevation = top,
                        Triangles = new XElement("t", new XAttribute("coords", Coords(r.Outline.SelectMany(p => p))), new XAttribute("indices", string.Join(" ", r.TriangleIndices()))).ToString()
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// A ready drawing's tile set: {id}/ImageProperties.xml, {id}/MapProperties.xml (the drawing coordinates the image
        /// covers: one unit a pixel) and blank tiles under {id}/TileGroup0/.
        /// </summary>
        byte[] DrawingFile(string name)
        {
            var parts = name.Split(new[] { '/' }, 2);
            var drawing = State.Drawings.FirstOrDefault(d => d.MasterID.ToString() == parts[0] && d.Status == DrawingStatusEnum.DRAWING_STATUS_READY)
                ?? throw new FaultException("UnknownDrawing", "No drawing " + parts[0]);
            var file = parts.Length > 1 ? parts[1] : "";
            if (file.StartsWith("TileGroup"))
                return BlankPng();
            var levels = (int)Math.Ceiling(Math.Log(Math.Max(drawing.Width, drawing.Height) / (double)TileSize, 2));
            XElement xml;
            if (file == "ImageProperties.xml")
            {
                var tiles = Enumerable.Range(0, levels + 1).Sum(l => (int)(Math.Ceiling(drawing.Width / (double)(TileSize << (levels - l))) * Math.Ceiling(drawing.Height / (double)(TileSize << (levels - l)))));
                xml = new XElement("IMAGE_PROPERTIES", new XAttribute("WIDTH", drawing.Width), new XAttribute("HEIGHT", drawing.Height), new XAttribute("NUMTILES", tiles), new XAttribute("NUMIMAGES", 1), new XAttribute("VERSION", "1.8"), new XAttribute("TILESIZE", TileSize));
            }
            else if (file == "MapProperties.xml")
                xml = new XElement("MapProperties", new XAttribute("MinX", 0), new XAttribute("MinY", 0), new XAttribute("MaxX", drawing.Width), new XAttribute("MaxY", drawing.Height));
            else
                throw new FaultException("NotFound", "No file " + name);
            return Encoding.UTF8.GetBytes(xml.ToString());
        }
    }
}
