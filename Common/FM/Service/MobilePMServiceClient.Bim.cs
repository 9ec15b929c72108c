using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using BIMProxy;

namespace FM.Service
{
    /// <summary>The BIM calls (WS.Bim): the site, buildings' models and their rooms.</summary>
    public partial class MobilePMServiceClient
    {
        /// <summary>The BIM site of the signed-in user's organisation.</summary>
        public void BeginGetSiteID(Action<Exception, XElement> onError, Action<int> onResult) => Begin("GetSiteID", new object[0], onError, onResult);
        /// <summary>The BIM building with the base ID; when it has none, an error answer if mustExist, else null.</summary>
        public Task<ViewBuilding> BuildingGetByBaseIDAsync(int baseID, bool mustExist) => CallAsync<ViewBuilding>("BuildingGetByBaseID", baseID, mustExist);
        public Task<ResponseRoom> RoomGetForBuildingAsync(int bimBuildingID) => CallAsync<ResponseRoom>("RoomGetForBuilding", bimBuildingID);
        /// <summary>The model file of a building of the site, for the 3D view.</summary>
        public Task<byte[]> ModelGetForBuildingAsync(int siteID, int buildingBaseID) => CallAsync<byte[]>("ModelGetForBuilding", siteID, buildingBaseID);
    }
}
