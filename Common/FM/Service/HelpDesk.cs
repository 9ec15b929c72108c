using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>A new helpdesk registration (a ticket as the app reports it).</summary>
    public class HelpDeskMobile
    {
        public string GUID { get; set; }
        public WorkOrderActionEnum Action { get; set; }
        public HelpDeskStatusEnum HDStatus { get; set; }
        public int TopicMasterId { get; set; }
        public string Description { get; set; }
        public string PlacementDescription { get; set; }
        public int RelatedBuildingMasterID { get; set; }
        public int RelatedRoomMasterID { get; set; }
        public int RelatedBuildingPartMasterID { get; set; }
        public List<MobilePhoto> Photos { get; set; } = new List<MobilePhoto>();
    }

    /// <summary>A ticket (a registered helpdesk case) as the app reads and sends it.</summary>
    public class TicketMobile
    {
        public int MasterID { get; set; }
        public string Description { get; set; }
        public HelpDeskStatusEnum HDStatus { get; set; }
        public WorkOrderActionEnum Action { get; set; }
        public bool IsEditable { get; set; }
        public int TopicMasterId { get; set; }
        public string ReporterName { get; set; }
        public string ReporterEmail { get; set; }
        public List<MobileContactPerson> ContactPersons { get; set; } = new List<MobileContactPerson>();
        public int RelatedBuildingMasterID { get; set; }
        public int RelatedRoomMasterID { get; set; }
        public int RelatedBuildingPartMasterID { get; set; }
        public int DrawingMasterID { get; set; }
        public int FloorMasterID { get; set; }
        public double MapX { get; set; } = double.NaN;
        public double MapY { get; set; } = double.NaN;
        public int RelatedLotMasterID { get; set; }
        /// <summary>The GPS position of a ticket registered on the map; none for others.</summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string InternalRejectionText { get; set; }
        public string MessageToReporter { get; set; }
    }

    public class TopicMobile
    {
        public int MasterId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>An object a helpdesk case can be registered on (a building, room or asset), with the topics it allows.</summary>
    public class HelpdeskObjectInfo
    {
        public int MasterID { get; set; }
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public string Name { get; set; }
        public int BuildingMasterId { get; set; }
        public string BuildingName { get; set; }
        public string RoomName { get; set; }
        public List<int> AvailableTopicMasterIds { get; set; } = new List<int>();
    }

    public class QrScanResult
    {
        public HelpdeskObjectInfo HelpdeskObject { get; set; }
        public List<QrActionEnum> Actions { get; set; } = new List<QrActionEnum>();
    }
}
