using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FM.Service
{
    /// <summary>Assets, their hierarchy of disciplines and classifications, products, meters and image registrations.</summary>
    public partial class MobilePMServiceClient
    {
        public void BeginGetBuildingParts(int buildingMasterID, int roomMasterID, Action<Exception, XElement> onError, Action<List<AssetItem>> onResult) => Begin("GetBuildingParts", new object[] { buildingMasterID, roomMasterID }, onError, onResult);
        public Task<List<AssetFolder>> GetAssetFoldersAsync(AssetFilter filter) => CallAsync<List<AssetFolder>>("GetAssetFolders", filter);
        public Task<List<AssetListItem>> GetAssetListAsync(AssetFilter filter) => CallAsync<List<AssetListItem>>("GetAssetList", filter);
        public Task<AssetMobile> GetAssetAsync(int assetMasterID) => CallAsync<AssetMobile>("GetAsset", assetMasterID);
        public Task<ViewReport> GetAssetReportAsync(int assetMasterID) => CallAsync<ViewReport>("GetAssetReport", assetMasterID);
        /// <summary>Saves a new or changed asset, or deletes it (Action Delete); answers the asset as stored.</summary>
        public Task<AssetMobile> SaveAssetAsync(AssetMobile asset) => CallAsync<AssetMobile>("SaveAsset", asset);
        public Task<List<DisciplineMobile>> GetDisciplinesAsync() => CallAsync<List<DisciplineMobile>>("GetDisciplines");
        public Task<List<ClassificationMobile>> GetClassificationsAsync() => CallAsync<List<ClassificationMobile>>("GetClassifications");
        public Task<List<ProductListItem>> GetProductsAsync(ProductFilter filter) => CallAsync<List<ProductListItem>>("GetProducts", filter);
        /// <summary>Adds a meter reading; answers the meter with its latest reading.</summary>
        public Task<MeterMobile> AddMeasurementAsync(MeasurementMobile measurement) => CallAsync<MeterMobile>("AddMeasurement", measurement);
        public Task<int> AddImageRegistrationAsync(ImageRegistrationMobile registration) => CallAsync<int>("AddImageRegistration", registration);
        /// <summary>The element of a building's model with the render colour, and the asset linked to it.</summary>
        public void BeginCheckBIMElementID(int bimBuildingBaseID, int renderColor, Action<Exception, XElement> onError, Action<BIMCheckResult> onResult) => Begin("CheckBIMElementID", new object[] { bimBuildingBaseID, renderColor }, onError, onResult);
    }
}
