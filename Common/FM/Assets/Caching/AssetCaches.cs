using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Controls.Tree;
using FM.Common.Caching;
using FM.Service;

namespace FM.Assets.Caching
{
    /// <summary>The classifications that hold assets of a placement (Filter), with their counts.</summary>
    public class AssetFolderCache : Cache<List<AssetFolder>>
    {
        internal AssetFolderCache(string folder) : base(folder)
        {
        }

        public AssetFilter Filter { get; set; } = new AssetFilter();

        public int FilterBuildingMasterId
        {
            set => Filter.BuildingMasterId = value;
        }

        public int FilterRoomMasterId
        {
            set => Filter.RoomMasterId = value;
        }

        protected override string Name => "AssetFolders";

        protected override string Key => AssetKey.Of(Filter);

        protected override Task<List<AssetFolder>> FetchAsync() => WS.S.GetAssetFoldersAsync(Filter);

        /// <summary>The held folders; none (an empty list) before the first answer.</summary>
        public List<AssetFolder> Folders => Data ?? new List<AssetFolder>();

        /// <summary>The assets of the building by the held folder counts of the building alone; null when none are held.</summary>
        internal int? CountOfBuilding(int buildingMasterID) => ReadStored(AssetKey.Of(new AssetFilter { BuildingMasterId = buildingMasterID }))?.Sum(f => f.Count);
    }

    /// <summary>The assets a filter finds.</summary>
    public class AssetListCache : Cache<List<AssetListItem>>
    {
        internal AssetListCache(string folder) : base(folder)
        {
        }

        public AssetFilter Filter { get; set; } = new AssetFilter();

        protected override string Name => "AssetList";

        protected override string Key => AssetKey.Of(Filter);

        protected override Task<List<AssetListItem>> FetchAsync() => WS.S.GetAssetListAsync(Filter);

        public List<AssetListItem> Assets => Data ?? new List<AssetListItem>();

        /// <summary>
        /// The number of assets of the building, as last read: the asset folders' counts of the
        /// building, else the list of the building alone; 0 when neither is held.
        /// </summary>
        public int GetAmountOfEntriesForBuilding(int buildingMasterID)
        {
            return UserCache.Instance?.AssetFolderCache.CountOfBuilding(buildingMasterID)
                ?? ReadStored(AssetKey.Of(new AssetFilter { BuildingMasterId = buildingMasterID }))?.Count
                ?? 0;
        }
    }

    static class AssetKey
    {
        public static string Of(AssetFilter filter) => filter == null ? "" :
            $"{filter.BuildingMasterId}-{filter.FloorMasterId}-{filter.RoomMasterId}-{filter.ClassificationMasterID}-{filter.ClassificationCode}";
    }

    /// <summary>The report of one asset (MasterID) with the asset itself.</summary>
    public class AssetReportCache : Cache<AssetReportCache.AssetReportData>
    {
        public class AssetReportData
        {
            public AssetMobile Asset { get; set; }
            public ViewReport Report { get; set; }
        }

        internal AssetReportCache(string folder) : base(folder)
        {
        }

        public int MasterID { get; set; }

        protected override string Name => "AssetReport";

        protected override string Key => MasterID.ToString();

        protected override async Task<AssetReportData> FetchAsync()
        {
            var masterID = MasterID;
            return new AssetReportData { Asset = await WS.S.GetAssetAsync(masterID), Report = await WS.S.GetAssetReportAsync(masterID) };
        }

        public AssetMobile Asset => Data?.Asset;

        protected override bool Announces => Report != null;

        public ViewReport Report => Data?.Report;
    }

    /// <summary>The disciplines and the classification tree assets are sorted in.</summary>
    public class AssetHierarchyCache : Cache<AssetHierarchyCache.Hierarchy>
    {
        public class Hierarchy
        {
            public List<DisciplineMobile> Disciplines { get; set; }
            public List<ClassificationMobile> Classifications { get; set; }
        }

        internal AssetHierarchyCache(string folder) : base(folder)
        {
        }

        protected override string Name => "AssetHierarchy";

        protected override async Task<Hierarchy> FetchAsync()
        {
            return new Hierarchy { Disciplines = await WS.S.GetDisciplinesAsync(), Classifications = await WS.S.GetClassificationsAsync() };
        }

        /// <summary>userInitiated reads the server even when the held data is fresh; force first announces the held data.</summary>
        public new void Update(bool force = false, bool userInitiated = true) => base.Update(force, userInitiated);

        public List<DisciplineMobile> Disciplines => Data?.Disciplines;

        public List<ClassificationMobile> Classifications => Data?.Classifications;

        public ClassificationMobile GetClassification(int masterID) => Classifications?.FirstOrDefault(c => c.MasterID == masterID);

        public List<int> GetLayerFieldsForClassification(int masterID) => GetClassification(masterID)?.LayerFieldMasterIDs ?? new List<int>();

        /// <summary>The classifications as a tree (node ID = MasterID) under a root that is not shown.</summary>
        public TreeNode ClassificationHierarchy
        {
            get
            {
                var all = Classifications ?? new List<ClassificationMobile>();
                var nodes = all.ToDictionary(c => c.MasterID, c => new TreeNode { ID = c.MasterID, Title = c.Name });
                var root = new TreeNode();
                foreach (var c in all)
                    (nodes.TryGetValue(c.ParentMasterID, out var parent) && c.ParentMasterID != c.MasterID ? parent : root).AddChild(nodes[c.MasterID]);
                return root;
            }
        }
    }
}
