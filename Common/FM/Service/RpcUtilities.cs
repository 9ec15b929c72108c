/*
 * Creates starting objects for the edit pages and converts between the service's types.
 * GetNewAsset and the empty work order and ticket start out editable. ToWorkOrder turns a ticket
 * into a work order linked back to it. GetFormattedDescription builds the display text for an
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FM.Service
{
    /// <summary>New objects for the edit pages, and conversions between the service's types.</summary>
    public static class RpcUtilities
    {
        public static WorkOrderMobile GetEmptyWorkOrder()
        {
            // IsEditable is set so the edit page accepts input on a new work order.
            return new WorkOrderMobile { IsEditable = true };
        }

        public static TicketMobile GetEmptyTicket()
        {
            // A new ticket starts in the registered-new status.
            return new TicketMobile { IsEditable = true, HDStatus = HelpDeskStatusEnum.HDStatusRegisteredNew };
        }

        public static AssetMobile GetNewAsset()
        {
            // The lists are created here so editing code can add to them without null checks.
            return new AssetMobile
            {
                Action = AssetActionEnum.Save,
                DisciplineMasterIDs = new List<int>(),
                LayerData = new List<LayerDataMobile>(),
                Photos = new List<MobilePhoto>()
            };
        }

        /// <summary>A new work order for a ticket: same place and contacts, the ticket's text, and the ticket as its related helpdesk case.</summary>
        public static WorkOrderMobile ToWorkOrder(TicketMobile ticket)
        {
            var description = ticket.Description ?? "";
            // The name is the first line of the description, trimmed, which also drops a trailing
            // carriage return. For example, "Leaking tap\nSince Monday" gives the name "Leaking
            // tap". An empty description gives an empty name.
            var firstLine = description.Split('\n')[0].Trim();
            return new WorkOrderMobile
            {
                IsEditable = true,
                Name = firstLine.Length > 50 ? firstLine.Substring(0, 50) : firstLine,
                Description = description,
                RelatedBuildingMasterID = ticket.RelatedBuildingMasterID,
                RelatedRoomMasterID = ticket.RelatedRoomMasterID,
                RelatedBuildingPartMasterID = ticket.RelatedBuildingPartMasterID,
                DrawingMasterID = ticket.DrawingMasterID,
                FloorMasterID = ticket.FloorMasterID,
                MapX = ticket.MapX,
                MapY = ticket.MapY,
                RelatedHelpDeskMasterIDs = new List<int> { ticket.MasterID },
                ContactPersons = ticket.ContactPersons?.ToList() ?? new List<MobileContactPerson>()
            };
        }

        /// <summary>The object's name in bold, then the building and room it is in, one a line.</summary>
        public static FormattedString GetFormattedDescription(HelpdeskObjectInfo info)
        {
            var text = new FormattedString();
            // A null object gives an empty formatted string rather than throwing.
            if (info == null)
                return text;
            // When the object has no name, the enum name of its type is shown instead.
            text.Spans.Add(new Span { Text = string.IsNullOrEmpty(info.Name) ? info.ObjectType.ToString() : info.Name, FontAttributes = FontAttributes.Bold });
            // The building line is skipped for a building and the room line for a room, since the
            // bold name already is that place.
            if (!string.IsNullOrEmpty(info.BuildingName) && info.ObjectType != CalbedexFmObjectTypeEnum.Building)
                text.Spans.Add(new Span { Text = "\n" + info.BuildingName });
            if (!string.IsNullOrEmpty(info.RoomName) && info.ObjectType != CalbedexFmObjectTypeEnum.RoomMasterRecord)
                text.Spans.Add(new Span { Text = "\n" + info.RoomName });
            return text;
        }
    }
}
