/*
 * Holds a room and the ids of the layer fields to edit. SendCommand checks the room's layer data
 * against those fields before queuing it. If fields are missing, MissingFieldsHandler is raised
 * with their names and nothing is queued. On success a RoomAction is added to the outbox, the
 * outbox is fired without asking for immediate sending, and SendHandler is raised.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Common.Caching.Synchronization;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.Rooms.Caching;
using FM.Service;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// Edits a room's layer fields. Save checks the required fields and queues the room in the
    /// outbox; SendHandler then closes the page, MissingFieldsHandler names what is missing.
    /// </summary>
    public class EditRoomViewModel : ViewModelBase
    {
        public event EventHandler SendHandler;
        public event EventHandler<List<string>> MissingFieldsHandler;
        public ICommand SendCommand { get; }
        public int RoomMasterID { get; }

        RoomMobile room;
        public RoomMobile Room
        {
            get => room;
            set
            {
                room = value;
                OnPropertyChanged();
            }
        }

        public List<int> LayerfieldMasterIds { get; set; }

        /// <summary>
        /// Looked up again on every read, so it always reflects the current LayerfieldMasterIds.
        /// </summary>
        public List<LayerFieldMobile> LayerFields => LayerFieldCache.Instance.GetLayerFields(CalbedexFmObjectTypeEnum.Space, LayerfieldMasterIds);

        public EditRoomViewModel(int roomMasterID)
        {
            RoomMasterID = roomMasterID;
            PageTitle = L.T("Edit room");
            SendCommand = new Command(Send);
        }

        void Send()
        {
            // Room is assigned from outside, not by the constructor; until it is set, a send does
            // nothing.
            if (Room == null)
                return;
            var missing = LayerFieldValidation.MissingFields(LayerFields, Room.LayerData);
            if (missing.Count > 0)
            {
                MissingFieldsHandler?.Invoke(this, missing);
                return;
            }
            // The action is queued before the outbox is fired so the fire has it to send, and
            // SendHandler is raised only after both steps.
            Outbox<RoomAction>.Instance.AddAction(new RoomAction(Room));
            Outbox<RoomAction>.Instance.Fire(immediate: false);
            SendHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
