// Stands in for the FM web service's database: everything the server answers from, seeded from data.json.
using System.Collections.Generic;
using System.IO;
using FM.Service;
using Newtonsoft.Json;

namespace FMServer
{
    /// <summary>
    /// The server's data. Each area adds its collections in its own partial file; data.json has one top-level key
    /// per collection, and loading fills every property whose key is there.
    /// </summary>
    public partial class State
    {
        public List<User> Users { get; set; } = new List<User>();
        /// <summary>The last MasterID given out; new objects of every kind take the next one.</summary>
        public int LastMasterID { get; set; }

        // Area 1: organisation, work orders, tickets and helpdesk.
        public OrganisationMobile Organisation { get; set; } = new OrganisationMobile();
        public List<CompanyUserMobile> CompanyUsers { get; set; } = new List<CompanyUserMobile>();
        public List<TimeAccountMobile> TimeAccounts { get; set; } = new List<TimeAccountMobile>();
        public List<TimeConsumptionMobile> TimeConsumptions { get; set; } = new List<TimeConsumptionMobile>();
        public List<TopicMobile> Topics { get; set; } = new List<TopicMobile>();
        /// <summary>The buildings, rooms and assets cases can be registered on (what a QR label can name).</summary>
        public List<HelpdeskObjectInfo> HelpdeskObjects { get; set; } = new List<HelpdeskObjectInfo>();
        public List<FolderDefinition> Folders { get; set; } = new List<FolderDefinition>();
        public List<WorkOrderMobile> WorkOrders { get; set; } = new List<WorkOrderMobile>();
        public List<TicketMobile> Tickets { get; set; } = new List<TicketMobile>();
        /// <summary>What happened to work orders and tickets (actions, comments): the entries of their reports.</summary>
        public List<HistoryEntry> History { get; set; } = new List<HistoryEntry>();
        public List<string> ClientErrors { get; set; } = new List<string>();
        public Dictionary<string, byte[]> BackupFiles { get; set; } = new Dictionary<string, byte[]>();

        public static State Load(string file)
        {
            return JsonConvert.DeserializeObject<State>(File.ReadAllText(file));
        }

        public int NewMasterID()
        {
            return ++LastMasterID;
        }
    }

    /// <summary>A user who can sign in: password, the modules they have and the rights (UserSettingsMobile flag names) they hold.</summary>
    public class User
    {
        public int MasterID { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string CustomerID { get; set; }
        public int SectionID { get; set; }
        /// <summary>The company an external user works for; 0 for the customer's own staff.</summary>
        public int CompanyMasterID { get; set; }
        /// <summary>Of PreventiveMaintenance, Helpdesk, BuildingParts, Drawing.</summary>
        public List<string> Modules { get; set; } = new List<string>();
        public List<string> Rights { get; set; } = new List<string>();
    }

    /// <summary>
    /// A folder and the rule that picks its items: work orders by status (no statuses: every open one) and, if OnlyMine,
    /// assigned to the user; or tickets by status.
    /// </summary>
    public class FolderDefinition : WorkOrderFolder
    {
        public List<WorkOrderStatusEnum> Statuses { get; set; } = new List<WorkOrderStatusEnum>();
        public List<HelpDeskStatusEnum> TicketStatuses { get; set; } = new List<HelpDeskStatusEnum>();
        public bool OnlyMine { get; set; }
        /// <summary>Only the work orders whose deadline has passed.</summary>
        public bool Overdue { get; set; }
    }

    public class HistoryEntry
    {
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public int MasterID { get; set; }
        public System.DateTime Date { get; set; }
        public string UserName { get; set; }
        public string Title { get; set; }
        public List<string> Lines { get; set; } = new List<string>();
        public int PhotoCount { get; set; }
    }
}
