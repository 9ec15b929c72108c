/*
 * Provides per-user caches that hold one entry each and fetch it from the web service. Their
 * lookup helpers read the cached data and treat a missing entry as empty, so they work before the
 * first fetch has finished. ContactPersonCache stores nothing of its own: it resolves ids against
 * the contacts held by the OrganisationCache it is given. TopicCache and LayerFieldCache expose a
 * static Instance through UserCache.Instance, and that Instance is null when no user is signed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FM.Service;

namespace FM.Common.Caching
{
    /// <summary>The floors of the user's buildings.</summary>
    public class FloorCache : Cache<List<FloorInfo>>
    {
        internal FloorCache(string folder) : base(folder)
        {
        }

        protected override string Name => "Floors";

        protected override Task<List<FloorInfo>> FetchAsync() => WS.S.GetFloorsAsync();

        /// <summary>
        /// An empty list stands in for a missing entry, so the two lookups below never see null.
        /// </summary>
        internal List<FloorInfo> Floors => Data ?? new List<FloorInfo>();

        /// <summary>
        /// This returns the first floor with the id, or null when none matches.
        /// </summary>
        public FloorInfo GetFloor(int masterID) => Floors.FirstOrDefault(f => f.MasterID == masterID);

        /// <summary>
        /// The result is a new list, filtered on BuildingMasterId, and is empty when the building
        /// has no cached floors.
        /// </summary>
        public List<FloorInfo> GetFloorsForBuilding(int buildingMasterID) => Floors.Where(f => f.BuildingMasterId == buildingMasterID).ToList();
    }

    /// <summary>The user's estates.</summary>
    public class EstateCache : Cache<List<MobileEstate>>
    {
        internal EstateCache(string folder) : base(folder)
        {
        }

        protected override string Name => "Estates";

        protected override Task<List<MobileEstate>> FetchAsync() => WS.S.GetEstatesAsync();

        /// <summary>
        /// Grouping first keeps the first estate for each MasterID, so duplicates cannot make
        /// ToDictionary throw. For example, estates (1,A), (1,B), (2,C) give {1: A, 2: C}.
        /// </summary>
        public Dictionary<int, MobileEstate> GetEstateDictionary() => (Data ?? new List<MobileEstate>()).GroupBy(e => e.MasterID).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>The organisation work is assigned within: sections and their users, companies, accounts, projects, agreements and contacts.</summary>
    public class OrganisationCache : Cache<OrganisationMobile>
    {
        internal OrganisationCache(string folder) : base(folder)
        {
        }

        protected override string Name => "Organisation";

        protected override Task<OrganisationMobile> FetchAsync() => WS.S.GetOrganisationAsync();

        /// <summary>
        /// When nothing is cached this is a new OrganisationMobile, whose lists all start empty, so
        /// the getters below return empty lists rather than null.
        /// </summary>
        OrganisationMobile Organisation => Data ?? new OrganisationMobile();

        public List<Section> Sections => Organisation.Sections;
        public List<SectionUser> SectionUsers => Organisation.SectionUsers;
        public List<RPC_Company> ExternalExecutors => Organisation.ExternalExecutors;
        public List<CompanyUserMobile> OwnCompanyEmployees => Organisation.OwnCompanyEmployees;
        public List<RPC_Account> Accounts => Organisation.Accounts;
        public List<RPC_Project> Projects => Organisation.Projects;
        public List<RPC_ServiceAgreement> ServiceContracts => Organisation.ServiceContracts;
        internal List<ExtendedMobileContactPerson> ContactPersons => Organisation.ContactPersons;
    }

    /// <summary>The contact persons of buildings, looked up among the organisation's contacts.</summary>
    public class ContactPersonCache
    {
        readonly OrganisationCache organisation;

        internal ContactPersonCache(OrganisationCache organisation)
        {
            this.organisation = organisation;
        }

        /// <summary>The contacts with the ids, in the order of the ids; unknown ids are left out.</summary>
        public List<ExtendedMobileContactPerson> GetContactPersonsForBuilding(List<int> contactPersonMasterIDs)
        {
            // The contact list is read once for the whole lookup.
            var contacts = organisation.ContactPersons;
            // A null id list counts as empty. Each id is a linear search, and an id given twice
            // yields its contact twice. For example, ids [7, 99, 3] with no contact 99 give
            // contacts 7 and 3, in that order.
            return (contactPersonMasterIDs ?? new List<int>())
                .Select(id => contacts.FirstOrDefault(c => c.MasterID == id))
                .Where(c => c != null)
                .ToList();
        }

        /// <summary>The building's suppliers' contacts (the ids come from the building's supplier list).</summary>
        public List<ExtendedMobileContactPerson> GetSupplierContactPersonsForBuilding(List<int> contactPersonMasterIDs) => GetContactPersonsForBuilding(contactPersonMasterIDs);
    }

    /// <summary>The helpdesk topics.</summary>
    public class TopicCache : Cache<List<TopicMobile>>
    {
        public static TopicCache Instance => UserCache.Instance?.Topics;

        internal TopicCache(string folder) : base(folder)
        {
        }

        protected override string Name => "Topics";

        protected override Task<List<TopicMobile>> FetchAsync() => WS.S.GetTopicsAsync();

        /// <summary>The topics a case on the object may have; all topics when the object names none.</summary>
        public List<TopicMobile> GetTopics(HelpdeskObjectInfo objectInfo)
        {
            var topics = Data ?? new List<TopicMobile>();
            var allowed = objectInfo?.AvailableTopicMasterIds;
            // A missing object, a null list or an empty list all mean no restriction, and every
            // topic is returned.
            if (allowed == null || allowed.Count == 0)
                return topics.ToList();
            // The order of the cached topics is kept. For example, allowed [5, 3] over topics 1 to
            // 5 gives 3 then 5.
            return topics.Where(t => allowed.Contains(t.MasterId)).ToList();
        }
    }

    /// <summary>The user-defined fields of work orders and assets (equipment).</summary>
    public class LayerFieldCache : Cache<Dictionary<CalbedexFmObjectTypeEnum, List<LayerFieldMobile>>>
    {
        /// <summary>
        /// Only these four object types are fetched, so GetLayerFields returns an empty list for
        /// any other type.
        /// </summary>
        static readonly CalbedexFmObjectTypeEnum[] objectTypes = { CalbedexFmObjectTypeEnum.WorkOrder, CalbedexFmObjectTypeEnum.Equipment, CalbedexFmObjectTypeEnum.Building, CalbedexFmObjectTypeEnum.Space };

        public static LayerFieldCache Instance => UserCache.Instance?.LayerFields;

        internal LayerFieldCache(string folder) : base(folder)
        {
        }

        protected override string Name => "LayerFields";

        protected override async Task<Dictionary<CalbedexFmObjectTypeEnum, List<LayerFieldMobile>>> FetchAsync()
        {
            var fields = new Dictionary<CalbedexFmObjectTypeEnum, List<LayerFieldMobile>>();
            // The calls run one after another, one per type. If any of them throws, the whole
            // fetch fails and no partial dictionary is returned.
            foreach (var objectType in objectTypes)
                fields[objectType] = await WS.S.GetLayerFieldsAsync(objectType);
            return fields;
        }

        /// <summary>The fields of the object type; only those with the ids when ids are given.</summary>
        public List<LayerFieldMobile> GetLayerFields(CalbedexFmObjectTypeEnum objectType, List<int> layerFieldMasterIDs = null)
        {
            // A missing entry or an unfetched type both give an empty list.
            var fields = Data != null && Data.TryGetValue(objectType, out var list) ? list : new List<LayerFieldMobile>();
            // A null id list returns every field, while an empty id list returns none. Either way
            // the result is a new list, so callers can change it without touching the cache.
            return layerFieldMasterIDs == null ? fields.ToList() : fields.Where(f => layerFieldMasterIDs.Contains(f.MasterID)).ToList();
        }
    }
}
