/*
 * Shows a building report held by the shared BuildingReportCache. The constructor points the cache
 * at the building's master ID and subscribes to outbox and cache events. LoadReport and Refresh
 * start Cache.Update, and CacheChanged hands the report on through DispatchReportReady. Outbox
 * changes recompute HasOutboxItem and refetch when this building's queued work is gone.
 * DisposeViewModel detaches the handlers, and without it later cache or outbox events would still
 * reach this instance.
 */
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Utilities;
using Common.ViewModels;
using FM.Assets.Caching;
using FM.Common;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Common.Helpers;
using FMApp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Image = FMApp.Models.FMImage;

namespace FMApp.Common.ViewModels
{
    public class BuildingReportViewModel : FMReportViewModelBase
    {
        public override bool ShowEdit => UserCache.Instance.Settings.AllowEditBuildingParts;
        public override string[] Actions
        {
            get
            {
                if (Building == null)
                {
                    return new string[0];
                }

                var actions = new List<BuildingActionEnum>();
                
                return BuildingUtilities.GetSortedList(actions);
            }
        }
        /// <summary>
        /// Read from UserCache on each access, as is Building below.
        /// </summary>
        private BuildingReportCache Cache => UserCache.Instance.BuildingReportCache;
        public Building Building => Cache.Building;

        /// <summary>
        /// Kept locally to compare against the MasterID of outbox action data.
        /// </summary>
        private int masterID;
        public BuildingReportViewModel(int masterId, string title)
        {
            masterID = masterId;
            // Set before any Update call, so the first load targets this building.
            Cache.MasterID = masterId;
            PageTitle = L.T("Building information");
            Outbox<BuildingAction>.Instance.Changed += Outbox_Changed;
            Cache.CacheChanged += Cache_CacheChanged;
            Cache.Failed += Cache_Failed;
            UpdateOutboxStatus();
        }

        public override void DisposeViewModel()
        {
            Outbox<BuildingAction>.Instance.Changed -= Outbox_Changed;
            Cache.CacheChanged -= Cache_CacheChanged;
            Cache.Failed -= Cache_Failed;
            Outbox<WorkOrderAction>.Instance.Sent -= RefreshBuildingForWorkOrder;
        }

        public event EventHandler BuildingDeleted, BuildingEdited;

        protected override void LoadReport(bool loadFromCache = false)
        {
            Refresh(loadFromCache);
        }
        private void Outbox_Changed(object sender, BuildingAction e)
        {
            UpdateOutboxStatus();
            // Refetches only when no queued action for the loaded building remains and the changed
            // action belongs to this master ID. For example, once no action for master ID 12 is
            // left in the outbox, Update(false) runs.
            if (!HasOutboxItem && e.Data.MasterID == masterID)
            {
                Cache.Update(false);
            }
        }

        private void Refresh(bool loadFromCache = false)
        {
            Cache.Update(loadFromCache);
            // Set after the update starts and cleared in Cache_CacheChanged.
            IsPullingToRefresh = true;
            UpdateBusy();
        }

        private void Cache_Failed(object sender, EventArgs e)
        {
            UpdateBusy();
        }

        private void Cache_CacheChanged(object sender, object e)
        {
            IsPullingToRefresh = false;
            IsBusy = false;
            UpdateBusy();
            DispatchReportReady(Cache.Report);
        }

        public override void LineTapped(FMReportLine line)
        {
            switch (line.LineType)
            {
                case ReportLineTypeEnum.Link:
                    if (!string.IsNullOrWhiteSpace(line.LinkValue))
                    {
                        if (!line.LinkValue.StartsWith("http"))
                        {
                            line.LinkValue = "http://" + line.LinkValue;
                        }
                        if (Uri.TryCreate(line.LinkValue, UriKind.Absolute, out var uri))
                        {
                            Device.OpenUri(uri);
                        }
                    }
                    break;
            }
        }

        protected override void UpdateBusy()
        {
            // NoData is set from the cached report before UpdateNoData runs.
            NoData = Cache.Report == null;
            UpdateNoData(Cache, noDataText: "No report");
            UpdateView();
            UpdateOutboxStatus();
        }

        public override void GetPDFReportURL(bool isInternal, Action<string> completed, Action<string> failed)
        {
        }

        private void UpdateView()
        {
            // The reply button needs at least one action and no pending outbox item.
            ShowReplyButton = Actions.Any() && !HasOutboxItem;
        }

        private void UpdateOutboxStatus()
        {
            if (Building == null)
            {
                HasOutboxItem = false;
            }
            else
            {
                HasOutboxItem = Outbox<BuildingAction>.Instance.ContainsAction(Building.MasterID);
            }
            UpdateView();
        }

        public override async Task PerformAction(Page parentPage, string actionString)
        {
            var actionEnum = BuildingUtilities.DisplayNameToAction(actionString);
        }

        private void RefreshBuildingForWorkOrder(object sender, WorkOrderAction e)
        {
            // The handler removes itself, so each subscription triggers one refresh.
            Outbox<WorkOrderAction>.Instance.Sent -= RefreshBuildingForWorkOrder;
            Refresh(false);
        }
    }
}
