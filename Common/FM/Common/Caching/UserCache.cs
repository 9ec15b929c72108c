using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common.DependencyServices;
using FM.Assets.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Rooms.Caching;
using FM.Service;
using Newtonsoft.Json;

namespace FM.Common.Caching
{
    /// <summary>
    /// The signed-in user's rights (Settings), remembered values (Config) and caches, all kept in
    /// the user's own folder under the app's data folder. SetUser makes it; LogOut drops it.
    /// </summary>
    public class UserCache
    {
        const string SettingsFile = "settings.json";
        const string ConfigFile = "config.json";

        public static UserCache Instance { get; private set; }

        readonly string email;
        readonly string customerID;
        readonly Dictionary<int, AssetReportCache> assetReports = new Dictionary<int, AssetReportCache>();

        /// <summary>Makes the user's cache, with the rights stored at the last sign-in (none for a new user).</summary>
        public static void SetUser(string email, string customerID)
        {
            if (Instance != null && Instance.email == email && Instance.customerID == customerID)
                return;
            Instance = new UserCache(email, customerID);
        }

        /// <summary>Raised before a logout drops the user's caches, so the shown screens let go of them first.</summary>
        public static event EventHandler LoggingOut;

        /// <summary>Drops the user's caches from memory; the stored data stays for the next sign-in.</summary>
        public static void LogOut()
        {
            LoggingOut?.Invoke(null, EventArgs.Empty);
            Instance = null;
        }

        UserCache(string email, string customerID)
        {
            this.email = email;
            this.customerID = customerID;
            var name = string.Concat((customerID + "_" + email).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            Folder = Path.Combine(DependencyServiceFactory.FileSystem.RootFolderPath, "Users", name);
            var settingsPath = Path.Combine(Folder, SettingsFile);
            Settings = (File.Exists(settingsPath) ? JsonConvert.DeserializeObject<UserSettingsMobile>(File.ReadAllText(settingsPath)) : null) ?? new UserSettingsMobile();
            Config = UserConfig.Load(Path.Combine(Folder, ConfigFile));

            OrganisationCache = new OrganisationCache(Folder);
            ContactPersonCache = new ContactPersonCache(OrganisationCache);
            caches = new List<ICache>
            {
                (WorkOrderFolderCache = new WorkOrderFolderCache(Folder)),
                (WorkOrderListCache = new WorkOrderListCache(Folder)),
                (PMReportCache = new PMReportCache(Folder)),
                OrganisationCache,
                (EstateCache = new EstateCache(Folder)),
                (FloorCache = new FloorCache(Folder)),
                (SignPositionCache = new SignPositionCache(Folder, FloorCache)),
                (Buildings = new BuildingCache(Folder)),
                (Lots = new LotCache(Folder)),
                (LayerFields = new LayerFieldCache(Folder)),
                (Topics = new TopicCache(Folder)),
                (BuildingReportCache = new BuildingReportCache(Folder, Buildings)),
                (ProductListCache = new ProductListCache(Folder)),
                (AssetRelatedObjectsCache = new AssetRelatedObjectsCache(Folder)),
                (AssetFolderCache = new AssetFolderCache(Folder)),
                (AssetListCache = new AssetListCache(Folder)),
                (AssetReportCache = new AssetReportCache(Folder)),
                (AssetHierarchyCache = new AssetHierarchyCache(Folder)),
                (Rooms = new RoomReportCache(Folder))
            };
        }

        readonly List<ICache> caches;

        /// <summary>The user's folder: settings, config and every cache's files.</summary>
        public string Folder { get; }

        /// <summary>The user's modules, rights and flags, as the server gave them last.</summary>
        public UserSettingsMobile Settings { get; private set; }

        public UserConfig Config { get; }

        public WorkOrderFolderCache WorkOrderFolderCache { get; }
        public WorkOrderListCache WorkOrderListCache { get; }
        public PMReportCache PMReportCache { get; }
        public OrganisationCache OrganisationCache { get; }
        public ContactPersonCache ContactPersonCache { get; }
        public EstateCache EstateCache { get; }
        public FloorCache FloorCache { get; }
        public SignPositionCache SignPositionCache { get; }
        public BuildingReportCache BuildingReportCache { get; }
        public ProductListCache ProductListCache { get; }
        public AssetRelatedObjectsCache AssetRelatedObjectsCache { get; }
        public AssetFolderCache AssetFolderCache { get; }
        public AssetListCache AssetListCache { get; }
        /// <summary>The asset report the work-order form reads (its MasterID is set by the form).</summary>
        public AssetReportCache AssetReportCache { get; }
        public AssetHierarchyCache AssetHierarchyCache { get; }

        internal BuildingCache Buildings { get; }
        internal LotCache Lots { get; }
        internal LayerFieldCache LayerFields { get; }
        internal TopicCache Topics { get; }
        internal RoomReportCache Rooms { get; }

        /// <summary>The report cache of one asset, shared by every screen that shows it.</summary>
        public AssetReportCache GetAssetReportCache(int masterID)
        {
            lock (assetReports)
            {
                if (!assetReports.TryGetValue(masterID, out var cache))
                {
                    assetReports[masterID] = cache = new AssetReportCache(Folder);
                    cache.MasterID = masterID;
                }
                return cache;
            }
        }

        /// <summary>The report caches of the assets shown so far.</summary>
        internal List<AssetReportCache> AssetReports
        {
            get
            {
                lock (assetReports)
                    return assetReports.Values.Concat(new[] { AssetReportCache }).ToList();
            }
        }

        /// <summary>Reads the user's rights from the server and keeps them for the next start.</summary>
        public async Task UpdateSettingsAsync()
        {
            var settings = await WS.S.GetUserSettingsAsync();
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, SettingsFile), JsonConvert.SerializeObject(settings));
            Settings = settings;
        }

        /// <summary>Reads the rights again; a failure (e.g. a changed password) goes to onFailed with the error answer.</summary>
        public async void CheckUserPermissions(Action<Exception, XElement> onFailed)
        {
            try
            {
                // onFailed never runs inside the call, even when the answer comes at once: App reads this cache after calling.
                await Task.Yield();
                await UpdateSettingsAsync();
            }
            catch (Exception e)
            {
                onFailed?.Invoke(e, (e as ServiceException)?.Xml);
            }
        }

        /// <summary>Shows the stored data of the main caches and reads them from the server.</summary>
        public Task Initialize()
        {
            return Task.WhenAll(new Task[]
            {
                WorkOrderFolderCache.UpdateAsync(true, true),
                OrganisationCache.UpdateAsync(true, false),
                Buildings.UpdateAsync(true, false),
                Lots.UpdateAsync(true, false),
                FloorCache.UpdateAsync(true, false),
                EstateCache.UpdateAsync(true, false),
                LayerFields.UpdateAsync(true, false),
                Topics.UpdateAsync(true, false),
                AssetHierarchyCache.UpdateAsync(true, false)
            });
        }

        /// <summary>Forgets every cache's data, here and in the user's folder; settings and config stay.</summary>
        public void ClearCaches()
        {
            foreach (var cache in caches)
                cache.Clear();
            lock (assetReports)
            {
                foreach (var cache in assetReports.Values)
                    cache.Clear();
                assetReports.Clear();
            }
        }
    }
}
