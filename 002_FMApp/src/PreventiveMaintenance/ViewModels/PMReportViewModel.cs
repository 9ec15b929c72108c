/*
 * Drives the report page for one preventive-maintenance work order or help-desk ticket, whose data
 * lives in the PMReportCache reached through UserCache. The constructors write the master ID and
 * object type into that cache and subscribe to the work-order and ticket outboxes and to the
 * cache's change and failure events. Refresh asks the cache to update, and Cache_CacheChanged then
 * pushes the loaded report, title and toolbar state to the view. Actions lists what the user may
 * do, based on the loaded object's status and the user's settings, and PerformAction carries out
 * the chosen entry by queuing an outbox action, opening an edit page, scanning a QR code to check
 * in or out with a running timer, or downloading a PDF. DisposeViewModel must be called when the
 * page closes, because the outboxes and the cache keep the subscribed handlers.
 */
using Common.Caching.Synchronization;
using Common.Controls;
using Common.DependencyServices;
using Common.Extensions;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using Common.Views;
using FM.Common.Caching;
using FM.Common.Models;
using FM.Common.Views;
using FM.PreventiveMaintenance.Caching;
using FM.PreventiveMaintenance.Utilities;
using FM.Service;
using FMApp.Common.ViewModels;
using FMApp.Models;
using FMApp.PreventiveMaintenance.Views;
using Newtonsoft.Json;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FMApp.PreventiveMaintenance.ViewModels {
    public class PMReportViewModel : FMReportViewModelBase {
        /// <summary>
        /// Read through UserCache.Instance on every access; the constructors write MasterID and
        /// ObjectType into this cache, so it must match this page before Refresh runs.
        /// </summary>
        private PMReportCache Cache => UserCache.Instance.PMReportCache;
        /// <summary>
        /// Edit is offered only when a full ticket or work order has loaded, the user may edit
        /// preventive maintenance, the reply button is visible and the user is not external;
        /// ShowReplyButton itself depends on editability, available actions and pending outbox
        /// items.
        /// </summary>
        public override bool ShowEdit => (Ticket != null || WorkOrder != null) && UserCache.Instance.Settings.AllowEditPreventiveMaintenance && ShowReplyButton && !UserCache.Instance.Settings.IsExternal;
        /// <summary>
        /// This hides base.WorkOrder: base.WorkOrder is the compact item that decides the object
        /// type, while this property is the full work order from the cache and stays null until the
        /// cache has loaded it.
        /// </summary>
        public WorkOrderMobile WorkOrder => Cache.WorkOrderMobile;
        public TicketMobile Ticket => Cache.TicketMobile;

        /// <summary>
        /// Builds the action menu from base.WorkOrder.ObjectType plus the loaded ticket or work
        /// order; with nothing loaded the array is empty, which also hides the reply button in
        /// UpdateView.
        /// </summary>
        public override string[] Actions {
            get {
                var actions = new List<WorkOrderMobileAction>();

                if (base.WorkOrder != null) {
                    var settings = UserCache.Instance.Settings;
                    // For help-desk items only internal users with either edit permission get
                    // actions; ticket statuses not listed in the switch give an empty menu.
                    if (base.WorkOrder.ObjectType == CalbedexFmObjectTypeEnum.HelpDesk && Ticket != null) {
                        if (!UserCache.Instance.Settings.IsExternal && (settings.AllowEditHelpDesk || settings.AllowEditPreventiveMaintenance)) {
                            switch (Ticket.HDStatus) {
                                case HelpDeskStatusEnum.Registered:
                                    actions.Add(WorkOrderMobileAction.RejectHelpDesk);
                                    actions.Add(WorkOrderMobileAction.StartHelpDesk);
                                    actions.Add(WorkOrderMobileAction.EditHelpDesk);
                                    actions.Add(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter);
                                    break;
                                case HelpDeskStatusEnum.Stopped:
                                    actions.Add(WorkOrderMobileAction.Finish);
                                    break;
                                case HelpDeskStatusEnum.Finished:
                                case HelpDeskStatusEnum.Rejected:
                                    actions.Add(WorkOrderMobileAction.Reopen);
                                    break;
                            }
                        }
                    } else if (base.WorkOrder.ObjectType == CalbedexFmObjectTypeEnum.PMWO && WorkOrder != null) {
                        // External users get their list from
                        // WorkOrderUtilities.GetExternalActions, which replaces the list; Download
                        // and CheckInOut are still appended below.
                        if (settings.IsExternal) {
                            actions = WorkOrderUtilities.GetExternalActions(WorkOrder);
                        } else {
                            if (Ticket != null) {
                                if (settings.AllowEditHelpDesk || settings.AllowEditPreventiveMaintenance) {
                                    actions.Add(WorkOrderMobileAction.EditHelpDesk);
                                }
                            }
                            if (settings.AllowEditPreventiveMaintenance) {
                                // True only for an ID above zero; a null ID compares false.
                                var hasAssignedCompanyId = WorkOrder?.AssignedCompanyMasterID > 0;
                                // Example: a Started work order with assigned company 5 and two
                                // related help-desk IDs yields Comment, WorkDone, Stop, Order,
                                // Ready, TimeConsumption, Complete, both send-message actions,
                                // then Download and CheckInOut.
                                switch (WorkOrder.Status) {
                                    case WorkOrderStatusEnum.Registered:
                                        actions.Add(WorkOrderMobileAction.Stop);
                                        actions.Add(WorkOrderMobileAction.Start);
                                        actions.Add(WorkOrderMobileAction.Comment);
                                        actions.Add(WorkOrderMobileAction.Ready);
                                        actions.Add(WorkOrderMobileAction.RejectAndClose);
                                        break;
                                    case WorkOrderStatusEnum.Ready:
                                        actions.Add(WorkOrderMobileAction.Comment);
                                        if (hasAssignedCompanyId) {
                                            actions.Add(WorkOrderMobileAction.WorkDone);
                                        }
                                        actions.Add(WorkOrderMobileAction.Stop);
                                        actions.Add(WorkOrderMobileAction.Ready);
                                        break;
                                    case WorkOrderStatusEnum.Stopped:
                                    case WorkOrderStatusEnum.Finished:
                                        actions.Add(WorkOrderMobileAction.Finish);
                                        break;
                                    case WorkOrderStatusEnum.Started:
                                    case WorkOrderStatusEnum.Standby:
                                        actions.Add(WorkOrderMobileAction.Comment);
                                        if (hasAssignedCompanyId) {
                                            actions.Add(WorkOrderMobileAction.WorkDone);
                                        }
                                        actions.Add(WorkOrderMobileAction.Stop);
                                        actions.Add(WorkOrderMobileAction.Order);
                                        actions.Add(WorkOrderMobileAction.Ready);
                                        actions.Add(WorkOrderMobileAction.TimeConsumption);
                                        actions.Add(WorkOrderMobileAction.Complete);
                                        if (hasAssignedCompanyId) {
                                            actions.Add(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToExternal);
                                        }
                                        if (WorkOrder.RelatedHelpDeskMasterIDs?.Count > 0) {
                                            actions.Add(WorkOrderMobileAction.SavePreventiveMaintenanceSendMessageToReporter);
                                        }
                                        break;
                                    case WorkOrderStatusEnum.Done:
                                    case WorkOrderStatusEnum.ApprovedWithComment:
                                    case WorkOrderStatusEnum.Approved:
                                        actions.Add(WorkOrderMobileAction.Comment);
                                        if (hasAssignedCompanyId) {
                                            actions.Add(WorkOrderMobileAction.WorkDone);
                                        }
                                        actions.Add(WorkOrderMobileAction.Stop);
                                        actions.Add(WorkOrderMobileAction.Cancel);
                                        actions.Add(WorkOrderMobileAction.Ready);
                                        break;
                                    case WorkOrderStatusEnum.PhotoAdded:
                                        actions.Add(WorkOrderMobileAction.Comment);
                                        if (hasAssignedCompanyId) {
                                            actions.Add(WorkOrderMobileAction.WorkDone);
                                        }
                                        actions.Add(WorkOrderMobileAction.Reject);
                                        actions.Add(WorkOrderMobileAction.Approve);
                                        break;
                                    case WorkOrderStatusEnum.Completed:
                                    case WorkOrderStatusEnum.Cancelled:
                                    case WorkOrderStatusEnum.WorkMalfunctionCorrected:
                                        actions.Add(WorkOrderMobileAction.Reopen);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        // Download is added for every loaded work order, whatever its status or
                        // permissions; CheckInOut is skipped only if the list already holds QrScan
                        // or StopQrScan, which here can come only from GetExternalActions.
                        actions.Add(WorkOrderMobileAction.Download);
                        if (!actions.Contains(WorkOrderMobileAction.QrScan) && !actions.Contains(WorkOrderMobileAction.StopQrScan)) {
                            actions.Add(WorkOrderMobileAction.CheckInOut);
                        }
                    }
                }

                // PerformAction turns these display names back into actions with
                // DisplayNameToAction, so both must stay in step.
                return actions.Select(x => x.GetDisplayName()).ToArray();
            }
        }

        /// <summary>
        /// Raised by LineTapped with the contact whose email matches a tapped email line.
        /// </summary>
        public event EventHandler<MobileContactPerson> ContactLineClicked;

        /// <summary>
        /// Raised on every UpdateView so the page can rebuild its toolbar from Actions and
        /// ShowReplyButton.
        /// </summary>
        public event EventHandler RefreshToolbar;

        /// <summary>
        /// UpdateTitle switches on base.WorkOrder.ObjectType, so base.WorkOrder is assigned before
        /// the title is set; the item's object type also selects the branch in Actions.
        /// </summary>
        public PMReportViewModel(WorkOrderCompactItem item) {
            MasterID = item.MasterID;

            base.WorkOrder = item;
            Cache.MasterID = item.MasterID;
            Cache.ObjectType = item.ObjectType;
            ContactCommand = new ClickCommand(ContactClicked);

            UpdateTitle(item.IdentificationField);

            Outbox<WorkOrderAction>.Instance.Changed += WorkOrderOutbox_Changed;
            Outbox<TicketAction>.Instance.Changed += TicketOutbox_Changed;
            Cache.CacheChanged += Cache_CacheChanged;
            Cache.Failed += Cache_Failed;

            // Sets the initial outbox state and, if this work order is the checked-in one, starts
            // the timer through InitTimer.
            UpdateOutboxStatus();
        }

        /// <summary>
        /// List items are always preventive work orders, so a placeholder compact item carrying
        /// only the object type stands in for base.WorkOrder; the ID lives in MasterID and the
        /// cache.
        /// </summary>
        public PMReportViewModel(WorkOrderListItem item) {
            MasterID = item.MasterID;

            base.WorkOrder = new WorkOrderCompactItem() {
                ObjectType = CalbedexFmObjectTypeEnum.PMWO,
            };
            Cache.MasterID = item.MasterID;
            Cache.ObjectType = CalbedexFmObjectTypeEnum.PMWO;
            ContactCommand = new ClickCommand(ContactClicked);

            UpdateTitle(item.WorkOrderNumber);

            Outbox<WorkOrderAction>.Instance.Changed += WorkOrderOutbox_Changed;
            Outbox<TicketAction>.Instance.Changed += TicketOutbox_Changed;
            Cache.CacheChanged += Cache_CacheChanged;
            Cache.Failed += Cache_Failed;

            UpdateOutboxStatus();
        }

        /// <summary>
        /// Detaches the four handlers added by the constructors; without this the outboxes and the
        /// cache keep this instance alive and it keeps refreshing.
        /// </summary>
        public override void DisposeViewModel() {
            Outbox<WorkOrderAction>.Instance.Changed -= WorkOrderOutbox_Changed;
            Outbox<TicketAction>.Instance.Changed -= TicketOutbox_Changed;
            Cache.CacheChanged -= Cache_CacheChanged;
            Cache.Failed -= Cache_Failed;
        }

        /// <summary>
        /// Prefers the work order's contacts and falls back to the ticket's; IsContactIncluded is
        /// computed in UpdateView from the same two lists.
        /// </summary>
        private void ContactClicked() {
            if (IsContactIncluded) {
                NavigateToPage(new ContactPage(Cache.WorkOrderMobile?.ContactPersons ?? Cache.TicketMobile.ContactPersons));
            }
        }

        protected override void LoadReport(bool loadFromCache = false) {
            Refresh(loadFromCache);
        }

        /// <summary>
        /// HasOutboxItem is recomputed first, so the report refreshes only once no blocking action
        /// is pending, and only when the action concerns this work order or a work order related to
        /// this ticket.
        /// </summary>
        private void WorkOrderOutbox_Changed(object sender, WorkOrderAction e) {
            UpdateOutboxStatus();

            if (!HasOutboxItem) {
                if (e.Data.WorkOrderMobile.MasterID == MasterID) {
                    Refresh();
                } else if (e.Data.WorkOrderMobile.RelatedHelpDeskMasterIDs != null && e.Data.WorkOrderMobile.RelatedHelpDeskMasterIDs.Exists(x => x == MasterID)) {
                    Refresh();
                }
            }
        }

        private void TicketOutbox_Changed(object sender, TicketAction e) {
            UpdateOutboxStatus();

            // Same rule as WorkOrderOutbox_Changed, matching the ticket's own master ID only.
            if (!HasOutboxItem) {
                if (e.Data.TicketMobile.MasterID == MasterID) {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// IsPullingToRefresh stays set until Cache_CacheChanged clears it; UpdateBusy then
        /// reflects whatever the cache currently holds.
        /// </summary>
        private void Refresh(bool loadFromCache = false) {
            Cache.Update(loadFromCache, true);
            IsPullingToRefresh = true;
            UpdateBusy();
        }

        /// <summary>
        /// Only recomputes the no-data and view state; IsPullingToRefresh and IsBusy are cleared
        /// only in Cache_CacheChanged.
        /// </summary>
        private void Cache_Failed(object sender, EventArgs e) {
            UpdateBusy();
        }

        /// <summary>
        /// Clears the busy flags, retitles from the freshly loaded report's identification field
        /// and hands the report to the base class through DispatchReportReady.
        /// </summary>
        private void Cache_CacheChanged(object sender, object e) {
            IsPullingToRefresh = false;
            IsBusy = false;
            UpdateBusy();
            UpdateTitle(Cache.Report.IdentificationField);
            DispatchReportReady(Cache.Report);
        }

        /// <summary>
        /// Work orders get "Work order X" and tickets "Ticket X"; any other object type leaves
        /// PageTitle unchanged.
        /// </summary>
        private void UpdateTitle(string identificationField) {
            switch (base.WorkOrder.ObjectType) {
                case CalbedexFmObjectTypeEnum.PMWO:
                    PageTitle = string.Format("Work order {0}".T(), identificationField);
                    break;
                case CalbedexFmObjectTypeEnum.HelpDesk:
                    PageTitle = string.Format("Ticket {0}".T(), identificationField);
                    break;
            }
        }

        /// <summary>
        /// NoData is true whenever the cache has no report; UpdateOutboxStatus ends by calling
        /// UpdateView again, so the view reflects the recomputed HasOutboxItem.
        /// </summary>
        protected override void UpdateBusy() {
            NoData = Cache.Report == null;
            UpdateNoData(Cache, false, "No report", "", true);
            UpdateView();
            UpdateOutboxStatus();
        }

        private void UpdateView() {
            // Contacts are shown when either the ticket or the work order has at least one contact
            // person; a null list counts as none.
            IsContactIncluded = Cache.TicketMobile?.ContactPersons?.Count > 0 || Cache.WorkOrderMobile?.ContactPersons?.Count > 0;
            // Replying needs an editable loaded object, at least one action and no blocking outbox
            // action.
            ShowReplyButton = ((Cache.WorkOrderMobile != null && Cache.WorkOrderMobile.IsEditable) || (Cache.TicketMobile != null && Cache.TicketMobile.IsEditable)) && Actions.Any() && !HasOutboxItem;
            RefreshToolbar?.Invoke(this, null);
        }

        /// <summary>
        /// HasOutboxItem marks a pending action that should block further replies; if neither a
        /// work order nor a ticket has loaded, it keeps its previous value.
        /// </summary>
        private void UpdateOutboxStatus() {
            if (WorkOrder != null) {
                var actions = Outbox<WorkOrderAction>.Instance.GetActions(WorkOrder.MasterID);
                // Reset before the loop so a work order whose blocking actions have all been sent
                // becomes editable again; queued actions of kinds not listed below do not block.
                HasOutboxItem = false;
                foreach (var action in actions) {
                    switch (action.Data.WorkOrderMobile.Action) {
                        case WorkOrderActionEnum.Ready:
                        case WorkOrderActionEnum.Start:
                        case WorkOrderActionEnum.Stop:
                        case WorkOrderActionEnum.RejectWithComment:
                        case WorkOrderActionEnum.ApproveWithComment:
                        case WorkOrderActionEnum.NeedsImprovement:
                        case WorkOrderActionEnum.Approve:
                        case WorkOrderActionEnum.SaveWo:
                            HasOutboxItem = true;
                            break;
                    }
                }
                // The timer runs only on the page of the work order recorded as checked in, in the
                // saved config.
                if (UserCache.Instance.Config.CurrentWorkOrderMasterID == MasterID) {
                    InitTimer();
                }
            } else if (Ticket != null) {
                // Tickets are blocked by a queued help-desk action for the ticket or by a
                // work-order action queued under master ID 0 whose related help-desk list contains
                // this ticket.
                HasOutboxItem = Outbox<HelpDeskAction>.Instance.ContainsAction(Ticket.MasterID);
                if (!HasOutboxItem && Outbox<WorkOrderAction>.Instance.GetActions(0).Any(x => x.Data.WorkOrderMobile.RelatedHelpDeskMasterIDs?.Contains(MasterID) ?? false)) {
                    HasOutboxItem = true;
                }
            }
            UpdateView();
        }

        /// <summary>
        /// TimerStarted keeps this instance to one device timer, and ForceTimerStop makes that
        /// timer's callback return false so it stops repeating.
        /// </summary>
        private bool TimerStarted = false;
        private bool ForceTimerStop = false;
        private void InitTimer() {
            // HasTimerStarted is set on every call while checked in, even when the timer is
            // already running.
            if (UserCache.Instance.Config.CurrentWorkOrderMasterID == MasterID && UserCache.Instance.Config.CurrentWorkOrderStarted.HasValue) {
                HasTimerStarted = true;
                if (TimerStarted) {
                    return;
                }

                TimerStarted = true;
                // The start time is saved in UTC, so elapsed time is measured against
                // DateTime.UtcNow; for example, 1 h 5 min 9 s shows as "01:05:09".
                var started = UserCache.Instance.Config.CurrentWorkOrderStarted.Value;
                var elapsed = DateTime.UtcNow - started;
                CurrentTimer = elapsed.ToString("hh\\:mm\\:ss");
                // Returning true keeps the one-second timer running; it ends when a check-out
                // forces a stop or the saved start time is cleared, and each tick re-reads the
                // start from config.
                Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                    if (ForceTimerStop) {
                        return false;
                    }
                    if (!UserCache.Instance.Config.CurrentWorkOrderStarted.HasValue) {
                        return false;
                    }
                    started = UserCache.Instance.Config.CurrentWorkOrderStarted.Value;
                    elapsed = DateTime.UtcNow - started;
                    CurrentTimer = elapsed.ToString("hh\\:mm\\:ss");
                    return true;
                });
            }
        }

        /// <summary>
        /// The chosen action is stamped on both loaded objects before the switch, so outbox actions
        /// later built from WorkOrder or Ticket carry it.
        /// </summary>
        public async override Task PerformAction(Page page, string actionString) {
            var action = WorkOrderUtilities.DisplayNameToAction(actionString);

            if (WorkOrder != null) {
                WorkOrder.Action = WorkOrderUtilities.MobileActionToAction(action);
            }
            if (Ticket != null) {
                Ticket.Action = WorkOrderUtilities.MobileActionToAction(action);
            }

            switch (action) {
                case WorkOrderMobileAction.Download:
                    // DownloadClicked is async void and is not awaited, so PerformAction returns
                    // while the download runs.
                    DownloadClicked(page);
                    break;
                case WorkOrderMobileAction.Start:
                    // Start, Order and Cancel need no form: the action is queued and sent at once,
                    // and the alert appears as soon as it is queued.
                    UpdateWorkOrderWithoutForm(action);
                    await page.DisplayAlert("Action executed".T(), "The work order has been started.".T(), "OK");
                    break;
                case WorkOrderMobileAction.Order:
                    UpdateWorkOrderWithoutForm(action);
                    await page.DisplayAlert("Action executed".T(), "The work order has been ordered.".T(), "OK");
                    break;
                case WorkOrderMobileAction.Cancel:
                    UpdateWorkOrderWithoutForm(action);
                    await page.DisplayAlert("Action executed".T(), "The order has been cancelled.".T(), "OK");
                    break;
                case WorkOrderMobileAction.Edit:
                    await page.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new EditWorkOrderPage(WorkOrder, WorkOrderMobileAction.Edit)));
                    break;
                case WorkOrderMobileAction.StartHelpDesk:
                    // OnCompleted pops this page when the start form finishes; the handler
                    // detaches itself.
                    var editWorkOrderPage = new EditWorkOrderPage(Ticket);
                    editWorkOrderPage.OnCompleted += StartHelpDeskCompleted;
                    await page.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(editWorkOrderPage));
                    break;
                case WorkOrderMobileAction.QrScan:
                case WorkOrderMobileAction.StopQrScan:
                    // Scanning needs camera permission; the QR page is pushed on the main thread
                    // and its scans are handled by QrPage_QrScanned.
                    var hasPermission = await DependencyService.Get<ICheckPermissionService>().RequestPermission(global::Common.DependencyServices.Permission.Camera);

                    // If permission is granted
                    if (hasPermission) {
                        Device.BeginInvokeOnMainThread(async () => {                         
                            var qrPage = new QrScanPage("Scan QR code".T());
                            qrPage.QrScanned += QrPage_QrScanned;
                            await page.Navigation.PushAsyncFixed(qrPage);
                        });       
                    } else {
                        var msg = "Allow the app to access your Camera in order to take photos. Change permission in Settings and try again.".T();
                        // If permission is refused, the user can jump to the app's settings and
                        // retry from there.
                        var result = await Navigation.DisplayAlert("Access denied".T(), msg, "Open Settings".T(), "Cancel".T());
                        if (result) {
                            PermissionUtil.OpenPermissionSettings();
                        }
                    }
                    break;
                default:
                    // Completing is refused once the end date has passed, treated as a negative
                    // day difference from now; rejecting or commenting stays possible.
                    if (action == WorkOrderMobileAction.Complete) {
                        var date = WorkOrder.EndDate;
                        if (DateTools.GetDateDifferenceInDays(DateTime.Now, date) < 0) {
                            await page.DisplayAlert("Invalid execution date title".T(), "The deadline of the work order has passed and therefore the work order can not be completed until the deadline has been changed. You can still reject the work order or add a comment asking for a new deadline".T(), "OK".T());
                            return;
                        }
                    }
                    // Other actions go through EditWorkOrderActionPage; when it reports
                    // PushToNavigation it is shown as a form, otherwise only a confirmation alert
                    // appears.
                    var editWorkOrderActionPage = new EditWorkOrderActionPage(action, WorkOrder, Ticket);
                    if (editWorkOrderActionPage.PushToNavigation) {
                        await page.Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(editWorkOrderActionPage));
                    } else {
                        await page.DisplayAlert("Action executed".T(), "", "OK");
                    }
                    break;
            }
        }

        /// <summary>
        /// A scan in the work order's building checks in if this work order is not the current one,
        /// and checks out if it is current and has a start time; a scan in another building only
        /// shows an alert.
        /// </summary>
        private void QrPage_QrScanned(object sender, QRObject qrObject) {
            // Checking in replaces whatever work order was current and saves the UTC start time at
            // once; UpdateOutboxStatus at the end then starts the timer through InitTimer.
            if (WorkOrder.RelatedBuildingMasterID == qrObject.BuildingMasterId &&
                UserCache.Instance.Config.CurrentWorkOrderMasterID != WorkOrder.MasterID) {
                // Check in
                UserCache.Instance.Config.CurrentWorkOrderMasterID = WorkOrder.MasterID;
                UserCache.Instance.Config.CurrentWorkOrderStarted = DateTime.UtcNow;
                UserCache.Instance.Config.Save();

                var page = new RunningWorkOrderPopup(false);
                NavigateToPopup(page);
            } else if (WorkOrder.RelatedBuildingMasterID == qrObject.BuildingMasterId &&
                        UserCache.Instance.Config.CurrentWorkOrderMasterID == WorkOrder.MasterID &&
                        UserCache.Instance.Config.CurrentWorkOrderStarted.HasValue) {
                // Check out
                ForceTimerStop = true;
                var page = new RunningWorkOrderPopup(true);
                page.ApproveClicked += ApproveWorkOrder;
                page.SkipClicked += SkipWorkOrder;
                NavigateToPopup(page);
            } else {
                // A matching building that is current but has no start time falls through here
                // with no message.
                if (WorkOrder.RelatedBuildingMasterID != qrObject.BuildingMasterId) {
                    Navigation.DisplayAlert("Invalid QR code".T(), "The scanned QR code is not placed in the same building as the work order. Please scan a QR code in the same building as the work order.".T(), "OK".T());
                }
            }
            // Refreshes blocking state and timer display after any scan outcome.
            UpdateOutboxStatus();
        }

        /// <summary>
        /// -1 marks "no work order checked in"; clearing the start time also ends any timer
        /// callback that re-reads it.
        /// </summary>
        private void ResetCheckIn() {
            ForceTimerStop = true;
            UserCache.Instance.Config.CurrentWorkOrderMasterID = -1;
            UserCache.Instance.Config.CurrentWorkOrderStarted = null;
            UserCache.Instance.Config.Save();
            HasTimerStarted = false;
        }

        /// <summary>
        /// Skipping discards the measured time: minutes are zeroed and the check-in is cleared
        /// without queuing any time entry.
        /// </summary>
        private async void SkipWorkOrder(object sender, EventArgs e) {
            if (await Navigation.DisplayAlert("Are you sure?".T(), "This will reset the registered time between check-in and check-out, and you won't be able to add it to the work order.".T(), "Yes".T(), "Cancel".T())) {
                PopPopupPage();
                WorkOrder.MinutesRegistered = 0;
                ResetCheckIn();
                UpdateOutboxStatus();
            }
        }

        private void ApproveWorkOrder(object sender, EventArgs e) {
            // Computed before ResetCheckIn clears the start time; the cast truncates, so 1 h 29
            // min 50 s records 89 minutes.
            WorkOrder.MinutesRegistered = (int)(DateTime.UtcNow - UserCache.Instance.Config.CurrentWorkOrderStarted.Value).TotalMinutes;
            ResetCheckIn();
            // The measured minutes are queued as a time-consumption entry for this work order and
            // sent at once.
            Outbox<WorkOrderAction>.Instance.AddAction(new WorkOrderAction(
                    WorkOrder,
                    new TimeConsumptionMobile() {
                        Amount = WorkOrder.MinutesRegistered,
                        WorkOrderMasterID = WorkOrder.MasterID,
                    }
                )
            );
            Outbox<WorkOrderAction>.Instance.Fire(false);
            UpdateOutboxStatus();
        }

        /// <summary>
        /// Internal users choose an internal or external report; external users always get the
        /// external one, and cancelling or dismissing the sheet (null) aborts before any popup
        /// appears.
        /// </summary>
        private async void DownloadClicked(Page page) {
            var makeInternalReport = false;

            if (!UserCache.Instance.Settings.IsExternal) {
                var result = await page.DisplayActionSheet(
                    "Download report".T(),
                    "Cancel".T(),
                    null,
                    "For internal".T(),
                    "For external".T());
                if (result == "Cancel".T() || result == null) {
                    return;
                }
                makeInternalReport = result == "For internal".T();
            }

            // The activity popup is shown and started before the request, and closed again in the
            // success callback.
            var downloadViewModel = new DownloadReportViewModel();
            await page.Navigation.PushPopupAsyncFixed(new ActivityPopupPage(downloadViewModel));
            downloadViewModel.Start();

            GetPDFReportURL(makeInternalReport, reportUrl => {
                // The success callback switches to the main thread before touching navigation.
                Device.BeginInvokeOnMainThread(() => {
                    downloadViewModel.Completed();
                    // Pops the activity popup only if one is still on the stack.
                    if (PopupNavigation.Instance.PopupStack.Count > 0) {
                        page.Navigation.PopPopupAsyncFixed(false);
                    }
                    // The file name is the text after the last backslash: "folder\report.pdf"
                    // gives "report.pdf", and a URL without one is used whole.
                    var fileName = reportUrl.Split(new[] { "\\" }, StringSplitOptions.None).LastOrDefault();
                    var reportVM = new PDFViewerViewModel(reportUrl, fileName);
                    page.Navigation.PushAsyncFixed(new PDFViewerPage(reportVM));
                });
            }, exc => {
                // On failure only the download view model is told; the popup is left for it to
                // handle.
                downloadViewModel.OnFailed();
            });
        }

        private void StartHelpDeskCompleted(object sender, EventArgs e) {
            (sender as EditWorkOrderPage).OnCompleted -= StartHelpDeskCompleted;
            PopPage();
        }

        /// <summary>
        /// Queues the action built from the loaded work order, sends it, and recomputes
        /// HasOutboxItem so blocking actions hide the reply button until the outbox clears.
        /// </summary>
        private void UpdateWorkOrderWithoutForm(WorkOrderMobileAction workOrderMobileAction) {
            Outbox<WorkOrderAction>.Instance.AddAction(new WorkOrderAction(
                                    WorkOrder,
                                    workOrderMobileAction
                                ));
            Outbox<WorkOrderAction>.Instance.Fire(false);
            UpdateOutboxStatus();
        }

        /// <summary>
        /// Email lines are matched to a contact by address, searching the work order first and then
        /// the ticket, taking the first match; an unmatched address does nothing.
        /// </summary>
        public override void LineTapped(FMReportLine input) {
            var line = input;

            switch (line.LineType) {
                case ReportLineTypeEnum.Email:
                    MobileContactPerson contact;

                    if (WorkOrder != null && WorkOrder.ContactPersons.Any(c => c.Email == line.LinkValue)) {
                        contact = WorkOrder.ContactPersons.First(c => c.Email == line.LinkValue);
                    } else if (Ticket != null && Ticket.ContactPersons.Any(c => c.Email == line.LinkValue)) {
                        contact = Ticket.ContactPersons.First(c => c.Email == line.LinkValue);
                    } else {
                        return;
                    }

                    ContactLineClicked?.Invoke(this, contact);
                    break;
                default:
                    // All other line types are handled by the base class.
                    base.LineTapped(input);
                    break;
            }
        }

        protected override void RefreshOnAsset(object sender, EventArgs e) {
            Refresh();
        }

        /// <summary>
        /// With nothing loaded, neither callback is called; otherwise the request uses MasterID and
        /// base.WorkOrder.ObjectType.
        /// </summary>
        public override void GetPDFReportURL(bool isInternal, Action<string> completed, Action<string> failed) {
            if (WorkOrder == null && Ticket == null) {
                return;
            }
            WS.S.BeginPrintPdfReport(MasterID, base.WorkOrder.ObjectType, isInternal, (exc, res) => {
                // The error detail is dropped and the caller receives a fixed "Print failed"
                // message instead.
                failed("Print failed".T());
            }, (res) => {
                completed(res);
            });
        }
    }
}
