/*
 * Runs an offline download as a chain of steps, each one async. DownloadNext is the single
 * re-entry point. Each step starts a cache refresh or a service call, and its callback sets a flag
 * or bumps a counter, detaches itself and calls DownloadNext again. DownloadNext then skips
 * finished steps and stops at the first unfinished one. The order is work order folders,
 * buildings, organisation, layer fields, then per offline folder its work order list, then its
 * full content (reports saved, photos fetched). IsActivated gates every step: End, a failed folder
 * download and CheckComplete each clear it and raise their own event. Progress is recomputed on
 * each pass and never goes down.
 */
using Common.Caching;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace FMApp.PreventiveMaintenance.ViewModels
{
    /// <summary>
    /// Ui model for the offline download screen.
    /// </summary>
    internal class OfflineViewModel : ViewModelBase
    {
        /// <summary>
        /// Event raised when the download is cancelled
        /// </summary>
        public event EventHandler Cancelled;
        /// <summary>
        /// Completed is raised from CheckComplete and Failed from the folder content error
        /// callback; both clear IsActivated before raising.
        /// </summary>
        public event EventHandler Completed;
        public event EventHandler Failed;

        /// <summary>
        /// Guards the photo counter so that the increment and the done check happen together; only
        /// the callback that brings photosDownloaded up to photosTotal sees done and moves the
        /// chain on.
        /// </summary>
        object photoLocker = new object();

        /// <summary>
        /// One-shot step flags, set by the cache handlers and checked both by DownloadNext and by
        /// each Download method, so a finished step is never requested again. Nothing resets them.
        /// </summary>
        bool workOrderFoldersDownloaded;
        bool buildingsDownloaded;
        bool organisationDownloaded;
        bool layerFieldsDownloaded;

        /// <summary>
        /// Each counter is both the number of folders finished for its step and the index of the
        /// next folder to fetch; a step is complete when its counter equals workOrderFolders.Count.
        /// </summary>
        int workOrderListsDownloaded = 0;
        int workOrderFolderContentDownloaded = 0;

        /// <summary>
        /// Per-folder photo counters, reset each time a folder response carries photos.
        /// </summary>
        int photosDownloaded = 0;
        int photosTotal = 0;

        /// <summary>
        /// Null until the folder cache answers; later steps index into it, and its order decides
        /// the order in which folders are fetched.
        /// </summary>
        List<WorkOrderFolder> workOrderFolders;

        public OfflineViewModel()
        {
            // Cancel runs End, which stops the chain but leaves the pending cache subscriptions in
            // place.
            CancelCommand = new Xamarin.Forms.Command(End);

            // The download starts as soon as the object is constructed.
            Begin();
        }

        #region Properties

        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        /// <value>The cancel command.</value>
        public ICommand CancelCommand
        {
            get { return cancelCommand; }
            private set
            {
                if (object.Equals(cancelCommand, value))
                {
                    return;
                }

                cancelCommand = value;
                OnPropertyChanged(nameof(CancelCommand));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (string.Equals(title, value, StringComparison.Ordinal))
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public string Detail
        {
            get => detail;
            set
            {
                if (string.Equals(detail, value, StringComparison.Ordinal))
                {
                    return;
                }

                detail = value;
                OnPropertyChanged(nameof(Detail));
            }
        }

        /// <summary>
        /// Kept between 0 and 1 by UpdateProgress, and only ever raised.
        /// </summary>
        public double Progress
        {
            get => progress;
            set
            {
                if (progress == value)
                {
                    return;
                }

                progress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }

        /// <summary>
        /// True while a download runs; steps and photo callbacks that find it false do nothing.
        /// </summary>
        public bool IsActivated
        {
            get => isActivated;
            set
            {
                if (isActivated == value)
                {
                    return;
                }

                isActivated = value;
                OnPropertyChanged(nameof(IsActivated));
            }
        }

        #endregion

        #region Actions

        public void Begin()
        {
            // Prevents a second chain while one is active. After a cancel, failure or completion
            // it is false again. Flags and counters are kept, so a new Begin resumes at the first
            // unfinished step or folder.
            if (IsActivated == true)
                return;

            IsActivated = true;

            DownloadNext();
        }

        public void End()
        {
            // Handlers still subscribed will fire later; they mark their step done and call
            // DownloadNext, which updates progress and then returns because the model is inactive.
            IsActivated = false;

            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        void UpdateProgress()
        {
            // The weights are 0.1 each for folders, buildings and layer fields, and 0.7 for folder
            // content; organisation and work order lists carry no weight. With 4 folders, the
            // first three steps done and 1 folder of content done, the total is 0.3 + 0.7 × 0.25 =
            // 0.475.
            double workOrderFoldersProgress = workOrderFoldersDownloaded ? 1 : 0;
            double buildingsProgress = buildingsDownloaded ? 1 : 0;
            double layerFieldsProgress = layerFieldsDownloaded ? 1 : 0;

            // Before the folders are known the divisor is 1, so content progress is 0. An empty
            // folder list gives 0/0 = NaN, which is turned into 0 below; Math.Max then keeps the
            // earlier value.
            int workOrderFolderCount = workOrderFolders?.Count ?? 1;
            double workOrderFolderContentProgress = (double)workOrderFolderContentDownloaded / workOrderFolderCount;

            double overallProgress = ((0.1 * workOrderFoldersProgress) + (0.1 * buildingsProgress) + (0.1 * layerFieldsProgress) + (0.7 * workOrderFolderContentProgress));

            if (double.IsNaN(overallProgress))
                overallProgress = 0;

            // Don't regress.
            Progress = Math.Max(overallProgress, Progress);
        }

        /// <summary>
        /// Fetches all the wanted models from the caches
        /// </summary>
        void DownloadNext()
        {
            // Runs before the IsActivated check, so callbacks that arrive after a cancel still
            // advance the bar.
            UpdateProgress();

            if (IsActivated == false)
                return;

            // Each Download call only starts async work and returns; the check after it ends this
            // pass until that work's handler calls DownloadNext again.
            DownloadWorkOrderFolders();
            if (workOrderFoldersDownloaded == false)
                return;

            DownloadBuildings();
            if (buildingsDownloaded == false)
                return;

            DownloadOrganisation();
            if (organisationDownloaded == false)
                return;

            DownloadLayerFields();
            if (layerFieldsDownloaded == false)
                return;

            DownloadWorkOrderLists();
            // workOrderFolders is set by now, because workOrderFoldersDownloaded is only set by
            // the handler that fills it. With no offline folders, both counters equal 0 = Count,
            // and the chain goes straight to CheckComplete.
            if (workOrderListsDownloaded != workOrderFolders.Count)
                return;

            DownloadWorkOrderFolderContent();
            if (workOrderFolderContentDownloaded != workOrderFolders.Count)
                return;

            CheckComplete();
        }

        void DownloadWorkOrderFolders()
        {
            if (IsActivated == false || workOrderFoldersDownloaded == true)
                return;

            Title = $"{L.T("Downloading project setup")} ...";

            var cache = UserCache.Instance.WorkOrderFolderCache;
            // The handler removes itself on the first CacheChanged, so each cache is observed for
            // exactly one update.
            // A step run again before its answer must not listen twice: each answer would count twice.
            cache.CacheChanged -= WorkOrderFolderCache_CacheChanged;
            cache.CacheChanged += WorkOrderFolderCache_CacheChanged;
            // Every cache step calls Update with the same arguments and treats the next
            // CacheChanged as its answer, whatever the result.
            cache.Update(false, true);
        }

        void WorkOrderFolderCache_CacheChanged(object sender, object e)
        {
            workOrderFoldersDownloaded = true;
            var cache = UserCache.Instance.WorkOrderFolderCache;
            cache.CacheChanged -= WorkOrderFolderCache_CacheChanged;
            // Only folders marked available offline and not headers are taken.
            workOrderFolders = cache.Folders.Where(x => (x.AvailableForOffline == true) && (x.IsHeader == false)).ToList();
            DownloadNext();
        }

        void DownloadBuildings()
        {
            if (IsActivated == false || buildingsDownloaded == true)
                return;

            Detail = Language.Translate("Buildings");
            var cache = BuildingCache.Instance;
            cache.CacheChanged -= BuildingCache_CacheChanged;
            cache.CacheChanged += BuildingCache_CacheChanged;
            cache.Update(false, true);
        }

        void BuildingCache_CacheChanged(object sender, object e)
        {
            // Any CacheChanged counts as done; the handler detaches before re-entering
            // DownloadNext so the next pass does not see it still attached.
            buildingsDownloaded = true;
            var cache = BuildingCache.Instance;
            cache.CacheChanged -= BuildingCache_CacheChanged;
            DownloadNext();
        }

        void DownloadOrganisation()
        {
            if (IsActivated == false || organisationDownloaded == true)
                return;

            Detail = Language.Translate("Organization");

            var cache = UserCache.Instance.OrganisationCache;
            cache.CacheChanged -= OrganisationCache_CacheChanged;
            cache.CacheChanged += OrganisationCache_CacheChanged;
            cache.Update(false, true);
        }

        void OrganisationCache_CacheChanged(object sender, object e)
        {
            organisationDownloaded = true;
            var cache = UserCache.Instance.OrganisationCache;
            cache.CacheChanged -= OrganisationCache_CacheChanged;
            DownloadNext();
        }

        void DownloadLayerFields()
        {
            if (IsActivated == false || layerFieldsDownloaded == true)
                return;

            Detail = Language.Translate("Layer fields");
            var cache = LayerFieldCache.Instance;
            cache.CacheChanged -= LayerFieldCache_CacheChanged;
            cache.CacheChanged += LayerFieldCache_CacheChanged;
            cache.Update(false, true);
        }

        void LayerFieldCache_CacheChanged(object sender, object e)
        {
            layerFieldsDownloaded = true;
            var cache = LayerFieldCache.Instance;
            cache.CacheChanged -= LayerFieldCache_CacheChanged;
            DownloadNext();
        }

        void DownloadWorkOrderLists()
        {
            if (IsActivated == false)
                return;

            // While there exist folders for which we haven't downloaded their
            // outline of work orders ..
            if (workOrderFolders.Count > workOrderListsDownloaded)
            {
                // The work order list cache is shared and serves one folder at a time. Folder is
                // therefore set before Update, and folders are fetched strictly one after another.
                var folder = workOrderFolders[workOrderListsDownloaded];
                Detail = Language.Translate("Work order lists");

                var cache = UserCache.Instance.WorkOrderListCache;
                cache.Folder = folder;
                cache.CacheChanged -= WorkOrderListCache_CacheChanged;
                cache.CacheChanged += WorkOrderListCache_CacheChanged;
                cache.Update(false, true);
            }
        }

        private void WorkOrderListCache_CacheChanged(object sender, object e)
        {
            // Advancing the counter makes the next DownloadNext pass request the following folder,
            // until it equals workOrderFolders.Count.
            workOrderListsDownloaded++;

            var cache = UserCache.Instance.WorkOrderListCache;
            cache.CacheChanged -= WorkOrderListCache_CacheChanged;

            DownloadNext();
        }

        void DownloadWorkOrderFolderContent()
        {
            if (IsActivated == false)
                return;

            // While there exist folders for which we haven't downloaded their
            // full content ..
            if (workOrderFolders.Count > workOrderFolderContentDownloaded)
            {
                var folder = workOrderFolders[workOrderFolderContentDownloaded];

                // When the folder has a header, Detail becomes e.g. "Pumps (North)"; otherwise it
                // is just the folder name.
                string header = UserCache.Instance.WorkOrderFolderCache.GetHeaderOfFolder(folder);
                Title = $"{Language.Translate("Downloading work orders")} ...";
                Detail = folder.Name;

                if (header != null)
                    Detail = $"{folder.Name} ({header})";

                // First callback is the error path, second the success path. On error the counter
                // is not advanced, so a later Begin retries the same folder.
                WS.S.BeginGetOfflinePMFolder(folder.FolderID, (Exception e, System.Xml.Linq.XElement x) =>
                {
                    IsActivated = false;
                    Failed?.Invoke(this, EventArgs.Empty);
                }, (ResponseOfflinePMFolder r) =>
                {
                    // Counted as soon as the response arrives, so progress includes this folder
                    // while its photos are still downloading. DownloadNext itself waits for the
                    // photos.
                    workOrderFolderContentDownloaded++;

                    foreach (var report in r.Reports)
                    {
                        UserCache.Instance.PMReportCache.SaveReport(report.ObjectType,
                                                                    report.MasterID,
                                                                    report.Report,
                                                                    report.WorkOrderMobile,
                                                                    report.TicketMobile);
                    }

                    // A folder without photos moves the chain on at once.
                    if(r.Photos == null || r.Photos.Count == 0)
                    {
                        DownloadNext();
                    }
                    else
                    { 
                        photosTotal = r.Photos.Count;
                        photosDownloaded = 0;

                        foreach (var photo in r.Photos)
                        {
                            // Both the error and the success callback count the photo, so a failed
                            // photo cannot stall the chain. With 3 photos, the third callback to
                            // arrive makes 3 == 3 and calls DownloadNext.
                            PhotoCache.Instance.DownloadAndAdd(photo, (Exception e, string s) =>
                            {
                                if (IsActivated == false)
                                    return;

                                UpdateProgress();
                                bool done = false;
                                lock (photoLocker)
                                {
                                    photosDownloaded++;
                                    done = (photosDownloaded == photosTotal);
                                }
                                if (done)
                                    DownloadNext();

                            }, (List<DataCache.StreamResult> x) =>
                            { 
                                if (IsActivated == false)
                                    return;

                                UpdateProgress();
                                bool done = false;
                                lock (photoLocker)
                                {
                                    photosDownloaded++;
                                    done = (photosDownloaded == photosTotal);
                                }
                                if (done)
                                    DownloadNext();
                            });
                        }
                    }
                });
            }
        }

        private void CheckComplete()
        {
            // Raises Completed at most once per activation. The blank Detail matches the field's
            // initial value.
            if (IsActivated == false)
                return;

            IsActivated = false;
            Completed?.Invoke(this, EventArgs.Empty);
            Detail = " ";
        }

        #endregion

        #region Private fields

        ICommand cancelCommand;

        string title;
        string detail = " ";

        double progress;
        bool isActivated;

        #endregion
    }
}
