/*
 * Data classes for work orders as they pass between the app and the server. WorkOrderMobile
 * carries the order with its assignment, location, recurring plan, layers, photos and the texts an
 * action sends. The smaller classes hold a preventive plan, a time registration, a time account
 * and a photo's bytes. They have no behaviour beyond initial values: lists with an initialiser
 * start empty rather than null, and coordinates start as NaN so an unset position can be told
 * apart from a real 0,0.
 */
using System;
using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>A work order as the app reads and sends it; Action says what a sent copy asks the server to do.</summary>
    public class WorkOrderMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public WorkOrderStatusEnum Status { get; set; }
        public WorkOrderPriorityEnum Priority { get; set; }
        public WorkOrderTypeEnum Type { get; set; }
        public WorkOrderActionEnum Action { get; set; }
        public WorkOrderActionEnum StartHelpDeskAction { get; set; }
        /// <summary>Set by the server: whether the signed-in user may still act on the order.</summary>
        public bool IsEditable { get; set; }
        public bool IsRegulatory { get; set; }
        public bool IsWarrantyBased { get; set; }
        /// <summary>
        /// These dates are not nullable, so an unset one holds DateTime.MinValue rather than null,
        /// and a test for "no date" must compare against that.
        /// </summary>
        public DateTime EndDate { get; set; }
        public DateTime ExecutionDate { get; set; }
        /// <summary>Minutes; -1 when none is set.</summary>
        public int Duration { get; set; } = -1;
        public double ExpectedCost { get; set; }
        public double ExternalExpectedCost { get; set; }

        /// <summary>
        /// Every assignment ID defaults to 0, and each is set independently of the others.
        /// </summary>
        public int AssignedSectionMasterID { get; set; }
        public int AssignedUserMasterID { get; set; }
        public int AssignedCompanyMasterID { get; set; }
        public int AssignedCompanyUserMasterID { get; set; }
        public int AssignedServiceAgreementMasterID { get; set; }
        public int AssignedAccountMasterID { get; set; }
        public int AssignedProjectMasterID { get; set; }
        /// <summary>
        /// This property starts null, while ContactPersons starts as an empty list.
        /// </summary>
        public MobileContactPerson MobileContactPerson { get; set; }
        public List<MobileContactPerson> ContactPersons { get; set; } = new List<MobileContactPerson>();

        public int RelatedBuildingMasterID { get; set; }
        public int RelatedLotMasterID { get; set; }
        public int RelatedRoomMasterID { get; set; }
        public int RelatedBuildingPartMasterID { get; set; }
        public int RelatedBIMElementID { get; set; }
        public string RelatedBIMElementName { get; set; }
        /// <summary>
        /// RelatedHelpDeskMasterIDs and HelpdeskInfos have no initialiser, so they stay null until
        /// assigned and must be checked before they are enumerated.
        /// </summary>
        public List<int> RelatedHelpDeskMasterIDs { get; set; }
        public List<HelpdeskObjectInfo> HelpdeskInfos { get; set; }
        public int DrawingMasterID { get; set; }
        public int FloorMasterID { get; set; }
        /// <summary>
        /// NaN marks an unset coordinate. LocationHelper.IsValidLocation rejects NaN as well as
        /// 0,0, so passing Latitude and Longitude through it tells whether the order has a
        /// geographic position.
        /// </summary>
        public double MapX { get; set; } = double.NaN;
        public double MapY { get; set; } = double.NaN;
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
        public bool PlacementChanged { get; set; }
        public PlacementImages PlacementImages { get; set; }

        public PreventivePlanMobile PreventivePlanMobile { get; set; }
        public List<LayerDataMobile> WorkOrderLayerData { get; set; } = new List<LayerDataMobile>();
        public List<MobilePhoto> Photos { get; set; } = new List<MobilePhoto>();

        // The texts and time an action carries.
        public string CompletionMessage { get; set; }
        public bool CommentMarkedInternal { get; set; }
        public string MessageToCustomer { get; set; }
        public string MessageToExternal { get; set; }
        public string MessageToReporter { get; set; }
        public int MinutesRegistered { get; set; }
        public int TimeAccountMasterID { get; set; }
        public string TimeAccountName { get; set; }
    }

    /// <summary>How a recurring (preventive) work order repeats.</summary>
    public class PreventivePlanMobile
    {
        public PlanIntervalMobileTypeEnum IntervalType { get; set; }
        public int Interval { get; set; }
        public DateTime StartDateUTC { get; set; }
        /// <summary>
        /// This is nullable, unlike StartDateUTC, so a plan can be left without an end date.
        /// </summary>
        public DateTime? EndDateUTC { get; set; }
        /// <summary>Days of the week it repeats on, e.g. "1,3,5" (Monday = 1).</summary>
        public string Weekdays { get; set; }
        public int MonthRepeatOnDay { get; set; }
        public int YearRepeatOnDayOfMonth { get; set; }
        public int YearRepeatOnMonth { get; set; }
        /// <summary>
        /// This defaults to 0, not to the -1 that WorkOrderMobile.Duration uses for "none set".
        /// </summary>
        public int Duration { get; set; }
    }

    public class TimeConsumptionMobile
    {
        public int WorkOrderMasterID { get; set; }
        public int TimeAccountMasterID { get; set; }
        public string TimeAccountName { get; set; }
        /// <summary>Minutes.</summary>
        public int Amount { get; set; }
        public string Description { get; set; }
    }

    public class TimeAccountMobile
    {
        public int MasterID { get; set; }
        public string Name { get; set; }
    }

    public class MobilePhoto
    {
        public byte[] Data { get; set; }
    }
}
