using System.Collections.Generic;

namespace FM.Service
{
    /// <summary>A report page as the server lays it out: headers with two columns of lines, a placement, and dated entries.</summary>
    public class ViewReport
    {
        public string IdentificationField { get; set; }
        public string TitleField { get; set; }
        public List<ViewReportHeader> Headers { get; set; } = new List<ViewReportHeader>();
        public ViewReportPlacement Placement { get; set; }
        public List<ViewReportBodyPart> BodyParts { get; set; } = new List<ViewReportBodyPart>();
    }

    public class ViewReportHeader
    {
        public string Title { get; set; }
        public List<ViewReportLine> ReportColumnA { get; set; } = new List<ViewReportLine>();
        public List<ViewReportLine> ReportColumnB { get; set; } = new List<ViewReportLine>();
    }

    public class ViewReportLine
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public ReportLineTypeEnum LineType { get; set; }
        public bool IsLink { get; set; }
        public string LinkValue { get; set; }
        public List<int> MasterIds { get; set; }
    }

    /// <summary>One dated entry of a report (a comment, a status change) with its attachments.</summary>
    public class ViewReportBodyPart
    {
        public string EntryTitle { get; set; }
        public string EntryDateString { get; set; }
        public List<ViewReportLine> ReportLines { get; set; } = new List<ViewReportLine>();
        public List<ViewCommentAttachmentBase> Attachments { get; set; } = new List<ViewCommentAttachmentBase>();
    }

    public class ViewCommentAttachmentBase
    {
        public string RemoteFileName { get; set; }
        public string RemoteFileUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public string FileExtension { get; set; }
    }

    /// <summary>Where the reported object was placed: on a drawing (2D) and, with a 3D image, in the model.</summary>
    public class ViewReportPlacement
    {
        public bool HasAccess { get; set; }
        public int BuildingMasterID { get; set; }
        public int FloorMasterID { get; set; }
        public int DrawingMasterID { get; set; }
        public int ElementID { get; set; }
        public double MapPositionX { get; set; }
        public double MapPositionY { get; set; }
        public string Image2DNearUrl { get; set; }
        public string Image2DFarUrl { get; set; }
        public string Image3DUrl { get; set; }
        public double WorldPositionX { get; set; }
        public double WorldPositionY { get; set; }
        public double WorldPositionZ { get; set; }
        public double ClickDirectionX { get; set; }
        public double ClickDirectionY { get; set; }
        public double ClickDirectionZ { get; set; }
        public double CameraDirectionX { get; set; }
        public double CameraDirectionY { get; set; }
        public double CameraDirectionZ { get; set; }
        public double YFov { get; set; }
    }

    /// <summary>Everything of one folder the app keeps for offline use: each item's report and data, and the photo URLs they show.</summary>
    public class ResponseOfflinePMFolder
    {
        public List<OfflinePMReport> Reports { get; set; } = new List<OfflinePMReport>();
        public List<string> Photos { get; set; } = new List<string>();
    }

    public class OfflinePMReport
    {
        public int MasterID { get; set; }
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public ViewReport Report { get; set; }
        public WorkOrderMobile WorkOrderMobile { get; set; }
        public TicketMobile TicketMobile { get; set; }
    }
}
