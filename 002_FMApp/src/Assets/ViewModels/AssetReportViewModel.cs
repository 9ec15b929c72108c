/*
 * Drives the detail report for one asset. It takes a per-asset report cache from UserCache and
 * listens to that cache and to the asset outbox, turning their events into busy, no-data, title
 * and toolbar updates. Refresh asks the cache to update, and Cache_CacheChanged later clears the
 * busy flags and dispatches the cached report. Actions builds the list of actions the user may run
 * from the asset's classification, the settings and the asset's flags, and PerformAction opens the
 * page for the chosen action. Handlers attached in the constructor are removed in
 * DisposeViewModel, while the work order outbox handler is attached only when a work order page is
 * opened.
 */
using System;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using Calbedex.Shared.Geometry2D;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Common.Views;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Assets.Utilities;
using FMApp.Assets.Views;
using FMApp.Common.ViewModels;
using FMApp.Models;
using FMApp.PreventiveMaintenance.Views;
using Common.Caching.Synchronization;
using Common.Controls;
using Common.Extensions;
using Common.Utilities;
using Common.ViewModels;
using FMApp.PreventiveMaintenance.ViewModels;
using Newtonsoft.Json;
using Xamarin.Forms;
using FM.Common.ViewModels;

namespace FMApp.Assets.ViewModels
{
    public class AssetReportViewModel : FMReportViewModelBase
    {
        /// <summary>
        /// Id passed to the constructor; Outbox_Changed compares the changed outbox item against it
        /// to decide whether this report reloads.
        /// </summary>
        private int masterID;

        /// <summary>
        /// Per-asset cache from UserCache.GetAssetReportCache; it supplies Asset and Report and
        /// raises CacheChanged and Failed, which this view model subscribes to.
        /// </summary>
        public AssetReportCache Cache;

        // hierarchy configuration
        private AssetHierarchyCache HierarchyCache => UserCache.Instance.AssetHierarchyCache;

        /// <summary>
        /// Null until the cache holds an asset; Actions, ShowEdit and UpdateOutboxStatus check for
        /// null before they use it.
        /// </summary>
        public AssetMobile Asset => Cache.Asset;

        // gives access to the Edit asset button
        public override bool ShowEdit =>
            Asset != null
            && UserCache.Instance.Settings.AllowEditBuildingParts
            && CanEditCurrentClassification();

        /// <summary>
        /// Display names of the actions offered for the asset, sorted by
        /// AssetUtilities.GetSortedList, and empty when no asset is loaded; UpdateView also reads
        /// it to decide whether the reply button shows.
        /// </summary>
        public override string[] Actions
        {
            get
            {
                if (Asset == null)
                {
                    return new string[0];
                }

                // Each check below appends at most one distinct action, so the list has no
                // duplicates before sorting.
                var actionsList = new System.Collections.Generic.List<AssetMobileAction>();

                // Add energy measurement
                if (Asset.ClassificationMasterID > 0 && HierarchyCache.Classifications != null && CanEditCurrentClassification())
                {
                    // Energy measurement needs a classification that is in the hierarchy cache, is
                    // marked as a meter and is allowed by settings, so an asset with
                    // ClassificationMasterID 0 never gets this action.
                    var classification = HierarchyCache.Classifications.FirstOrDefault(x => x.MasterID == Asset.ClassificationMasterID);

                    if (classification != null && classification.IsMeter && UserCache.Instance.Settings.AllowAddReading)
                    {
                        actionsList.Add(AssetMobileAction.AddEnergyMeasurement);
                    }
                }


                // Add new work order
                if (UserCache.Instance.Settings.HasPreventiveMaintenanceAccess && UserCache.Instance.Settings.AllowEditPreventiveMaintenance &&
                    !UserCache.Instance.Settings.IsExternal)
                    actionsList.Add(AssetMobileAction.AddPreventiveMaintenance);

                // Add new ticket

                if (UserCache.Instance.Settings.HasPreventiveMaintenanceAccess || UserCache.Instance.Settings.HasHelpdeskAccess)
                {
                    // A user with only helpdesk access but edit rights for preventive maintenance
                    // still passes both checks; the asset must also have a helpdesk object that
                    // lists at least one topic.
                    if (UserCache.Instance.Settings.AllowEditPreventiveMaintenance || UserCache.Instance.Settings.AllowEditHelpDesk)
                    {
                        if (Asset.HelpdeskObject != null &&
                            Asset.HelpdeskObject.AvailableTopicMasterIds.Any())
                            actionsList.Add(AssetMobileAction.AddHelpTicket);
                    }
                }

                // See past tasks
                if (Asset.HasCompletedTasks)
                    actionsList.Add(AssetMobileAction.ViewAssetHistory);

                // See upcoming tasks
                if (Asset.HasUpcomingTasks)
                    actionsList.Add(AssetMobileAction.ViewAssetUpcoming);

                // Open service agreements
                if (Asset.HasServiceAgreements)
                    actionsList.Add(AssetMobileAction.ViewAssetServiceAgreements);

                // Open recurring work orders
                if (Asset.HasRecurringWorkOrders)
                    actionsList.Add(AssetMobileAction.ViewRecurringWorkOrders);

                // The final order comes from AssetUtilities.GetSortedList, not from the order of
                // the checks above.
                return AssetUtilities.GetSortedList(actionsList);
            }
        }
        /// <summary>
        /// True for an unclassified asset (ClassificationMasterID 0); otherwise true only if the
        /// hierarchy cache lists the classification, so classification 12 missing from the cache
        /// blocks both editing and energy measurement.
        /// </summary>
        private bool CanEditCurrentClassification()
        {
            if (Asset.ClassificationMasterID == 0)
                return true;
            return HierarchyCache.Classifications != null && HierarchyCache.Classifications.Count(c => c.MasterID == Asset.ClassificationMasterID) > 0;
        }

        public AssetReportViewModel(int masterId, string title)
        {
            // The cache is fetched before any handler is attached, and UpdateOutboxStatus runs
            // last so that HasOutboxItem and the view reflect an asset that may already be cached.
            Cache = UserCache.Instance.GetAssetReportCache(masterId);
            masterID = masterId;

            PageTitle = title;

            // These three subscriptions are removed in DisposeViewModel; until then the shared
            // outbox and the cache hold references to this view model and keep calling it.
            Outbox<AssetAction>.Instance.Changed += Outbox_Changed;
            Cache.CacheChanged += Cache_CacheChanged;
            Cache.Failed += Report_Failed;

            UpdateOutboxStatus();
        }

        public override void DisposeViewModel()
        {
            Outbox<AssetAction>.Instance.Changed -= Outbox_Changed;
            Cache.CacheChanged -= Cache_CacheChanged;
            Cache.Failed -= Report_Failed;

            // Also detaches the work order handler in case PerformAction attached it and
            // RefreshAssetForWorkOrder has not yet removed it.
            Outbox<WorkOrderAction>.Instance.Sent -= RefreshAssetForWorkOrder;
        }

        protected override void LoadReport(bool loadFromCache = false)
        {
            Refresh(loadFromCache);
        }

        /// <summary>
        /// Runs on any change in the asset outbox, but it reloads (loadFromCache false) only when
        /// the changed item is this asset and no queued action for this asset remains, so the
        /// report does not reload while an edit is still queued.
        /// </summary>
        private void Outbox_Changed(object sender, AssetAction e)
        {
            UpdateOutboxStatus();

            if (!HasOutboxItem && e.Data.MasterID == masterID)
            {
                Cache.Update(false, true);
            }
        }

        /// <summary>
        /// Starts a cache update and marks the page as refreshing; Cache_CacheChanged clears the
        /// flags again, while on failure Report_Failed only re-evaluates the busy state.
        /// </summary>
        private void Refresh(bool loadFromCache = false)
        {
            Cache.Update(loadFromCache, true);
            IsPullingToRefresh = true;
            UpdateBusy();
        }

        private void Report_Failed(object sender, EventArgs e)
        {
            UpdateBusy();
        }

        /// <summary>
        /// Completion path of each Refresh: it clears both busy flags before UpdateBusy so the view
        /// leaves its loading state, then hands the cached report to the page through
        /// DispatchReportReady.
        /// </summary>
        private void Cache_CacheChanged(object sender, object e)
        {
            IsPullingToRefresh = false;
            IsBusy = false;
            UpdateBusy();

            DispatchReportReady(Cache.Report);
        }

        /// <summary>
        /// Measurement lines open the add-measurement page, first asking for confirmation when the
        /// meter is inactive, and declining changes nothing; every other line type goes to the base
        /// class.
        /// </summary>
        public override async void LineTapped(FMReportLine input)
        {
            switch (input.LineType)
            {
                case ReportLineTypeEnum.Measurement:
                    if (!Asset.Meter.IsActive)
                    {
                        if (await Navigation.DisplayAlert(T("Replaced meter"),
                            T(
                                "This meter has been replaced. If you are using a QR code, it is recommended to replace it as well. Do you wish to add a measurement to the currently active meter?"),
                            T("Yes"), T("No")))
                        {
                            var addMeasurementPage = new AddEnergyMeasurement(Asset, true);
                            addMeasurementPage.AddMeasurementSent += MeasurementAdded;
                            await Navigation.PushModalAsync(new ExtendedNavigationPage(addMeasurementPage));
                        }
                    }
                    else
                    {
                        var addMeasurementPage = new AddEnergyMeasurement(Asset, true);
                        addMeasurementPage.AddMeasurementSent += MeasurementAdded;
                        await Navigation.PushModalAsync(new ExtendedNavigationPage(addMeasurementPage));
                    }
                    break;
                default:
                    base.LineTapped(input);
                    break;
            }
        }

        /// <summary>
        /// Detaches itself from the measurement page that raised the event, so that page stops
        /// calling it, then reloads the report.
        /// </summary>
        public void MeasurementAdded(object sender, object e)
        {
            (sender as AddEnergyMeasurement).AddMeasurementSent -= MeasurementAdded;
            Refresh();
        }

        /// <summary>
        /// NoData follows whether a report is cached; the no-data state, reply button, toolbar,
        /// title and outbox flag are then refreshed from it.
        /// </summary>
        protected override void UpdateBusy()
        {
            // no report cached yet
            NoData = Cache.Report == null;

            UpdateNoData(Cache, false, "No report", "", true);
            UpdateView();
            UpdateOutboxStatus();
        }

        private void UpdateView()
        {
            // The reply button shows only when at least one action is available and no queued
            // action for this asset is waiting.
            ShowReplyButton = Actions.Any() && !HasOutboxItem;

            // Refresh toolbar
            RefreshToolbar?.Invoke(this, null);

            // The title passed to the constructor stays until the cached asset has a name that is
            // not blank.
            if (!string.IsNullOrWhiteSpace(Cache.Asset?.Name))
                PageTitle = Cache.Asset.Name;
        }

        private void UpdateOutboxStatus()
        {
            if (Asset == null)
            {
                HasOutboxItem = false;
            }
            else
            {
                // Asks the shared asset outbox whether an action for this asset's MasterID is
                // queued.
                HasOutboxItem = Outbox<AssetAction>.Instance.ContainsAction(Asset.MasterID);
            }

            UpdateView();
        }

        public event EventHandler RefreshToolbar;

        public event EventHandler AssetDeleted;

        public event EventHandler<FMReportLine> LineTappedHandler;

        /// <summary>
        /// Maps the tapped display name back to an action and opens the matching page on
        /// parentPage; a name that maps to none of the handled actions does nothing.
        /// </summary>
        public override async Task PerformAction(Page parentPage, string actionString)
        {
            var action = actionString.DisplayNameToAction();

            switch (action)
            {
                case AssetMobileAction.Edit:
                    {
                        // The edit page gets the asset and the cached report, and its
                        // DeleteCompleted event is routed to AssetDeleted through
                        // AssetDeleteCompleted.
                        var page = new AddAssetPage(Asset, Cache.Report);
                        page.DeleteCompleted += AssetDeleteCompleted;
                        await parentPage.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page));
                    }
                    break;
                case AssetMobileAction.AddEnergyMeasurement:
                    if (!Asset.Meter.IsActive)
                    {
                        if (await parentPage.DisplayAlert(T("Replaced meter"), T("This meter has been replaced. If you are using a QR code, it is recommended to replace it as well. Do you wish to add a measurement to the currently active meter?"), T("Yes"), T("No")))
                        {
                            var addMeasurementPage = new AddEnergyMeasurement(Asset, true);
                            addMeasurementPage.AddMeasurementSent += MeasurementAdded;
                            await parentPage.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(addMeasurementPage));
                        }
                    }
                    else
                    {
                        var addMeasurementPage = new AddEnergyMeasurement(Asset, true);
                        addMeasurementPage.AddMeasurementSent += MeasurementAdded;
                        await parentPage.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(addMeasurementPage));
                    }
                    break;
                case AssetMobileAction.AddPreventiveMaintenance:
                    {
                        // Create new empty work order and and set the asset to the work order
                        var viewModel = new EditWorkOrderViewModel(RpcUtilities.GetEmptyWorkOrder(),
                            WorkOrderMobileAction.Add);
                        // The new work order's placement points at this asset, its building and
                        // its room, and a null building name becomes an empty string.
                        viewModel.SetPlacement(new PlacementResponse
                        {
                            BuildingMasterID = Asset.RelatedBuildingMasterID,
                            BuildingName = Asset.BuildingName ?? "",
                            BuildingPartMasterID = Asset.MasterID,
                            BuildingPartName = Asset.Name,
                            RoomMasterID = Asset.RelatedRoomMasterID,
                            RoomName = Asset.RoomName,
                        });
                        // Lot and map position are copied only when the asset has a latitude, so a
                        // NaN latitude leaves both unset.
                        if (!double.IsNaN(Asset.Latitude))
                        {
                            viewModel.WorkOrder.RelatedLotMasterID = Asset.RelatedLotMasterID;
                            viewModel.MapPosition = new Double2(Asset.Latitude, Asset.Longitude);
                        }

                        // Attached before the page opens so that the next work order sent reloads
                        // this report; RefreshAssetForWorkOrder then detaches it.
                        Outbox<WorkOrderAction>.Instance.Sent += RefreshAssetForWorkOrder;

                        await parentPage.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new EditWorkOrderPage(viewModel)));
                    }
                    break;

                case AssetMobileAction.AddHelpTicket:
                    {

                        // The ticket page gets the asset's helpdesk object and its building from
                        // BuildingCache; Actions offers this action only when that object lists
                        // topics.
                        var building = BuildingCache.Instance.GetBuilding(Asset.RelatedBuildingMasterID);

                        await parentPage.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new EditTicketPage(new EditTicketViewModel(Asset.HelpdeskObject, building))));
                    }
                    break;

                // The four list actions push the same related-objects page onto the stack and
                // differ only in the list type.
                case AssetMobileAction.ViewAssetHistory:
                    await parentPage.Navigation.PushAsyncFixed(
                        new AssetRelatedObjectsListPage(Asset, AssetRelatedObjectsListType.History));
                    break;

                case AssetMobileAction.ViewAssetUpcoming:
                    await parentPage.Navigation.PushAsyncFixed(
                        new AssetRelatedObjectsListPage(Asset, AssetRelatedObjectsListType.Upcoming));
                    break;

                case AssetMobileAction.ViewRecurringWorkOrders:
                    await parentPage.Navigation.PushAsyncFixed(
                        new AssetRelatedObjectsListPage(Asset, AssetRelatedObjectsListType.Recurring));
                    break;

                case AssetMobileAction.ViewAssetServiceAgreements:
                    await parentPage.Navigation.PushAsyncFixed(
                        new AssetRelatedObjectsListPage(Asset, AssetRelatedObjectsListType.ServiceAgreements));
                    break;
            }
        }

        /// <summary>
        /// One-shot handler that removes itself on the first work order sent, whichever work order
        /// it is, and then reloads the report.
        /// </summary>
        private void RefreshAssetForWorkOrder(object sender, WorkOrderAction e)
        {
            Outbox<WorkOrderAction>.Instance.Sent -= RefreshAssetForWorkOrder;
            Refresh();
        }

        /// <summary>
        /// Unhooks itself from the edit page, then raises AssetDeleted for whoever hosts this
        /// report.
        /// </summary>
        private void AssetDeleteCompleted(object sender, EventArgs e)
        {
            (sender as AddAssetPage).DeleteCompleted -= AssetDeleteCompleted;

            // back out of detail page
            AssetDeleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// PDF reports are not offered for assets, and this always throws NotSupportedException.
        /// </summary>
        public override void GetPDFReportURL(bool isInternal, Action<string> completed, Action<string> failed)
        {
            throw new NotSupportedException();
        }
    }
}
