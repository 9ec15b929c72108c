/*
 * Provides three caches whose entry depends on a settable id or filter. Callers must set MasterID,
 * RelatedAssetMasterId or Filter before the cache fetches, because both Key and FetchAsync read
 * them. Each FetchAsync calls the web service. The public getters turn missing data into an empty
 * list or a fallback lookup. BuildingReportCache pairs the server's report with the building taken
 * from the BuildingCache passed to its constructor.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using FM.Service;

namespace FM.Common.Caching
{
    /// <summary>The information report of one building (MasterID) with the building itself.</summary>
    public class BuildingReportCache : Cache<BuildingReportCache.BuildingReportData>
    {
        public class BuildingReportData
        {
            public Building Building { get; set; }
            public ViewReport Report { get; set; }
        }

        /// <summary>
        /// This is the shared building cache that supplies the Building half of the data and the
        /// fallback when no report is cached.
        /// </summary>
        readonly BuildingCache buildings;

        internal BuildingReportCache(string folder, BuildingCache buildings) : base(folder)
        {
            this.buildings = buildings;
        }

        public int MasterID { get; set; }

        protected override string Name => "BuildingReport";

        protected override string Key => MasterID.ToString();

        protected override async Task<BuildingReportData> FetchAsync()
        {
            // The id is read once so that both the report call and the building lookup use the
            // same building, even if MasterID is changed while the first call is awaited.
            var masterID = MasterID;
            var report = await WS.S.GetBuildingReportAsync(masterID);
            return new BuildingReportData { Report = report, Building = await buildings.GetBuildingAsync(masterID) };
        }

        /// <summary>
        /// Before a fetch has completed, the building comes from a direct lookup in the building
        /// cache, so a title can be shown early.
        /// </summary>
        public Building Building => Data?.Building ?? buildings.GetBuilding(MasterID);

        /// <summary>
        /// This is true only once a report has been loaded; a cached entry that holds only a
        /// building does not count.
        /// </summary>
        protected override bool Announces => Report != null;

        public ViewReport Report => Data?.Report;
    }

    /// <summary>The work orders and agreements related to one asset (RelatedAssetMasterId).</summary>
    public class AssetRelatedObjectsCache : Cache<AssetRelatedObjects>
    {
        internal AssetRelatedObjectsCache(string folder) : base(folder)
        {
        }

        public int RelatedAssetMasterId { get; set; }

        protected override string Name => "AssetRelated";

        protected override string Key => RelatedAssetMasterId.ToString();

        protected override Task<AssetRelatedObjects> FetchAsync() => WS.S.GetAssetRelatedObjectsAsync(RelatedAssetMasterId);

        /// <summary>
        /// Each getter covers both a missing entry and a null list inside it, and it returns a new
        /// empty list in either case, so callers never get null.
        /// </summary>
        public List<WorkOrderListItem> WorkOrdersHistory => Data?.WorkOrdersHistory ?? new List<WorkOrderListItem>();
        public List<WorkOrderListItem> WorkOrdersUpcoming => Data?.WorkOrdersUpcoming ?? new List<WorkOrderListItem>();
        public List<WorkOrderListItem> RecurringWorkOrders => Data?.RecurringWorkOrders ?? new List<WorkOrderListItem>();
        public List<WorkOrderListItem> ServiceAgreements => Data?.ServiceAgreements ?? new List<WorkOrderListItem>();
    }

    /// <summary>The products of a classification (Filter).</summary>
    public class ProductListCache : Cache<List<ProductListItem>>
    {
        internal ProductListCache(string folder) : base(folder)
        {
        }

        public ProductFilter Filter { get; set; } = new ProductFilter();

        protected override string Name => "Products";

        /// <summary>
        /// A null Filter or a null code both give the empty key, so all unclassified requests share
        /// one cache entry.
        /// </summary>
        protected override string Key => Filter?.ClassificationCode ?? "";

        protected override Task<List<ProductListItem>> FetchAsync() => WS.S.GetProductsAsync(Filter);

        protected override bool Announces => Data != null;

        /// <summary>
        /// A new empty list is returned when there is no data, so adding to it does not change the
        /// cache.
        /// </summary>
        public List<ProductListItem> Products => Data ?? new List<ProductListItem>();
    }
}
