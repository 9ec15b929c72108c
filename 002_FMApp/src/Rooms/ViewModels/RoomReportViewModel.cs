/*
 * Supplies a room report from the shared RoomReportCache singleton and keeps it current. The
 * constructor points the cache at one room and subscribes to its change and failure events and to
 * the room outbox; DisposeViewModel removes those subscriptions. Refreshes go through
 * Cache.Update. Every result ends in UpdateBusy, which sets the no-data state, the outbox flag and
 * the reply button. A changed cache also hands Cache.Report to DispatchReportReady.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Controls;
using Common.Extensions;
using Common.Models;
using Common.Utilities;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Rooms.Caching;
using FM.Service;
using FMApp.Common.Helpers;
using FMApp.Common.ViewModels;
using FMApp.Models;
using Xamarin.Forms;

namespace FMApp.Rooms.ViewModels
{
    public class RoomReportViewModel : FMReportViewModelBase
    {
        public event EventHandler RoomDeleted;

        public event EventHandler RoomEdited;

        /// <summary>
        /// A singleton shared by every room report, so setting its MasterID changes which room it
        /// loads for all of them.
        /// </summary>
        RoomReportCache Cache => RoomReportCache.Instance;
        public RoomMobile Room => Cache.Room;

        /// <summary>
        /// Always empty, so UpdateView never shows the reply button.
        /// </summary>
        public override string[] Actions => new string[0];
        /// <summary>
        /// External users get no edit button.
        /// </summary>
        public override bool ShowEdit => !UserCache.Instance.Settings.IsExternal;

        public RoomReportViewModel(int masterId, string title)
        {
            MasterID = masterId;
            Cache.MasterID = masterId;
            PageTitle = L.T("Room information");
            Outbox<RoomAction>.Instance.Changed += Outbox_Changed;
            Cache.CacheChanged += Cache_CacheChanged;
            Cache.Failed += Cache_Failed;
            // Computes the outbox flag once up front, before any cache update arrives.
            UpdateOutboxStatus();
        }

        public override void DisposeViewModel()
        {
            Outbox<RoomAction>.Instance.Changed -= Outbox_Changed;
            Cache.CacheChanged -= Cache_CacheChanged;
            Cache.Failed -= Cache_Failed;
            // Detaching from the singletons stops them from calling into, and holding on to, a
            // disposed view model.
            Outbox<WorkOrderAction>.Instance.Sent -= RefreshRoomForWorkOrder;
        }

        protected override void LoadReport(bool loadFromCache = false)
        {
            Refresh(loadFromCache);
        }

        void Outbox_Changed(object sender, RoomAction e)
        {
            UpdateOutboxStatus();
            // Reloads without the cache only when no action for this room is still queued and the
            // changed action concerns this room.
            if (!HasOutboxItem && e.Data.MasterID == MasterID)
            {
                Cache.Update(false, true);
            }
        }

        void Refresh(bool loadFromCache = false)
        {
            // The pull-to-refresh flag is set after the update starts; Cache_CacheChanged clears
            // it.
            Cache.Update(loadFromCache, true);
            IsPullingToRefresh = true;
            UpdateBusy();
        }

        void Cache_Failed(object sender, EventArgs e)
        {
            UpdateBusy();
        }

        void Cache_CacheChanged(object sender, object e)
        {
            IsPullingToRefresh = false;
            // The busy flags are cleared before UpdateBusy recomputes the rest of the view state.
            IsBusy = false;
            UpdateBusy();
            this.DispatchReportReady(Cache.Report);
        }

        public override void LineTapped(FMReportLine line)
        {
            switch(line.LineType)
            {
                case ReportLineTypeEnum.URL_Lookup:
                    if (!String.IsNullOrWhiteSpace(line.LinkValue))
                    {
                        if (!line.LinkValue.StartsWith("http")) { line.LinkValue = "http://" + line.LinkValue; }
                        // A string that is still not a valid absolute URI opens nothing.
                        if (Uri.TryCreate(line.LinkValue, UriKind.Absolute, out var uri)) { Device.OpenUri(uri); }
                    }
                    break;
                default:
                    break;
            }
        }

        protected override void UpdateBusy()
        {
            // NoData reflects only whether the cache holds a report, and it is set before the base
            // class's UpdateNoData receives the cache.
            NoData = (Cache.Report == null);

            base.UpdateNoData(Cache);

            UpdateView();
            UpdateOutboxStatus();
        }
        
        void UpdateView()
        {
            ShowReplyButton = Actions.Any() && !HasOutboxItem;
        }

        void UpdateOutboxStatus()
        {
            // With no room loaded there is nothing to match in the outbox, so the flag is false.
            if (Room == null)
            {
                HasOutboxItem = false;
            }
            else
            {
                HasOutboxItem = Outbox<RoomAction>.Instance.ContainsAction(Room.MasterID);
            }
            UpdateView();
        }

        public override async Task PerformAction(Page parentPage, string actionString)
        {
            var roomAction = RoomUtilities.DisplayNameToAction(actionString);
        }

        void EditRoomSent(object sender, EventArgs e)
        {
            RoomEdited?.Invoke(this, null);
        }

        void RefreshRoomForWorkOrder(object sender, WorkOrderAction e)
        {
            // Unsubscribes itself first, so one subscription triggers exactly one refresh.
            Outbox<WorkOrderAction>.Instance.Sent -= RefreshRoomForWorkOrder;
            Refresh();
        }

        public override void GetPDFReportURL(bool isInternal, Action<string> completed, Action<string> failed)
        {
            throw new NotImplementedException();
        }
    }
}
