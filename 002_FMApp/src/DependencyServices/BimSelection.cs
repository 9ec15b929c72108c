/*
 * Holds one selection inside a building model: building, floor and drawing, the 2D or 3D view
 * state, the chosen room and element, peeled element ids and view screenshots. The constructor is
 * private, so instances come only from the two From factories or from Clone. Callers then fill or
 * change the public properties, for example through Update for the room or AddElementToPeeling for
 * the element. The text helpers turn the building, floor, room and element names into a location
 * string. GetDrawingPhoto packs the screenshots into a photo file stamped with the current UTC
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Models;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Common.DependencyServices;
using BIMProxy;
using Common.Utilities;
using FM.Service;
using Xamarin.Forms;

namespace FMApp.DependencyServices
{
    public class BimSelection
    {
        public int BuildingMasterID { get; set; }
        public int FloorMasterID { get; set; }
        public int BuildingBaseID { get; set; }
        public string DrawingExternalID { get; set; }

        public Double2? Center { get; set; }
        public double? ZoomLevel { get; set; }
        /// <summary>
        /// This is a public field, not a property. Clone copies it into a new list but shares the
        /// items.
        /// </summary>
        public List<DrawingHierarchyItem> DrawingHierarchyPath;

        public BuildingInfo Building { get; set; }
        public ViewDrawing Drawing { get; set; }
        public DrawingInfo DrawingInfo { get; set; }
        public FloorInfo Floor { get; set; }

        /// <summary>
        /// A new selection starts as a 2D location.
        /// </summary>
        public LocationType LocationType { get; set; } = LocationType.Location2D;

        public Double2? MapPosition { get; set; }
        public Double3? WorldPosition { get; set; }
        public Double3? ClickDirection { get; set; }
        public Double2? ClickPosition { get; set; }
        public Double3? CameraDirection { get; set; }
        public Double3? TargetPosition { get; set; }
        public bool TwinBIM { get; set; }
        public double? FieldOfViewY { get; set; }

        public string RoomExternalID { get; set; }
        public string RoomName { get; set; }

        public int ElementID { get; set; }
        public string ElementExternalID { get; set; }
        public string ElementName { get; set; }

        /// <summary>
        /// Can only be null when peeling mode is off, a list with 0 items means there are 
        /// no elements in peeling, not that peeling mode is off
        /// </summary>
        public List<int> PeeledColors {get; set; }

        [Obsolete("This should just be a property on the task")]
        public string PlacementText { get; set; }
        public Mapping2D3D Mapping { get; set; }
        public byte[] TileViewScreenshotBytes { get; set; }
        public byte[] CubeViewScreenshotBytes { get; set; }
        public bool DrawingViewIsHorizontalLayout { get; set; }

        /// <summary>
        /// Private, so object initializers inside this class are the only way to create an
        /// instance.
        /// </summary>
        private BimSelection()
        {
        }

        /// <summary>
        /// The first call creates the list, which by the PeeledColors rule also turns peeling on.
        /// Adding an id that is already present changes nothing. The current ElementID is used as
        /// is, including 0 when no element was set.
        /// </summary>
        public void AddElementToPeeling()
        {
            if (PeeledColors == null)
            {
                PeeledColors = new List<int>();
            }
            if (!PeeledColors.Contains(ElementID))
            {
                PeeledColors.Add(ElementID);
            }
        }

        public string ToLocationText(string separator = " ► ")
        {
            // Building and Floor names become null when those objects are null. How null or empty
            // parts and the " ► " default separator combine is decided by CalbedexUtil.Join.
            return CalbedexUtil.Join(separator, Building?.Name, Floor?.Name, RoomName, ElementName);
        }

        /// <summary>
        /// Each part that is not blank becomes a small gray span. Blank parts are dropped entirely,
        /// so no empty line appears for them.
        /// </summary>
        public FormattedString ToLocationTextFormatted()
        {
            var result = new FormattedString();
            if (!string.IsNullOrWhiteSpace(Building?.Name))
            {
                result.Spans.Add(new Span
                {
                    Text = Building?.Name,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    ForegroundColor = Color.Gray
                });
            }
            if (!string.IsNullOrWhiteSpace(Floor?.Name))
            {
                result.Spans.Add(new Span { Text = Floor?.Name, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), ForegroundColor = Color.Gray });
            }
            if (!string.IsNullOrWhiteSpace(RoomName))
            {
                result.Spans.Add(new Span { Text = RoomName, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), ForegroundColor = Color.Gray });
            }
            if (!string.IsNullOrWhiteSpace(ElementName))
            {
                result.Spans.Add(new Span { Text = ElementName, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), ForegroundColor = Color.Gray });
            }

            // Newlines are added after all spans exist, so only the first surviving part lacks
            // one. Example: building "B1", blank floor, room "R2" gives spans "B1" and "\nR2", two
            // lines.
            for (var i = 0; i < result.Spans.Count; i++)
            {
                if (i > 0)
                    result.Spans[i].Text = "\n" + result.Spans[i].Text;
            }
            return result;
        }

        /// <summary>
        /// drawing must not be null because its Mapping is read at once. The selection gets a null
        /// Mapping when the drawing carries no transformation.
        /// </summary>
        public static BimSelection From(BuildingInfo building, FloorInfo floor, DrawingInfo drawing)
        {
            var mapping = Convert(drawing.Mapping);
            return new BimSelection
            {
                Building = building,
                Floor = floor,
                DrawingInfo = drawing,
                Mapping = mapping != null ? new Mapping2D3D(mapping) : null,
            };
        }

        /// <summary>
        /// Copies the service transformation into the BIMProxy type field by field. A null input
        /// gives null, but a non-null one needs Origin, UVec and VVec all set.
        /// </summary>
        private static BIMProxy.ViewUVTransformation Convert(FM.Service.ViewUVTransformation e)
        {
            if (e == null)
                return null;

            return new BIMProxy.ViewUVTransformation
            {
                Origin = new BIMProxy.ViewUVTransformationVec3
                {
                    X = e.Origin.X,
                    Y = e.Origin.Y,
                    Z = e.Origin.Z
                },
                UVec = new BIMProxy.ViewUVTransformationVec3
                {
                    X = e.UVec.X,
                    Y = e.UVec.Y,
                    Z = e.UVec.Z
                },
                VVec = new BIMProxy.ViewUVTransformationVec3
                {
                    X = e.VVec.X,
                    Y = e.VVec.Y,
                    Z = e.VVec.Z
                }
            };
        }

        /// <summary>
        /// A null room clears both room fields.
        /// </summary>
        public void Update(ViewRoom room)
        {
            RoomExternalID = room?.ExternalID;
            RoomName = room?.DisplayName;
        }

        /// <summary>
        /// Only the listed members are copied. BuildingMasterID, FloorMasterID, DrawingInfo,
        /// TargetPosition, TwinBIM, PlacementText, the screenshots and the layout flag stay at
        /// their defaults in the copy. The two lists get new instances, so adding a peeled id to
        /// the copy leaves the source alone. Building, Drawing, Floor and Mapping are shared
        /// references.
        /// </summary>
        public BimSelection Clone()
        {
            return new BimSelection
            {
                BuildingBaseID = BuildingBaseID,
                DrawingExternalID = DrawingExternalID,
                Center = Center,
                ZoomLevel = ZoomLevel,
                DrawingHierarchyPath = DrawingHierarchyPath?.ToList(), // clone
                Building = Building,
                MapPosition = MapPosition,
                WorldPosition = WorldPosition,
                ClickDirection = ClickDirection,
                ClickPosition = ClickPosition,
                CameraDirection = CameraDirection,
                FieldOfViewY = FieldOfViewY,
                Drawing = Drawing,
                Floor = Floor,
                Mapping = Mapping,
                LocationType = LocationType,
                RoomExternalID = RoomExternalID,
                RoomName = RoomName,
                PeeledColors = PeeledColors?.ToList(), // clone
                ElementExternalID = ElementExternalID,
                ElementID = ElementID,
                ElementName = ElementName
                
            };
        }
        
        /// <summary>
        /// Only the tile screenshot is checked; the cube screenshot may still be null.
        /// </summary>
        public bool HasDrawingPhoto => TileViewScreenshotBytes != null;
        
        public PhotoFile GetDrawingPhoto()
        {
            // The returned photo is used without a null check.
            PhotoFile photo = DependencyServiceFactory.PhotoUtil.Create2D3DDrawingPhotoFile(TileViewScreenshotBytes, CubeViewScreenshotBytes, DrawingViewIsHorizontalLayout);
            // This replaces any EXIF list the factory set. Each entry reads DateTime.UtcNow
            // separately, so the two stamps can differ by a tick.
            photo.ExifInfo = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("DateTime", DateTime.UtcNow.ToString(CalbedexUtil.CalbedexDateTimeFormat)),
                new KeyValuePair<string, string>("DateTimeOriginal", DateTime.UtcNow.ToString(CalbedexUtil.CalbedexDateTimeFormat))
            };
            return photo;
        }

        /// <summary>
        /// bimDrawing and its Geometry must not be null. Unlike the DrawingInfo overload, this one
        /// always builds a Mapping from Drawing2Site.
        /// </summary>
        public static BimSelection From(BuildingInfo selectedBuilding, FloorInfo selectedFloor, ViewDrawing bimDrawing)
        {
            return new BimSelection
            {
                Building = selectedBuilding,
                Floor = selectedFloor,
                Drawing = bimDrawing,
                Mapping = new Mapping2D3D(bimDrawing.Geometry.Drawing2Site)
            };
        }
    }
}
