using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Calbedex.Shared.Geometry2D;
using Common.Caching.Synchronization;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Rooms.Caching;
using FM.Service;
using Xamarin.Forms;

namespace FM.Common.ViewModels
{
    /// <summary>
    /// A new ticket on a building, a map position, a floor-plan position or an asset, or a registered ticket to edit. Topic and
    /// description are required; sending queues the ticket in the outbox as a TicketAction (Save),
    /// so it reaches the server when there is a connection.
    /// </summary>
    public class EditTicketViewModel : ViewModelBase
    {
        TopicMobile topic;

        /// <summary>A ticket on a floor-plan position (or any ticket filled in by the caller).</summary>
        public EditTicketViewModel(TicketMobile ticket) : this(ticket, null, PlacementOf(ticket))
        {
        }

        /// <summary>A ticket on an asset (or another helpdesk object) of the building; only its topics are offered.</summary>
        public EditTicketViewModel(HelpdeskObjectInfo objectInfo, BuildingInfo building)
            : this(TicketOn(objectInfo, building), objectInfo, string.Join(", ", new[] { objectInfo.Name, building?.Name ?? objectInfo.BuildingName }.Where(s => !string.IsNullOrEmpty(s))))
        {
        }

        public EditTicketViewModel(BuildingInfo building) : this(OnBuilding(building), null, building.Name)
        {
        }

        /// <summary>A ticket on a GPS position of the map (latitude X, longitude Y), on the lot there if any.</summary>
        public EditTicketViewModel(Double2 position, Lot lot) : this(OnPosition(position, lot), null, string.Join(", ", new[] { lot?.Name, $"{position.X:0.00000}, {position.Y:0.00000}" }.Where(s => !string.IsNullOrEmpty(s))))
        {
        }

        EditTicketViewModel(TicketMobile ticket, HelpdeskObjectInfo objectInfo, string placement)
        {
            Ticket = ticket;
            Placement = placement;
            // A registered ticket is edited with the topic it has.
            PageTitle = L.T(ticket.MasterID > 0 ? "Edit ticket" : "New ticket");
            AvailableTopics = TopicCache.Instance?.GetTopics(objectInfo) ?? new List<TopicMobile>();
            topic = AvailableTopics.FirstOrDefault(t => t.MasterId == ticket.TopicMasterId);
            SendCommand = new Command(Send);
        }

        public TicketMobile Ticket { get; }

        /// <summary>Where the ticket is registered, as the page shows it.</summary>
        public string Placement { get; }

        public List<TopicMobile> AvailableTopics { get; }

        public ICommand SendCommand { get; }

        /// <summary>Raised once the ticket is queued.</summary>
        public event EventHandler SendHandler;

        /// <summary>Raised with the translated names of the required fields left empty; nothing is queued then.</summary>
        public event EventHandler<List<string>> MissingFieldsHandler;

        public TopicMobile Topic
        {
            get => topic;
            set
            {
                topic = value;
                Ticket.TopicMasterId = value?.MasterId ?? 0;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TopicName));
            }
        }

        public string TopicName => topic?.Name;

        public string Description
        {
            get => Ticket.Description;
            set
            {
                Ticket.Description = value;
                OnPropertyChanged();
            }
        }

        void Send()
        {
            var missing = new List<string>();
            if (Ticket.TopicMasterId <= 0)
                missing.Add(L.T("Topic"));
            if (string.IsNullOrWhiteSpace(Ticket.Description))
                missing.Add(L.T("Description"));
            if (missing.Count > 0)
            {
                MissingFieldsHandler?.Invoke(this, missing);
                return;
            }
            Outbox<TicketAction>.Instance.AddAction(new TicketAction(Ticket, TicketMobileAction.Save));
            Outbox<TicketAction>.Instance.Fire(immediate: false);
            SendHandler?.Invoke(this, EventArgs.Empty);
        }

        static TicketMobile OnBuilding(BuildingInfo building)
        {
            var ticket = RpcUtilities.GetEmptyTicket();
            ticket.RelatedBuildingMasterID = building.MasterID;
            return ticket;
        }

        static TicketMobile OnPosition(Double2 position, Lot lot)
        {
            var ticket = RpcUtilities.GetEmptyTicket();
            ticket.Latitude = position.X;
            ticket.Longitude = position.Y;
            ticket.RelatedLotMasterID = lot?.MasterID ?? 0;
            return ticket;
        }

        static TicketMobile TicketOn(HelpdeskObjectInfo objectInfo, BuildingInfo building)
        {
            var ticket = RpcUtilities.GetEmptyTicket();
            ticket.RelatedBuildingMasterID = building?.MasterID ?? objectInfo.BuildingMasterId;
            switch (objectInfo.ObjectType)
            {
                case CalbedexFmObjectTypeEnum.Building:
                    ticket.RelatedBuildingMasterID = objectInfo.MasterID;
                    break;
                case CalbedexFmObjectTypeEnum.RoomMasterRecord:
                    ticket.RelatedRoomMasterID = objectInfo.MasterID;
                    break;
                default:
                    ticket.RelatedBuildingPartMasterID = objectInfo.MasterID;
                    break;
            }
            return ticket;
        }

        /// <summary>The building and room of the ticket, by their names where the caches hold them.</summary>
        static string PlacementOf(TicketMobile ticket)
        {
            var building = ticket.RelatedBuildingMasterID > 0 ? BuildingCache.Instance?.GetBuilding(ticket.RelatedBuildingMasterID)?.Name : null;
            var room = ticket.RelatedRoomMasterID > 0 ? RoomReportCache.Instance?.GetRoom(ticket.RelatedRoomMasterID)?.Name : null;
            return string.Join(", ", new[] { room, building }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
