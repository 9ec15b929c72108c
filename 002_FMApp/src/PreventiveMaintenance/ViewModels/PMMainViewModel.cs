/*
 * Backs the work order folder list page. It listens to the shared work order folder cache and to
 * the work order and help desk outboxes, passes folder lists on through ListReady, and exposes the
 * outbox count, status text and commands for refresh, new work order and QR scan. The constructor
 * subscribes and fires both outboxes on a background task. DisposeViewModel removes the same
 * subscriptions; without it, the cache and outbox instances keep references to this model's
 * handlers. Update refreshes the caches and fires the outboxes, but holds back an outbox for a
 * minute after it reports a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FM.PreventiveMaintenance.Utilities;
using FMApp.Assets.Views;
using FMApp.Common.Views;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;
using Common.DependencyServices;
using FM.Common.Views;
using FM.Common.Models;

namespace FMApp.PreventiveMaintenance.ViewModels
{
    public class PMMainViewModel : ViewModelBase
    {

        public ICommand NewWorkOrderCommand
        {
            get { return newWorkOrderCommand; }
            private set
            {
                if (object.Equals(newWorkOrderCommand, value))
                {
                    return; 
                }

                newWorkOrderCommand = value;
                OnPropertyChanged(nameof(NewWorkOrderCommand));
            }
        }

        public ICommand QrCodeClickedCommand
        {
            get { return qrCodeClickedCommand; }
            private set
            {
                if (object.Equals(qrCodeClickedCommand, value))
                {
                    return;
                }

                qrCodeClickedCommand = value;
                OnPropertyChanged(nameof(QrCodeClickedCommand));
            }
        }

        public bool QrButtonVisible
        {
            // Read from settings on every get; no change notification is raised for it, nor for
            // ShowFAB.
            get => UserCache.Instance.Settings.IsPreventiveMaintenanceQrEnabled;
        }

        public WorkOrderFolderCache Cache => UserCache.Instance.WorkOrderFolderCache;

        public event EventHandler<List<WorkOrderFolder>> ListReady;

        public event EventHandler AddWorkOrderClicked;

        /// <summary>
        /// Gets the outbox count that can be shown as a badge
        /// in the ui
        /// </summary>
        public string OutboxNumber => NumberOfOutboxItems.ToString();

        public bool ShowFAB => UserCache.Instance.Settings.AllowEditPreventiveMaintenance;

        public PMMainViewModel()
        {
            PageTitle = L.T("Work orders");
            PullToRefreshCommand = new Xamarin.Forms.Command(() => PullToRefresh());
            NewWorkOrderCommand = new Xamarin.Forms.Command(() => AddWorkOrderClicked?.Invoke(this, null));
            QrCodeClickedCommand = new Xamarin.Forms.Command(QrCodeClicked);
        

        var cache = Cache;
            // StatusChanged shares the handler, so status changes also refresh the busy text, the
            // badge and the list.
            cache.CacheChanged += WorkOrderFolderCache_CacheChanged;
            cache.StatusChanged += WorkOrderFolderCache_CacheChanged;

            workOrderOutbox = Outbox<WorkOrderAction>.Instance;
            helpDeskOutbox = Outbox<HelpDeskAction>.Instance;

            workOrderOutbox.Changed += WorkOrderOutbox_Changed;
            workOrderOutbox.Failed += WorkOrderOutbox_Failed;

            helpDeskOutbox.Changed += HelpDeskOutbox_Changed;
            helpDeskOutbox.Failed += HelpDeskOutbox_Failed;


            // At construction both outboxes are fired with true on a background task; ReportError
            // only runs if that task faults.
            System.Threading.Tasks.Task.Run(() =>
            {
                workOrderOutbox.Fire(true);
                helpDeskOutbox.Fire(true);
            }).ContinueWith(CalbedexUtil.ReportError, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// async void, so exceptions are not returned to the command. Camera permission is
        /// requested first; on denial the user may jump to the settings screen.
        /// </summary>
        async void QrCodeClicked()
        {
            if (await DependencyService.Get<ICheckPermissionService>().RequestPermission(Permission.Camera))
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var page = new FM.Common.Views.QrScanPage(L.T("Scan a valid QR-code"), false);
                    // A new scan page and subscription are created on each click.
                    page.QrScanned += Info_QrScanned;
                    await Navigation.PushAsync(page);
                });
            }
            else
            {
                string message = L.T("Allow the app to access your Camera in order to take photos. Change permission in Settings and try again.");
                if (await Navigation.DisplayAlert(L.T("Access denied"), message, L.T("Open Settings"), L.T("Cancel")))
                {
                    PermissionUtil.OpenPermissionSettings();

                }
            }
        }
        void Info_QrScanned(object sender, QRObject qrObject)
        {
            // A null result means the code could not be read. Assets open their report page
            // directly; any other object type opens the generic result page on the main thread.
            if (qrObject is null)
            {
                Navigation.DisplayAlert(L.T("Invalid QR-code"), L.T("You have scanned a QR-code which could not be read. Please scan a valid Calbedex QR-code"), L.T("OK"));
            }
            else
            {

                if (qrObject.ObjectType == CalbedexFmObjectTypeEnum.Asset)
                {
                    Navigation.PushAsync(new AssetReportPage(qrObject.MasterID, qrObject.AssetLabel));
                }
                else
                {
                    //Show OBject.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Navigation.PushAsync(new QrResultPage(qrObject.ToHelpdeskObjectInfo()));
                    });
                }
             
            }
        }

        #region Actions

        /// <summary>
        /// This method should be called as the first thing after navigating to a page.
        /// This will update outbox and cache.
        /// </summary>
        public void Initialize()
        {
            // Loads from cache and does a full (not minimal) refresh, including layer fields,
            // organisation and both outboxes fired with true.
            Update(true, false);
        }

        /// <summary>
        /// Call changed listeners in the Page
        /// </summary>
        /// <param name="folders"></param>
        void FoldersUpdated(List<WorkOrderFolder> folders)
        {
            ListReady?.Invoke(this, folders);
        }

        public void PullToRefresh()
        {
            IsPullingToRefresh = true;
            IsBusy = true;
            Update(false, false);
        }

        void HelpDeskOutbox_Changed(object sender, HelpDeskAction e)
        {
            NotifyOutboxNumberChanged();
        }

        void HelpDeskOutbox_Failed(object sender, HelpDeskAction e)
        {
            // Setting this timestamp stops Update from firing the help desk outbox for about a
            // minute.
            LastHelpDeskErrorTimestamp = DateTime.Now;
        }

        void WorkOrderOutbox_Changed(object sender, WorkOrderAction e)
        {
            NotifyOutboxNumberChanged();
        }

        void WorkOrderOutbox_Failed(object sender, WorkOrderAction e)
        {
            LastWorkOrderErrorTimestamp = DateTime.Now;
        }

        #endregion

        // Why do we fire unconditionally,
        // but only update (and thereby clear/swap)
        // lists when the propery minimal=false?
        //
        // In order to show the outbox item, we still don't need the entire list of work orders.
        // We only need the folders.
        // By only fireing, item 1 and 2 gets swapped,
        // which is very fast. This is desirable.
        public void Update(bool loadFromCache = false, bool minimal = true)
        {
            // Only a full update refreshes layer fields and organisation; the folder cache is
            // refreshed every time.
            if (!minimal)
            {
                LayerFieldCache.Instance.Update(loadFromCache, true);
                UserCache.Instance.OrganisationCache.Update(loadFromCache, true);
            }
            Cache.Update(loadFromCache, true);

            // A failure 30 seconds ago skips firing; 65 seconds after it, the timestamp is cleared
            // and the outbox fires again.
            if (!LastWorkOrderErrorTimestamp.HasValue ||
                (DateTime.Now - LastWorkOrderErrorTimestamp.Value).TotalMinutes > 1)
            {
                LastWorkOrderErrorTimestamp = null;
                workOrderOutbox.Fire(!minimal);
            }

            if (!LastHelpDeskErrorTimestamp.HasValue ||
                (DateTime.Now - LastHelpDeskErrorTimestamp.Value).TotalMinutes > 1)
            {
                LastHelpDeskErrorTimestamp = null;
                helpDeskOutbox.Fire(!minimal);
            }

            UpdateBusy();
        }

        void NotifyOutboxNumberChanged()
        {
            // OutboxNumber, NumberOfOutboxItems and ShowOutbox are all computed from the outbox
            // counts, so all three are announced together.
            OnPropertyChanged(nameof(OutboxNumber));
            OnPropertyChanged(nameof(NumberOfOutboxItems));
            OnPropertyChanged(nameof(ShowOutbox));
        }

        /// <summary>
        /// Gets the number of outbox items
        /// </summary>
        /// <value>The number of outbox items.</value>
        public int NumberOfOutboxItems
        {
            get
            {
                // Counted afresh on every read, with no caching.
                return workOrderOutbox.GetAllActionsCount() + helpDeskOutbox.GetAllActionsCount();
            }
        }

        public bool ShowOutbox
        {
            get
            {
                return workOrderOutbox.GetAllActionsCount() + helpDeskOutbox.GetAllActionsCount() > 0;
            }
        }

        void WorkOrderFolderCache_CacheChanged(object sender, object e)
        {
            UpdateBusy();

            // The tab badge is refreshed from the inbox count on every cache change or status
            // change.
            ModulesTabbedPage.SetModuleBadge(ModulesTabbedPage.Module.WorkOrders, Cache.GetInboxCount());

            FoldersUpdated(Cache.Folders);
        }

        void UpdateBusy()
        {
            // NoData is true when Folders is null or empty.
            NoData = (Cache.Folders?.Any() != true);

            UpdateNoData(Cache, false, L.T("No folders"));

            // Empty results indicates we are doing a manual refresh
            // In which case we sent the LastUpdated time as "Updating ..."
            StatusText = CalbedexUtil.GetUpdatedText(Cache.Updating, Cache.LastUpdated);
        }

        /// <summary>
        /// Removes exactly the handlers added in the constructor.
        /// </summary>
        public override void DisposeViewModel()
        {
            var cache = Cache;
            cache.CacheChanged -= WorkOrderFolderCache_CacheChanged;
            cache.StatusChanged -= WorkOrderFolderCache_CacheChanged;

            workOrderOutbox.Changed -= WorkOrderOutbox_Changed;
            workOrderOutbox.Failed -= WorkOrderOutbox_Failed;

            helpDeskOutbox.Changed -= HelpDeskOutbox_Changed;
            helpDeskOutbox.Failed -= HelpDeskOutbox_Failed;
        }

        Outbox<WorkOrderAction> workOrderOutbox;
        Outbox<HelpDeskAction> helpDeskOutbox;
        ICommand newWorkOrderCommand;
        ICommand qrCodeClickedCommand;

        /// <summary>
        /// Null means no recent failure; Update clears each one once a minute has passed since it
        /// was set.
        /// </summary>
        DateTime? LastHelpDeskErrorTimestamp;
        DateTime? LastWorkOrderErrorTimestamp;
    }
}
