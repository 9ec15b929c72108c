// Stands in for the FM web service, area 2: assets (building parts), their folders, lists and reports, the hierarchy of
// disciplines and classifications, products, meter readings, image registrations and the BIM element check.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FM.Service;
using Newtonsoft.Json.Linq;

namespace FMServer
{
    public partial class Server
    {
        void RegisterAssetHandlers()
        {
            Register("GetBuildingParts", args =>
            {
                int building = (int)args[0], room = (int)args[1];
                return State.Assets.Where(a => room > 0 ? a.RelatedRoomMasterID == room : a.RelatedBuildingMasterID == building)
                    .Select(a => new AssetItem
                    {
                        MasterID = a.MasterID, Name = a.Name, Detail = ClassificationName(a), Placement = PlacementText(a),
                        Classification = ClassificationOf(a.ClassificationMasterID) is ClassificationMobile c ? c.Code + " " + c.Name : null,
                        HelpdeskInfo = HelpdeskObjectOf(a)
                    }).ToList();
            });
            Register("GetAssetFolders", args =>
            {
                var assets = Filtered(args[0].ToObject<AssetFilter>()).ToList();
                return State.Classifications.Where(c => assets.Any(a => a.ClassificationMasterID == c.MasterID)).OrderBy(c => c.Code)
                    .Select(c => new AssetFolder { ClassificationMasterId = c.MasterID, ClassificationCode = c.Code, Name = c.Name, Count = assets.Count(a => a.ClassificationMasterID == c.MasterID) }).ToList();
            });
            Register("GetAssetList", args => Filtered(args[0].ToObject<AssetFilter>()).OrderBy(a => a.Name)
                .Select(a => new AssetListItem { MasterID = a.MasterID, Name = a.Name, Title = a.Name, Detail = PlacementText(a) }).ToList());
            Register("GetAsset", args => Decorated(State.AssetOf((int)args[0])));
            Register("GetAssetReport", args => AssetReportOf(Decorated(State.AssetOf((int)args[0]))));
            Register("GetAssetRelatedObjects", args =>
            {
                var orders = State.WorkOrders.Where(o => o.RelatedBuildingPartMasterID == State.AssetOf((int)args[0]).MasterID).OrderBy(o => o.EndDate).ToList();
                List<WorkOrderListItem> Items(Func<WorkOrderMobile, bool> which) => orders.Where(which)
                    .Select(o => new WorkOrderListItem { MasterID = o.MasterID, WorkOrderNumber = o.MasterID.ToString(), Title = o.Name, SortDate = o.EndDate }).ToList();
                return new AssetRelatedObjects
                {
                    WorkOrdersHistory = Items(o => !IsOpen(o)),
                    WorkOrdersUpcoming = Items(IsOpen),
                    RecurringWorkOrders = Items(o => o.Type == WorkOrderTypeEnum.PreventiveMaintenance),
                    ServiceAgreements = Items(o => o.AssignedServiceAgreementMasterID > 0)
                };
            });
            Register("SaveAsset", args => SaveAsset(args[0].ToObject<AssetMobile>()));
            Register("GetDisciplines", args => State.Disciplines);
            Register("GetClassifications", args => State.Classifications);
            Register("GetProducts", args =>
            {
                var code = args[0].ToObject<ProductFilter>()?.ClassificationCode ?? "";
                // The detail names the product's classification as "Code Name", which is what the app's product search starts with.
                string ClassificationOfCode(string c) => State.Classifications.Where(x => x.Code == c).Select(x => x.Code + " " + x.Name).FirstOrDefault();
                return State.Products.Where(p => (p.ClassificationCode ?? "").StartsWith(code)).OrderBy(p => p.Name)
                    .Select(p => new ProductListItem { MasterID = p.MasterID, Title = p.Name, Detail = p.Manufacturer + ", " + ClassificationOfCode(p.ClassificationCode), Warranty = p.Warranty }).ToList();
            });
            Register("AddMeasurement", args =>
            {
                Require("AllowAddReading");
                var reading = args[0].ToObject<MeasurementMobile>();
                var meter = State.Assets.Select(a => a.Meter).FirstOrDefault(m => m != null && m.MasterID == reading.MeterMasterID)
                    ?? throw new FaultException("UnknownMeter", "No meter " + reading.MeterMasterID);
                if (reading.MeasurementValue < 0 || reading.MeasurementValue > (meter.OverflowValue ?? double.MaxValue))
                    throw new FaultException("InvalidValue", "A reading must lie between 0 and the meter's overflow value");
                State.Measurements.Add(reading);
                return WithLatestReading(meter);
            });
            Register("AddImageRegistration", args =>
            {
                var registration = args[0].ToObject<ImageRegistrationMobile>();
                if (string.IsNullOrWhiteSpace(registration.Name))
                    throw new FaultException("MissingField", "Missing: Name");
                if (registration.RelatedRoomMasterID <= 0)
                    registration.RelatedRoomMasterID = State.RoomAt(registration.RelatedFloorMasterID, registration.MapX, registration.MapY)?.MasterID ?? 0;
                registration.MasterID = State.NewMasterID();
                State.ImageRegistrations.Add(registration);
                return registration.MasterID;
            });
            Register("CheckBIMElementID", args =>
            {
                int baseID = (int)args[0], color = (int)args[1];
                var element = State.BimElements.FirstOrDefault(e => e.BuildingBaseID == baseID && e.RenderColor == color)
                    ?? throw new FaultException("UnknownElement", "No element " + color + " in model " + baseID);
                var asset = State.Assets.FirstOrDefault(a => a.MasterID == element.AssetMasterID);
                return new BIMCheckResult
                {
                    UniqueID = element.UniqueID,
                    BIMElement = new BIMElement { RenderColor = element.RenderColor, Name = element.Name, MapX = element.MapX, MapY = element.MapY },
                    AssetReport = asset == null ? null : new AssetReport { Asset = Decorated(asset) }
                };
            });
        }

        void Require(string right)
        {
            if (!CurrentUser.Rights.Contains(right))
                throw new FaultException("NoAccess", "Not allowed: " + right);
        }

        ClassificationMobile ClassificationOf(int masterID) => State.Classifications.FirstOrDefault(c => c.MasterID == masterID);

        string ClassificationName(AssetMobile asset) => ClassificationOf(asset.ClassificationMasterID)?.Name;

        HelpdeskObjectInfo HelpdeskObjectOf(AssetMobile asset) => State.HelpdeskObjects.FirstOrDefault(h => h.MasterID == asset.MasterID && h.ObjectType == CalbedexFmObjectTypeEnum.Asset);

        string PlacementText(AssetMobile asset)
        {
            var building = State.Buildings.FirstOrDefault(b => b.MasterID == asset.RelatedBuildingMasterID)?.Name;
            var room = State.Rooms.FirstOrDefault(r => r.MasterID == asset.RelatedRoomMasterID);
            return room == null ? building : building + ", " + room.RoomNumber + " " + room.RoomName;
        }

        /// <summary>The assets a filter names: each of building, floor, room and classification (id or code) narrows when set.</summary>
        IEnumerable<AssetMobile> Filtered(AssetFilter filter)
        {
            filter = filter ?? new AssetFilter();
            return State.Assets.Where(a => (filter.BuildingMasterId <= 0 || a.RelatedBuildingMasterID == filter.BuildingMasterId)
                && (filter.FloorMasterId <= 0 || a.RelatedFloorMasterID == filter.FloorMasterId)
                && (filter.RoomMasterId <= 0 || a.RelatedRoomMasterID == filter.RoomMasterId)
                && (filter.ClassificationMasterID <= 0 || a.ClassificationMasterID == filter.ClassificationMasterID)
                && (string.IsNullOrEmpty(filter.ClassificationCode) || ClassificationOf(a.ClassificationMasterID)?.Code == filter.ClassificationCode));
        }

        MeterMobile WithLatestReading(MeterMobile meter)
        {
            var latest = State.Measurements.Where(m => m.MeterMasterID == meter.MasterID).OrderBy(m => m.MeasurementDate).LastOrDefault();
            meter.LatestMeasurementDate = latest?.MeasurementDate;
            meter.LatestMeasurementValue = latest?.MeasurementValue;
            return meter;
        }

        /// <summary>The stored asset with what is derived from the rest of the state: names, product, latest reading, related work orders.</summary>
        AssetMobile Decorated(AssetMobile asset)
        {
            asset.BuildingName = State.Buildings.FirstOrDefault(b => b.MasterID == asset.RelatedBuildingMasterID)?.Name;
            asset.RoomName = State.Rooms.FirstOrDefault(r => r.MasterID == asset.RelatedRoomMasterID)?.RoomName;
            var product = State.Products.FirstOrDefault(p => p.MasterID == asset.ProductMasterID);
            asset.Product = product == null ? null : new ProductMobile { MasterID = product.MasterID, Name = product.Name, Warranty = product.Warranty };
            if (asset.Meter != null)
                WithLatestReading(asset.Meter);
            var orders = State.WorkOrders.Where(o => o.RelatedBuildingPartMasterID == asset.MasterID).ToList();
            asset.HasUpcomingTasks = orders.Any(IsOpen);
            asset.HasCompletedTasks = orders.Any(o => !IsOpen(o));
            asset.HasRecurringWorkOrders = orders.Any(o => o.Type == WorkOrderTypeEnum.PreventiveMaintenance);
            asset.HasServiceAgreements = orders.Any(o => o.AssignedServiceAgreementMasterID > 0);
            asset.HelpdeskObject = HelpdeskObjectOf(asset);
            return asset;
        }

        /// <summary>
        /// Stores a sent asset (a new one when MasterID is 0) or deletes it (Action Delete). An asset placed on a drawing
        /// takes the drawing's floor and building, and, without a room, the room whose outline holds the point; one made
        /// from a model element (ExternalID) becomes that element's asset.
        /// </summary>
        AssetMobile SaveAsset(AssetMobile sent)
        {
            Require("AllowEditBuildingParts");
            if (sent.Action == AssetActionEnum.Delete)
            {
                State.Assets.Remove(State.AssetOf(sent.MasterID));
                return sent;
            }
            var classification = ClassificationOf(sent.ClassificationMasterID) ?? throw new FaultException("UnknownClassification", "No classification " + sent.ClassificationMasterID);
            sent.LayerData = CheckedLayerData(sent.LayerData, State.LayerFields.Where(f => classification.LayerFieldMasterIDs?.Contains(f.MasterID) == true));
            var floor = sent.RelatedDrawingMasterID > 0 && !double.IsNaN(sent.MapX) ? State.FloorOfDrawing(sent.RelatedDrawingMasterID) : null;
            if (floor != null)
            {
                sent.RelatedFloorMasterID = floor.MasterID;
                sent.RelatedBuildingMasterID = floor.BuildingMasterId;
                if (sent.RelatedRoomMasterID <= 0)
                    sent.RelatedRoomMasterID = State.RoomAt(floor.MasterID, sent.MapX, sent.MapY)?.MasterID ?? 0;
            }
            if (sent.RelatedBuildingMasterID <= 0 && sent.RelatedRoomMasterID > 0)
                sent.RelatedBuildingMasterID = BuildingOfRoom(State.RoomOf(sent.RelatedRoomMasterID)).MasterID;
            if (!classification.IsMeter)
                sent.Meter = null;
            else if (sent.Meter != null && sent.Meter.MasterID <= 0)
                sent.Meter.MasterID = State.NewMasterID();
            sent.Photos = null;
            sent.PlacementImages = null;
            sent.PlacementChanged = false;
            if (sent.MasterID <= 0)
                sent.MasterID = State.NewMasterID();
            else
                State.Assets.Remove(State.AssetOf(sent.MasterID));
            State.Assets.Add(sent);
            foreach (var element in State.BimElements.Where(e => e.UniqueID == sent.ExternalID))
                element.AssetMasterID = sent.MasterID;
            return Decorated(sent);
        }

        /// <summary>A report line; a line of another type than Label is a link, followed by its link value or object IDs.</summary>
        static ViewReportLine Line(string key, string value, ReportLineTypeEnum type = ReportLineTypeEnum.Label, string linkValue = null, List<int> masterIDs = null) =>
            new ViewReportLine { Key = key, Value = value ?? "", LineType = type, IsLink = type != ReportLineTypeEnum.Label, LinkValue = linkValue, MasterIds = masterIDs };

        /// <summary>A map point as a Location line links it: "latitude;longitude".</summary>
        static string MapPoint(double latitude, double longitude) => FormattableString.Invariant($"{latitude};{longitude}");

        /// <summary>A report of one header of lines, and one of the object's layer fields that have a value.</summary>
        ViewReport ObjectReport(string id, string title, string kind, IEnumerable<ViewReportLine> lines, List<LayerDataMobile> layerData)
        {
            var header = new ViewReportHeader { Title = kind };
            header.ReportColumnA.AddRange(lines);
            var fields = new ViewReportHeader { Title = "Fields" };
            fields.ReportColumnA.AddRange((layerData ?? new List<LayerDataMobile>()).Where(d => !string.IsNullOrEmpty(d.TextValue))
                .Select(d => Line(State.LayerFields.FirstOrDefault(f => f.MasterID == d.LayerFieldMasterID)?.Name, d.TextValue)));
            return new ViewReport { IdentificationField = id, TitleField = title, Headers = { header, fields } };
        }

        ViewReport AssetReportOf(AssetMobile asset)
        {
            var lines = new List<ViewReportLine>
            {
                Line("Classification", ClassificationOf(asset.ClassificationMasterID) is ClassificationMobile c ? c.Code + " " + c.Name : ""),
                Line("Disciplines", string.Join(", ", State.Disciplines.Where(d => asset.DisciplineMasterIDs?.Contains(d.MasterID) == true).Select(d => d.Name))),
                Line("Product", asset.Product?.Name),
                double.IsNaN(asset.Latitude) ? Line("Placement", PlacementText(asset)) : Line("Placement", PlacementText(asset), ReportLineTypeEnum.Location, MapPoint(asset.Latitude, asset.Longitude))
            };
            if (asset.Meter != null)
                lines.Add(Line("Latest reading", asset.Meter.LatestMeasurementValue?.ToString(CultureInfo.InvariantCulture), ReportLineTypeEnum.Measurement));
            return ObjectReport(asset.MasterID.ToString(), asset.Name, "Asset", lines, asset.LayerData);
        }
    }
}
