using System.Collections.Generic;
using System.Threading.Tasks;

namespace FM.Service
{
    /// <summary>The calls only the caches make: the building and room reports and an asset's related work.</summary>
    public partial class MobilePMServiceClient
    {
        public Task<ViewReport> GetBuildingReportAsync(int buildingMasterID) => CallAsync<ViewReport>("GetBuildingReport", buildingMasterID);
        public Task<ViewReport> GetRoomReportAsync(int roomMasterID) => CallAsync<ViewReport>("GetRoomReport", roomMasterID);
        public Task<AssetRelatedObjects> GetAssetRelatedObjectsAsync(int assetMasterID) => CallAsync<AssetRelatedObjects>("GetAssetRelatedObjects", assetMasterID);
    }

    /// <summary>The work orders of an asset: done, coming, recurring plans, and its service agreements.</summary>
    public class AssetRelatedObjects
    {
        public List<WorkOrderListItem> WorkOrdersHistory { get; set; } = new List<WorkOrderListItem>();
        public List<WorkOrderListItem> WorkOrdersUpcoming { get; set; } = new List<WorkOrderListItem>();
        public List<WorkOrderListItem> RecurringWorkOrders { get; set; } = new List<WorkOrderListItem>();
        public List<WorkOrderListItem> ServiceAgreements { get; set; } = new List<WorkOrderListItem>();
    }
}
