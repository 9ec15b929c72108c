/*
 * Adds the building, estate, lot, floor, drawing, room and sign operations to the partial service
 * client. Each member is one line that passes an operation name and its arguments, in order,
 * either to CallAsync, which returns a task of the typed result, or to Begin, which reports
 * through onError with an exception and an XElement, or through onResult with the typed result.
 * GetDrawingInfo and GetRoomPolygonMesh exist in both forms. The caches call the task forms.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using BIMProxy;

namespace FM.Service
{
    /// <summary>Buildings, estates, lots, floors, drawings, rooms and signs.</summary>
    public partial class MobilePMServiceClient
    {
        /// <summary>
        /// With no arguments, only the operation name is passed.
        /// </summary>
        public Task<List<BuildingInfo>> GetBuildingsAsync() => CallAsync<List<BuildingInfo>>("GetBuildings");
        public Task<BuildingPageInfo> GetBuildingPageInfoAsync(int buildingMasterID) => CallAsync<BuildingPageInfo>("GetBuildingPageInfo", buildingMasterID);
        /// <summary>The building with its layer data, whether or not the user's buildings include it.</summary>
        public void BeginGetBuildingUnrestricted(int buildingMasterID, Action<Exception, XElement> onError, Action<BuildingReport> onResult) => Begin("GetBuildingUnrestricted", new object[] { buildingMasterID }, onError, onResult);
        public Task<BuildingInfo> SaveBuildingAsync(BuildingInfo building) => CallAsync<BuildingInfo>("SaveBuilding", building);
        /// <summary>
        /// EstateCache.FetchAsync calls this method.
        /// </summary>
        public Task<List<MobileEstate>> GetEstatesAsync() => CallAsync<List<MobileEstate>>("GetEstates");
        /// <summary>The estates that have rooms.</summary>
        public void BeginGetEstatesForRooms(Action<Exception, XElement> onError, Action<List<MobileEstate>> onResult) => Begin("GetEstatesForRooms", new object[0], onError, onResult);
        public Task<List<LotMobile>> GetLotsAsync() => CallAsync<List<LotMobile>>("GetLots");
        /// <summary>
        /// FloorCache.FetchAsync calls this method.
        /// </summary>
        public Task<List<FloorInfo>> GetFloorsAsync() => CallAsync<List<FloorInfo>>("GetFloors");

        public Task<DrawingInfo> GetDrawingInfoAsync(int drawingMasterID) => CallAsync<DrawingInfo>("GetDrawingInfo", drawingMasterID);
        public void BeginGetDrawingInfo(int drawingMasterID, Action<Exception, XElement> onError, Action<DrawingInfo> onResult) => Begin("GetDrawingInfo", new object[] { drawingMasterID }, onError, onResult);
        public Task<List<DrawingHierarchyItem>> GetDrawingHierarchyForBuildingAsync(int buildingMasterID) => CallAsync<List<DrawingHierarchyItem>>("GetDrawingHierarchyForBuilding", buildingMasterID);
        public Task<GetRoomPolygonMeshResult> GetRoomPolygonMeshAsync(int drawingMasterID) => CallAsync<GetRoomPolygonMeshResult>("GetRoomPolygonMesh", drawingMasterID);
        public void BeginGetRoomPolygonMesh(int drawingMasterID, Action<Exception, XElement> onError, Action<GetRoomPolygonMeshResult> onResult) => Begin("GetRoomPolygonMesh", new object[] { drawingMasterID }, onError, onResult);
        public Task<List<SignPosition>> GetSignPositionsForFloorAsync(int floorMasterID) => CallAsync<List<SignPosition>>("GetSignPositionsForFloor", floorMasterID);
        public Task<List<SignPosition>> GetSignPositionsForGPSAsync() => CallAsync<List<SignPosition>>("GetSignPositionsForGPS");

        public void BeginGetRoomMobile(int roomMasterID, Action<Exception, XElement> onError, Action<RoomMobile> onResult) => Begin("GetRoomMobile", new object[] { roomMasterID }, onError, onResult);
        public Task<List<RoomMobile>> GetRoomsForBuildingAsync(int buildingMasterID) => CallAsync<List<RoomMobile>>("GetRoomsForBuilding", buildingMasterID);
        /// <summary>One page of the rooms of an estate, building or floor (0: any).</summary>
        public void BeginGetRoomResponseForPlacement(int estateMasterID, int buildingMasterID, int floorMasterID, int pageNumber, Action<Exception, XElement> onError, Action<RoomsResponse> onResult) => Begin("GetRoomResponseForPlacement", new object[] { estateMasterID, buildingMasterID, floorMasterID, pageNumber }, onError, onResult);
        public Task<RoomMobile> SaveRoomAsync(RoomMobile room) => CallAsync<RoomMobile>("SaveRoom", room);
        /// <summary>
        /// The object type is passed as its enum value.
        /// </summary>
        public void BeginGetLayerDataForObject(int objectMasterID, CalbedexFmObjectTypeEnum objectType, Action<Exception, XElement> onError, Action<List<LayerDataPair>> onResult) => Begin("GetLayerDataForObject", new object[] { objectMasterID, objectType }, onError, onResult);
        /// <summary>
        /// LayerFieldCache.FetchAsync calls this once for each object type it keeps.
        /// </summary>
        public Task<List<LayerFieldMobile>> GetLayerFieldsAsync(CalbedexFmObjectTypeEnum objectType) => CallAsync<List<LayerFieldMobile>>("GetLayerFields", objectType);
    }
}
