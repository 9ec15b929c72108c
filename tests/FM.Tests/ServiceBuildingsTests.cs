/*
 * Runs the client's building-side calls against an FMServer started in the same process. Covered:
 * drawing status and tile files, saving and deleting an asset placed on a drawing, refused saves,
 * meter readings, paged rooms of an estate, and model lookups. Each test gets a fresh server and a
 * client signed in by the constructor; Dispose stops that server. Begin wraps the callback-style
 * Begin calls as tasks so they can be awaited beside the Async ones. The assertions rest on the
 * server's seeded data, such as drawing 31, room 23 and meter 251.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using FM.Service;
using Xunit;

namespace FM.Tests
{
    /// <summary>The buildings, drawings, rooms, assets and BIM calls of the service client against FMServer started in-process.</summary>
    [Collection("WS")]
    public class ServiceBuildingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from a new server and its
        /// initial state.
        /// </summary>
        readonly FMServer.Server server = FMServer.Server.Start(0);
        readonly MobilePMServiceClient client = new MobilePMServiceClient();

        public ServiceBuildingsTests()
        {
            // WS.EndPoint is static; the shared WS collection stops this class and ServiceTests
            // from running in parallel and redirecting each other's client.
            WS.EndPoint = server.Url;
            // A constructor cannot await, so it blocks until signed in; every test here starts
            // with a session.
            client.LoginAsync("anna@example.com", "anna123").Wait();
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// The first callback receives an error and its XML answer, the second the result. Only the
        /// exception reaches the task, so an error answer makes the awaiting test throw. If neither
        /// callback runs, the task never completes.
        /// </summary>
        static Task<T> Begin<T>(Action<Action<Exception, XElement>, Action<T>> call)
        {
            var answer = new TaskCompletionSource<T>();
            call((e, x) => answer.SetException(e), r => answer.SetResult(r));
            return answer.Task;
        }

        [Fact]
        public async Task OnlyAReadyDrawingHasTilesToLoad()
        {
            // Drawing 31 is ready, 33 is still processing and 0 has none; each is asked through a
            // different call style.
            var ready = await client.GetDrawingInfoAsync(31);
            var processing = await Begin<DrawingInfo>((e, r) => client.BeginGetDrawingInfo(33, e, r));
            var none = await client.GetDrawingInfoAsync(0);

            Assert.Equal(DrawingStatusEnum.DRAWING_STATUS_READY, ready.Status);
            Assert.Equal(DrawingStatusEnum.PDFMappingComplete, ready.Status);
            Assert.NotNull(ready.Mapping);
            var http = new HttpClient();
            // A ready drawing's URL is the root of its tile set: both property files and the tiles
            // under TileGroup0 are fetched from it directly.
            var properties = XElement.Parse(await http.GetStringAsync(ready.URL + "/ImageProperties.xml"));
            Assert.Equal("2048", (string)properties.Attribute("WIDTH"));
            Assert.Equal("2048", (string)XElement.Parse(await http.GetStringAsync(ready.URL + "/MapProperties.xml")).Attribute("MaxX"));
            // Tile 0-0-0 is served as the server's blank PNG, compared byte for byte.
            Assert.Equal(FMServer.Server.BlankPng(), await http.GetByteArrayAsync(ready.URL + "/TileGroup0/0-0-0.jpg"));
            Assert.Equal(DrawingStatusEnum.DRAWING_STATUS_PROCESSING, processing.Status);
            // A drawing that is still processing has no URL, so it has no tiles to load.
            Assert.Null(processing.URL);
            Assert.Equal(DrawingStatusEnum.DRAWING_STATUS_NO_DRAWING, none.Status);
        }

        [Fact]
        public async Task AssetPlacedOnDrawingLandsInTheRoomAndInLaterReads()
        {
            var asset = RpcUtilities.GetNewAsset();
            asset.Name = "Pump P-02";
            asset.ClassificationMasterID = 72;
            asset.LayerData.Add(new LayerDataMobile { LayerFieldMasterID = 81, TextValue = "SN-2002" });
            asset.RelatedDrawingMasterID = 31;
            // From this position on drawing 31, the saved answer gets room 23, floor 11 and
            // building 1.
            asset.MapX = 700;
            asset.MapY = 650;

            var saved = await client.SaveAssetAsync(asset);

            Assert.Equal(23, saved.RelatedRoomMasterID);
            Assert.Equal(11, saved.RelatedFloorMasterID);
            Assert.Equal(1, saved.RelatedBuildingMasterID);
            // Room 23's building parts hold exactly the new asset.
            var parts = await Begin<System.Collections.Generic.List<AssetItem>>((e, r) => client.BeginGetBuildingParts(0, 23, e, r));
            Assert.Equal(new[] { saved.MasterID }, parts.Select(p => p.MasterID));
            Assert.Contains(await client.GetSignPositionsForFloorAsync(11), s => s.MasterID == saved.MasterID && s.ObjectType == CalbedexFmObjectTypeEnum.Asset);
            Assert.Equal(2, (await client.GetAssetFoldersAsync(new AssetFilter { BuildingMasterId = 1 })).Single(f => f.ClassificationCode == "31").Count);
            Assert.Equal(3, (await client.GetBuildingPageInfoAsync(1)).RelatedAssets);

            // Deleting goes through the same save call, with the action set to Delete.
            saved.Action = AssetActionEnum.Delete;
            await client.SaveAssetAsync(saved);
            Assert.Empty(await client.GetAssetListAsync(new AssetFilter { RoomMasterId = 23 }));
        }

        [Fact]
        public async Task AssetWithoutObligatoryFieldOrRightIsRefused()
        {
            var asset = RpcUtilities.GetNewAsset();
            asset.Name = "Pump P-03";
            asset.ClassificationMasterID = 72;

            // The first save lacks an obligatory field. After signing in again as a user without
            // the right, the same save is refused for access instead.
            var missing = await Assert.ThrowsAsync<ServiceException>(() => client.SaveAssetAsync(asset));
            await client.LoginAsync("bo@example.com", "bo123");
            var noRight = await Assert.ThrowsAsync<ServiceException>(() => client.SaveAssetAsync(asset));

            Assert.Equal("MissingField", (string)missing.Xml.Element("Type"));
            Assert.Contains("Serial number", missing.Message);
            Assert.Equal("NoAccess", (string)noRight.Xml.Element("Type"));
            // The server still holds the asset count it started with, so neither refused save
            // stored anything.
            Assert.Equal(3, server.State.Assets.Count);
        }

        [Fact]
        public async Task ReadingBecomesLatestAndOneAboveOverflowIsRefused()
        {
            var date = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

            var meter = await client.AddMeasurementAsync(new MeasurementMobile { MeterMasterID = 251, MeasurementDate = date, MeasurementValue = 12800 });
            // A second reading a day later, far above the first, is refused as InvalidValue.
            var overflow = await Assert.ThrowsAsync<ServiceException>(() => client.AddMeasurementAsync(new MeasurementMobile { MeterMasterID = 251, MeasurementDate = date.AddDays(1), MeasurementValue = 100000 }));

            Assert.Equal(12800, meter.LatestMeasurementValue);
            // The answer's date is converted to UTC before it is compared with the UTC date sent.
            Assert.Equal(date, meter.LatestMeasurementDate.Value.ToUniversalTime());
            Assert.Equal("InvalidValue", (string)overflow.Xml.Element("Type"));
            // Reading asset 202 back shows the latest value still at 12800, so the refused reading
            // changed nothing.
            Assert.Equal(12800, (await client.GetAssetAsync(202)).Meter.LatestMeasurementValue);
        }

        [Fact]
        public async Task RoomsOfAnEstateComeInPagesUntilTheLast()
        {
            var estates = await Begin<System.Collections.Generic.List<MobileEstate>>((e, r) => client.BeginGetEstatesForRooms(e, r));
            // The last argument is the page index, 0 then 1, for estate 1.
            var first = await Begin<RoomsResponse>((e, r) => client.BeginGetRoomResponseForPlacement(1, 0, 0, 0, e, r));
            var second = await Begin<RoomsResponse>((e, r) => client.BeginGetRoomResponseForPlacement(1, 0, 0, 1, e, r));

            Assert.Equal(new[] { 1, 2 }, estates.Select(x => x.MasterID));
            Assert.Equal(FMServer.Server.RoomPageSize, first.Rooms.Count);
            Assert.False(first.IsLastPage);
            Assert.True(second.IsLastPage);
            // The pages come in order and together hold rooms 21 to 25, with no gap or repeat.
            Assert.Equal(new[] { 21, 22, 23, 24, 25 }, first.Rooms.Concat(second.Rooms).Select(r => r.MasterID));
            // The count text uses the singular for one asset.
            Assert.Equal("1 asset", first.Rooms[0].AssetCountText);
        }

        [Fact]
        public async Task ModelElementLeadsToItsAssetAndUnknownModelBuildingIsNullOrError()
        {
            // WS.Bim is the same client class as WS.S.
            var check = await Begin<BIMCheckResult>((e, r) => client.BeginCheckBIMElementID(8599, 246, e, r));
            // The boolean decides the answer for an unknown ID: null when false, an
            // UnknownBuilding error when true.
            var building = await client.BuildingGetByBaseIDAsync(8599, true);
            var rooms = await client.RoomGetForBuildingAsync(building.ID);

            Assert.Equal(201, check.AssetReport.Asset.MasterID);
            Assert.Equal("Pump P-01", check.BIMElement.Name);
            Assert.Equal(5, rooms.Rooms.Count);
            // The room with BIM ID 24 starts at elevation 3.5, the same as the upper floor in the
            // site model.
            Assert.Equal(3.5, rooms.Rooms.Single(r => r.BimID == 24).MinElevation);
            Assert.Null(await client.BuildingGetByBaseIDAsync(1234, false));
            var e2 = await Assert.ThrowsAsync<ServiceException>(() => client.BuildingGetByBaseIDAsync(1234, true));
            Assert.Equal("UnknownBuilding", (string)e2.Xml.Element("Type"));
        }

        [Fact]
        public async Task ModelOfTheSiteHoldsItsElementsAndLevels()
        {
            // The site ID is needed for the model request; asking with site + 1 is refused as
            // UnknownSite.
            var site = await Begin<int>((e, r) => client.BeginGetSiteID(e, r));

            // The model comes back as UTF-8 JSON bytes.
            var model = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(await client.ModelGetForBuildingAsync(site, 8599)));
            var otherSite = await Assert.ThrowsAsync<ServiceException>(() => client.ModelGetForBuildingAsync(site + 1, 8599));

            // The model's Version matches the ModelVersion reported for its building.
            Assert.Equal((await client.BuildingGetByBaseIDAsync(8599, true)).ModelVersion, (int)model["Version"]);
            Assert.Equal(new[] { 246, 247 }, model["Nodes"].Select(n => (int)n["ID"]));
            Assert.Equal(2.75, (double)model["Nodes"][0]["Min"]["X"], 6);
            Assert.Equal(new[] { 0.0, 3.5 }, model["Floors"].Select(f => (double)f["Elevation"]));
            Assert.Equal("UnknownSite", (string)otherSite.Xml.Element("Type"));
        }
    }
}
