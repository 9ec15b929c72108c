using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FM.Common.Caching;
using FM.Service;

namespace FM.PreventiveMaintenance.Caching
{
    /// <summary>The folders of the work-order main page, headers included, with their counts.</summary>
    public class WorkOrderFolderCache : Cache<List<WorkOrderFolder>>
    {
        internal WorkOrderFolderCache(string folder) : base(folder)
        {
        }

        protected override string Name => "WorkOrderFolders";

        protected override Task<List<WorkOrderFolder>> FetchAsync() => WS.S.GetWorkOrderFoldersAsync();

        /// <summary>The held folders; none (an empty list) before the first answer.</summary>
        public List<WorkOrderFolder> Folders => Data ?? new List<WorkOrderFolder>();

        /// <summary>The count of the inbox (the first folder that is not a header); null when no folders are held.</summary>
        public int? GetInboxCount() => Folders?.FirstOrDefault(f => !f.IsHeader)?.Count;

        /// <summary>The name of the header the folder is listed under, or null.</summary>
        public string GetHeaderOfFolder(WorkOrderFolder folder)
        {
            string header = null;
            foreach (var f in Folders ?? new List<WorkOrderFolder>())
            {
                if (f.IsHeader)
                    header = f.Name;
                else if (f.FolderID == folder.FolderID)
                    return header;
            }
            return null;
        }
    }

    /// <summary>The work orders and tickets of one folder (Folder).</summary>
    public class WorkOrderListCache : Cache<List<WorkOrderCompactItem>>
    {
        internal WorkOrderListCache(string folder) : base(folder)
        {
        }

        public WorkOrderFolder Folder { get; set; }

        protected override string Name => "WorkOrderList";

        protected override string Key => (Folder?.FolderID ?? 0).ToString();

        protected override Task<List<WorkOrderCompactItem>> FetchAsync() => WS.S.GetWorkOrdersForFolderAsync(Folder.FolderID);

        public List<WorkOrderCompactItem> WorkOrders => Data ?? new List<WorkOrderCompactItem>();

        /// <summary>The held items of a folder that are of the type and placed on the building.</summary>
        public List<WorkOrderCompactItem> GetEntriesForFolder(int folderID, CalbedexFmObjectTypeEnum objectType, int buildingMasterID)
        {
            return (ReadStored(folderID.ToString()) ?? new List<WorkOrderCompactItem>())
                .Where(i => i.ObjectType == objectType && i.RelatedBuildingMasterIDs != null && i.RelatedBuildingMasterIDs.Contains(buildingMasterID))
                .ToList();
        }
    }

    /// <summary>The report of one work order or ticket (MasterID, ObjectType) with the order or ticket itself.</summary>
    public class PMReportCache : Cache<OfflinePMReport>
    {
        internal PMReportCache(string folder) : base(folder)
        {
        }

        public int MasterID { get; set; }

        public CalbedexFmObjectTypeEnum ObjectType { get; set; }

        protected override string Name => "PMReport";

        protected override string Key => KeyOf(ObjectType, MasterID);

        static string KeyOf(CalbedexFmObjectTypeEnum objectType, int masterID) => (IsTicket(objectType) ? "Ticket" : "WorkOrder") + masterID;

        static bool IsTicket(CalbedexFmObjectTypeEnum objectType) =>
            objectType == CalbedexFmObjectTypeEnum.Ticket || objectType == CalbedexFmObjectTypeEnum.HelpDesk || objectType == CalbedexFmObjectTypeEnum.TicketIssue;

        protected override async Task<OfflinePMReport> FetchAsync()
        {
            var result = new OfflinePMReport { MasterID = MasterID, ObjectType = ObjectType };
            result.Report = await WS.S.GetPMReportAsync(result.MasterID, result.ObjectType);
            if (IsTicket(result.ObjectType))
                result.TicketMobile = await WS.S.GetTicketAsync(result.MasterID);
            else
                result.WorkOrderMobile = await WS.S.GetWorkOrderAsync(result.MasterID);
            return result;
        }

        protected override bool Announces => Report != null;

        public ViewReport Report => Data?.Report;

        public WorkOrderMobile WorkOrderMobile => Data?.WorkOrderMobile;

        public TicketMobile TicketMobile => Data?.TicketMobile;

        /// <summary>Keeps a report read elsewhere (the offline download) as if this cache had read it.</summary>
        public void SaveReport(CalbedexFmObjectTypeEnum objectType, int masterID, ViewReport report, WorkOrderMobile workOrder, TicketMobile ticket)
        {
            Store(KeyOf(objectType, masterID), new OfflinePMReport
            {
                MasterID = masterID,
                ObjectType = objectType,
                Report = report,
                WorkOrderMobile = workOrder,
                TicketMobile = ticket
            }, System.DateTime.Now);
        }
    }
}
