using System;
using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>A folder of the work-order main page, or a header between folders; Count is computed by the server.</summary>
    public class WorkOrderFolder
    {
        public int FolderID { get; set; }
        public string Name { get; set; }
        public bool IsHeader { get; set; }
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public int Count { get; set; }
        public string Icon { get; set; }
        public uint IconColor { get; set; }
        public bool AvailableForOffline { get; set; }
        public WorkOrderFolderSortDirectionEnum SortDirection { get; set; }
        /// <summary>What the folder lists, as the filter page's status choice reads it.</summary>
        public ViewContentTypeEnum FolderType { get; set; }
    }

    /// <summary>One row of a folder's list: a work order or a ticket.</summary>
    public class WorkOrderCompactItem : global::Common.ViewModels.IGroupHeader
    {
        /// <summary>A group's header row carries no work order.</summary>
        bool global::Common.ViewModels.IGroupHeader.IsGroupHeader => MasterID == 0;

        public int MasterID { get; set; }
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public string Title { get; set; }
        public string IdentificationField { get; set; }
        public string Status { get; set; }
        public int StatusInt { get; set; }
        public int PriorityInt { get; set; }
        public string WorkOrderDate { get; set; }
        public DateTime SortDate { get; set; }
        public string Placement { get; set; }
        public string PlacementPrecision { get; set; }
        public string ResponsibleUser { get; set; }
        public string ResponsibleCompany { get; set; }
        public string HelpDeskDescription { get; set; }
        public string HelpDeskReporter { get; set; }
        public List<int> RelatedBuildingMasterIDs { get; set; }
        public List<int> RelatedEstateMasterIDs { get; set; }
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
    }

    /// <summary>A work order in an asset's history or plan.</summary>
    public class WorkOrderListItem
    {
        public int MasterID { get; set; }
        public string WorkOrderNumber { get; set; }
        public string Title { get; set; }
        public DateTime? SortDate { get; set; }
    }
}
