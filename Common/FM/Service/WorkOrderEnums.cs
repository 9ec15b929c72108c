/*
 * Declares the enums shared by the work order models, the lists and the app's helpers: work order
 * and ticket statuses, priorities and actions, due-date filters, sort directions, object kinds,
 * and report line, view, contact and organisation kinds. Some enums hold aliases, which are
 * members given the value of an earlier member, so a value reached under either name compares
 * equal. The status and action enums are different: their near-duplicates, such as OPEN and Opened
 * or DONE and Done, are separate members with distinct values.
 */
namespace FM.Service
{
    public enum WorkOrderStatusEnum
    {
        /// <summary>
        /// Members are numbered in written order from None = 0. Inserting a member in the middle
        /// renumbers every later one, so any status kept as a number would then read as a different
        /// status.
        /// </summary>
        None, WorkNewRegistered, Registered, Opened, OPEN, PLANNED, Assigned, ASSIGNED, Assignments, ORDERED, Accepted,
        WorkNotStarted, WorkStarted, Started, InProgress, IN_PROGRESS, Paused, Standby, Wait, Travel, Tie, Staffing,
        Ready, PhotoAdded, Done, DONE, Approved, ApprovedWithComment, Rejected, Stopped, Finished, Completed, Cancelled,
        WorkMalfunctionCorrected, WorkMalfunctionNotCorrected
    }

    public enum WorkOrderPriorityEnum
    {
        None, NUMBER1, NUMBER2, NUMBER3, Normal
    }

    public enum WorkOrderTypeEnum
    {
        None, WorkOrderCorrectionBased, PreventiveMaintenance
    }

    /// <summary>What a sent work order, ticket or helpdesk registration asks the server to do.</summary>
    public enum WorkOrderActionEnum
    {
        None, Create, SAVE, SAVE_AND_ORDER, SaveWo, Order, StartWork, Start, Stop, Ready, Comment, AssignToUser, WorkDone,
        Complete, SendToDispatcher, ItemIsCompletedExternal, ExternalApproveOrder, Approve, ApproveWithComment,
        NeedsImprovement, RejectWithComment, Reject, RejectCompletion, EmployeeCompletionAcceptedByDispatcher, Finish,
        CompleteAndClose, RejectAndClose, RejectResponse, Cancel, Reopen, SendWorkOrderToWarrantyOrInsuranceCompany
    }

    /// <summary>The filter page's choices (All, Today, Tomorrow, Thisweek) are the same filters the list applies.</summary>
    public enum WorkOrderDueFilterEnum
    {
        NoFilter, Overdue, NextHour, DueToday, DueTommorow, ThisWeek, ThisMonth,
        /// <summary>
        /// Each alias takes the value of the member it names: All is 0 like NoFilter, Today is 3,
        /// Tomorrow is 4 and Thisweek is 5. ToString on such a value may give either name.
        /// </summary>
        All = NoFilter, Today = DueToday, Tomorrow = DueTommorow, Thisweek = ThisWeek
    }

    public enum WorkOrderFolderSortDirectionEnum
    {
        /// <summary>
        /// The members and values are the same as Common.ViewModels.SortDirection (Ascending 0,
        /// Descending 1), so a cast between the two keeps the direction.
        /// </summary>
        Ascending, Descending
    }

    public enum HelpDeskStatusEnum
    {
        None, HDStatusRegisteredNew, Registered, Started, Stopped, Rejected, Finished
    }

    public enum HelpDeskMobileAction
    {
        Create
    }

    public enum TicketMobileAction
    {
        Save, RejectHelpDesk
    }

    public enum PlanIntervalMobileTypeEnum
    {
        Never, Week, Month, Year
    }

    /// <summary>
    /// The kinds of objects. Work orders and tickets go by several names (the list's, the report's, the map's and
    /// the floor plan's), which stand for the same kind.
    /// </summary>
    public enum CalbedexFmObjectTypeEnum
    {
        None, Building, Lot, BuildingPart, Asset, Equipment, RoomMasterRecord, Space,
        /// <summary>
        /// PMWO, ServiceOrder and Cases all equal WorkOrder (8), so a switch may have a case for
        /// only one of them. Numbering then continues from the alias: HelpDesk and its aliases are
        /// 9, Report is 10 and Sign is 11.
        /// </summary>
        WorkOrder, PMWO = WorkOrder, ServiceOrder = WorkOrder, Cases = WorkOrder,
        HelpDesk, Ticket = HelpDesk, TicketIssue = HelpDesk, QualityInspection = HelpDesk, Report, Sign
    }

    public enum QrActionEnum
    {
        ShowAsset, RegisterHelpdesk, CreateWorkOrder
    }

    public enum ReportLineTypeEnum
    {
        Label, Link, Url, URL_Lookup, Email, Location, Asset, Measurement, Picture
    }

    public enum ViewContentTypeEnum
    {
        MyWorkOrders, PreventiveMaintenance, AssetPreventiveMaintenance, AssetWorkOrdersPMs, AssetWorkOrdersNonPMs, AssetNonComplianceReports
    }

    public enum ContactTypeEnum
    {
        ContactPerson, Reporter, TeamMember, Custom, ORGANIZATION, WORKORDER
    }

    public enum ContactPersonType
    {
        ContactPerson, Supplier
    }

    public enum OrganisationObjectType
    {
        Section, SectionUser, ServiceAgreement, ExternalExecutor, Account, Project
    }
}
