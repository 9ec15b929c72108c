/*
 * Base view model for a report screen that turns user actions into events instead of navigating by
 * itself. Its commands raise Reply, Edit and QrStop events, and NavigateToPage, NavigateToPopup,
 * PopPage and PopPopupPage only raise request events that the owning view must handle. Subclasses
 * load data through LoadReport and UpdateBusy, which Update calls in that order, and pass the
 * finished report to DispatchReportReady. LineTapped opens a map point, an asset report, a
 * downloaded PDF or an external link depending on the tapped line's type, and the urlClicked flag
 * blocks a second link tap while one is being handled.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Common;
using Common.Caching;
using Common.DependencyServices;
using Common.Utilities;
using Common.ViewModels;
using Common.Views;
using Calbedex.Shared.Geometry2D;
using FM.Common.Caching;
using FM.Common.Models;
using FM.Common.ViewModels;
using FM.Common.Views;
using FM.Service;
using FMApp.Assets.Views;
using FMApp.Common.Views;
using FMApp.DependencyServices;
using FMApp.Models;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// Derived classes must supply ShowEdit, Actions, LoadReport, UpdateBusy and GetPDFReportURL.
    /// PerformAction, GetDrawingPage and RefreshOnAsset have overridable defaults.
    /// </summary>
    public abstract class FMReportViewModelBase : ViewModelBase
    {
        public WorkOrderCompactItem WorkOrder;
        public int MasterID;
        /// <summary>
        /// Set only by DispatchReportReady, so it stays null until a subclass dispatches a report.
        /// </summary>
        public ViewReport Report;
        /// <summary>
        /// All events are raised with a null-conditional invoke, so with no subscriber the action
        /// is dropped without error.
        /// </summary>
        public event EventHandler QrStopClicked;
        public event EventHandler PopPageRequested;
        public event EventHandler PopPopupPageRequested;
        public event EventHandler EditClicked;
        public event EventHandler<ViewReport> ReportReady;
        public event EventHandler ReplyClicked;
        public event EventHandler ContactIncludedChanged;
        /// <summary>
        /// Navigation requests carry the page to show, and the subscriber decides how to push it.
        /// </summary>
        public event EventHandler<Page> NavigateToPageRequested;
        public event EventHandler<PopupPage> NavigateToPopupRequested;
        public event EventHandler<Page> NavigateToPageModalRequested;

        private ICommand _downloadCommand;
        private ICommand _replyCommand;
        private ICommand _contactCommand;
        private ICommand _editCommand;
        private ICommand _qrStopCommand;
        private bool _IsContactIncluded;
        private bool _hasOutboxItem;
        private bool _hasTimerStarted;
        /// <summary>
        /// Starts at a zero clock so a bound label shows a value before any timer update.
        /// </summary>
        private string _currentTimer = "00:00:00";
        private bool _showReplyButton;
        private string _message;
        /// <summary>
        /// Set while a URL line is being handled. It is cleared when a PDF download completes or
        /// fails, or right after a non-PDF link is handled.
        /// </summary>
        private bool urlClicked;

        protected FMReportViewModelBase()
        {
            // Pull-to-refresh raises IsPullingToRefresh before updating. RefreshCommand calls
            // Update with loadFromCache left false.
            PullToRefreshCommand = new ClickCommand(PullToRefresh);
            RefreshCommand = new ClickCommand(() => Update());
            
            // Reply, Edit and QrStop only forward to their events. ContactCommand and
            // DownloadCommand are not assigned here and stay null unless set elsewhere.
            ReplyCommand = new ClickCommand(() =>
            {
                ReplyClicked?.Invoke(this, EventArgs.Empty);
            });

            EditCommand = new ClickCommand(() =>
            {
                EditClicked?.Invoke(this, EventArgs.Empty);
            });

            QrStopCommand = new ClickCommand(() =>
            {
                QrStopClicked?.Invoke(this, EventArgs.Empty);
            });

            // A localized default, so Message is never null after construction.
            Message = L.T("The work order has an update in the outbox.");
        }

        /// <summary>
        /// Each command property compares with Equals and raises PropertyChanged only when the
        /// reference changes.
        /// </summary>
        public ICommand DownloadCommand
        {
            get => _downloadCommand;
            private set
            {
                if (Equals(_downloadCommand, value))
                    return;

                _downloadCommand = value;
                OnPropertyChanged(nameof(DownloadCommand));
            }
        }

        public ICommand ReplyCommand
        {
            get => _replyCommand;
            private set
            {
                if (Equals(_replyCommand, value))
                    return;

                _replyCommand = value;
                OnPropertyChanged(nameof(ReplyCommand));
            }
        }

        /// <summary>
        /// Contact, Edit and QrStop have public setters, so a subclass or view can replace the
        /// command built in the constructor.
        /// </summary>
        public ICommand ContactCommand
        {
            get => _contactCommand;
            set
            {
                if (Equals(_contactCommand, value))
                    return;

                _contactCommand = value;
                OnPropertyChanged(nameof(ContactCommand));
            }
        }

        public ICommand EditCommand
        {
            get => _editCommand;
            set
            {
                if (Equals(_editCommand, value))
                    return;

                _editCommand = value;
                OnPropertyChanged(nameof(EditCommand));
            }
        }

        public ICommand QrStopCommand
        {
            get => _qrStopCommand;
            set
            {
                if (Equals(_qrStopCommand, value))
                    return;

                _qrStopCommand = value;
                OnPropertyChanged(nameof(QrStopCommand));
            }
        }

        public bool IsContactIncluded
        {
            get => _IsContactIncluded;
            set
            {
                if (_IsContactIncluded == value)
                    return;

                _IsContactIncluded = value;
                OnPropertyChanged(nameof(IsContactIncluded));
                // Raised after PropertyChanged and only on a real change, so setting the same
                // value twice fires it once.
                ContactIncludedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public abstract bool ShowEdit { get; }

        public abstract string[] Actions { get; }

        public bool HasOutboxItem
        {
            get => _hasOutboxItem;

            set
            {
                if (_hasOutboxItem == value)
                    return;

                _hasOutboxItem = value;
                OnPropertyChanged(nameof(HasOutboxItem));
            }
        }

        public bool HasTimerStarted
        {
            get => _hasTimerStarted;

            set
            {
                if (_hasTimerStarted == value)
                    return;

                _hasTimerStarted = value;
                OnPropertyChanged(nameof(HasTimerStarted));
            }
        }

        public string CurrentTimer
        {
            get => _currentTimer;

            set
            {
                // Ordinal comparison, so a timer string that differs only in culture-sensitive
                // ways still counts as a change.
                if (string.Equals(_currentTimer, value, StringComparison.Ordinal))
                    return;

                _currentTimer = value;
                OnPropertyChanged(nameof(CurrentTimer));
            }
        }

        public bool ShowReplyButton
        {
            get => _showReplyButton;
            set
            {
                if (_showReplyButton == value)
                    return;

                _showReplyButton = value;
                OnPropertyChanged(nameof(ShowReplyButton));
            }
        }

        public string Message
        {
            get => _message;
            set
            {
                if (string.Equals(_message, value, StringComparison.Ordinal))
                    return;

                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        public virtual Page GetDrawingPage(BimSelection selection, Mode mode)
        {
            // The default drawing page passes false for both trailing flags, and overrides can
            // change them.
            return new DrawingPage(selection, mode, false, false);
        }

        /// <summary>
        /// The default does nothing. With no await, the returned task completes immediately.
        /// </summary>
        public virtual async Task PerformAction(Page page, string action)
        {
        }


        /// <summary>
        /// Being async void, callers cannot await it, and the PDF branch returns to the caller at
        /// its first await while the download continues.
        /// </summary>
        public virtual async void LineTapped(FMReportLine line)
        {
            Page page = null;

            switch (line.LineType)
            {
                case ReportLineTypeEnum.Location:
                    // LinkValue is expected as "x;y" parsed with the invariant culture, so
                    // "12.5;3.25" becomes Double2(12.5, 3.25). A missing second part or
                    // non-numeric text throws.
                    string[] array = line.LinkValue.Split(';');
                    Double2 point = new Double2(double.Parse(array[0], System.Globalization.CultureInfo.InvariantCulture), 
                                    double.Parse(array[1], System.Globalization.CultureInfo.InvariantCulture));
                    page = new SelectLocationPage(new SelectLocationPageSettings(SelectLocationType.MapPoint, LocationContext.MyLocation), 0, point);
                    NavigateToPage(page);
                    break;

                case ReportLineTypeEnum.Asset:
                    // Uses the first MasterID, so the line needs at least one. Disappearing is
                    // hooked so the subclass can refresh when the user leaves the asset page.
                    page = new AssetReportPage(line.MasterIDs[0], line.Value);
                    page.Disappearing += RefreshOnAsset;
                    NavigateToPage(page);
                    break;
                case ReportLineTypeEnum.Url:
                    // A blank link, or a tap while another link is in flight, is ignored.
                    if (!string.IsNullOrWhiteSpace(line.LinkValue) && !urlClicked)
                    {
                        urlClicked = true;
                        if (!line.LinkValue.StartsWith("http"))
                        {
                            line.LinkValue = "http://" + line.LinkValue;
                        }
                        // The PDF check looks at the display Value, not at LinkValue.
                        if (line.Value.Contains(".pdf"))
                        {
                            // An activity popup covers the download, and both the success and
                            // failure callbacks pop it.
                            NavigateToPopup(new ActivityPopupPage(new LoadDrawingViewModel()));

                            await new SimpleHttpClient().DownloadStreamAsync(line.LinkValue.HTTPSify(), async stream =>
                            {
                                PopPopupPage();
                                // The local path comes from the line's Value. The stream is
                                // written to disk before the viewer page is built.
                                var filePath = DataCache.Instance.GetLocalFilePath(line.Value);
                                DependencyServiceFactory.FileSystem.WriteStream(filePath, stream);
                                // Page creation and navigation are moved to the main thread
                                // because the download callback may run elsewhere.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    var viewModel = new PDFViewerViewModel(line.Value, line.Value);
                                    page = new PDFViewerPage(viewModel);
                                    urlClicked = false;
                                    NavigateToPage(page);
                                });
                            }, e =>
                            {
                                // On failure the popup is closed and the flag is reset, and
                                // nothing is shown to the user.
                                PopPopupPage();
                                urlClicked = false;
                            });
                        }
                        else
                        {
                            // Only absolute URIs are opened. The flag is reset whether or not
                            // parsing succeeded.
                            if (Uri.TryCreate(line.LinkValue, UriKind.Absolute, out var uri))
                            {
                                Device.OpenUri(uri);
                            }
                            urlClicked = false;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        protected abstract void LoadReport(bool loadFromCache = false);
        protected abstract void UpdateBusy();
        /// <summary>
        /// Results come back through the completed and failed callbacks rather than a return value.
        /// </summary>
        public abstract void GetPDFReportURL(bool isInternal, Action<string> completed, Action<string> failed);

        /// <summary>
        /// No-op hook called when an asset page opened from a line disappears.
        /// </summary>
        protected virtual void RefreshOnAsset(object sender, EventArgs e)
        {
        }

        public void DispatchReportReady(ViewReport report)
        {
            // Report is stored before the event so handlers can read it from the view model as
            // well as from the argument.
            Report = report;
            ReportReady?.Invoke(this, report);
        }

        private void PullToRefresh()
        {
            IsPullingToRefresh = true;
            Update();
        }

        public void Update(bool loadFromCache = false)
        {
            // LoadReport runs first so UpdateBusy can reflect whatever loading state it started.
            LoadReport(loadFromCache);
            UpdateBusy();
        }

        public void NavigateToPage(Page page)
        {
            NavigateToPageRequested?.Invoke(this, page);
        }

        public void NavigateToPageModal(Page page)
        {
            NavigateToPageModalRequested?.Invoke(this, page);
        }

        public void NavigateToPopup(PopupPage page)
        {
            NavigateToPopupRequested?.Invoke(this, page);
        }

        public void PopPage()
        {
            // The pop events pass null as their EventArgs.
            PopPageRequested?.Invoke(this, null);
        }

        public void PopPopupPage()
        {
            PopPopupPageRequested?.Invoke(this, null);
        }
    }
}
