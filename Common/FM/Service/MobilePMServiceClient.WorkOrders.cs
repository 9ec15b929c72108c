using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FM.Service
{
    /// <summary>Area 1: sign-in and the user, organisation, work orders, tickets and helpdesk, reports.</summary>
    public partial class MobilePMServiceClient
    {
        /// <summary>Signs in; later calls carry the session it gives.</summary>
        public async Task<LoginResponse> LoginAsync(string email, string password)
        {
            Session = null;
            var response = await CallAsync<LoginResponse>("Login", email, password).ConfigureAwait(false);
            Session = response.Session;
            return response;
        }

        public Task<UserSettingsMobile> GetUserSettingsAsync() => CallAsync<UserSettingsMobile>("GetUserSettings");
        public void BeginLogClientError(string message, Action<Exception, XElement> onError, Action<bool> onResult) => Begin("LogClientError", new object[] { message }, onError, onResult);
        public void BeginBackupFile(string fileName, byte[] data, Action<Exception, XElement> onError, Action<bool> onResult) => Begin("BackupFile", new object[] { fileName, data }, onError, onResult);

        public Task<OrganisationMobile> GetOrganisationAsync() => CallAsync<OrganisationMobile>("GetOrganisation");
        public Task<List<TimeAccountMobile>> GetTimeAccountMobilesAsync() => CallAsync<List<TimeAccountMobile>>("GetTimeAccountMobiles");
        public Task<List<TopicMobile>> GetTopicsAsync() => CallAsync<List<TopicMobile>>("GetTopics");

        public Task<List<WorkOrderFolder>> GetWorkOrderFoldersAsync() => CallAsync<List<WorkOrderFolder>>("GetWorkOrderFolders");
        public Task<List<WorkOrderCompactItem>> GetWorkOrdersForFolderAsync(int folderID) => CallAsync<List<WorkOrderCompactItem>>("GetWorkOrdersForFolder", folderID);
        public Task<WorkOrderMobile> GetWorkOrderAsync(int masterID) => CallAsync<WorkOrderMobile>("GetWorkOrder", masterID);
        public Task<TicketMobile> GetTicketAsync(int masterID) => CallAsync<TicketMobile>("GetTicket", masterID);
        /// <summary>The report page of a work order (PMWO/WorkOrder) or a ticket (HelpDesk/Ticket).</summary>
        public Task<ViewReport> GetPMReportAsync(int masterID, CalbedexFmObjectTypeEnum objectType) => CallAsync<ViewReport>("GetPMReport", masterID, objectType);
        public void BeginGetOfflinePMFolder(int folderID, Action<Exception, XElement> onError, Action<ResponseOfflinePMFolder> onResult) => Begin("GetOfflinePMFolder", new object[] { folderID }, onError, onResult);
        public void BeginPrintPdfReport(int masterID, CalbedexFmObjectTypeEnum objectType, bool isInternal, Action<Exception, XElement> onError, Action<string> onResult) => Begin("PrintPdfReport", new object[] { masterID, objectType, isInternal }, onError, onResult);

        /// <summary>Sends a work order with the action it carries (a new one when MasterID is 0); answers the order as saved.</summary>
        public Task<WorkOrderMobile> SaveWorkOrderAsync(WorkOrderMobile workOrder) => CallAsync<WorkOrderMobile>("SaveWorkOrder", workOrder);
        /// <summary>Sends a ticket (a new one when MasterID is 0) with the action; answers the ticket as saved.</summary>
        public Task<TicketMobile> SaveTicketAsync(TicketMobile ticket, TicketMobileAction action) => CallAsync<TicketMobile>("SaveTicket", ticket, action);
        /// <summary>Registers a helpdesk case; answers the ticket it became.</summary>
        public Task<TicketMobile> SaveHelpDeskAsync(HelpDeskMobile helpDesk, HelpDeskMobileAction action) => CallAsync<TicketMobile>("SaveHelpDesk", helpDesk, action);
        public Task<bool> AddTimeConsumptionAsync(TimeConsumptionMobile consumption) => CallAsync<bool>("AddTimeConsumption", consumption);

        public void BeginGetQrScanResult(int masterID, CalbedexFmObjectTypeEnum objectType, Action<Exception, XElement> onError, Action<QrScanResult> onResult) => Begin("GetQrScanResult", new object[] { masterID, objectType }, onError, onResult);
        public void BeginGetDescriptionText(PreventivePlanMobile plan, Action<Exception, XElement> onError, Action<string> onResult) => Begin("GetDescriptionText", new object[] { plan }, onError, onResult);
    }
}
