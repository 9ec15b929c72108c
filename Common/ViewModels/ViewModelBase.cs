using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Common.Utilities;
using Xamarin.Forms;

namespace Common.ViewModels
{
    /// <summary>
    /// Base of every view model: change notification, the page title, the busy and pull-to-refresh
    /// flags, and the no-data state (NoData, ShowNoData, NoDataText, NoDataDetail) that pages show
    /// in place of their content.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        string pageTitle;
        bool isBusy;
        bool isPullingToRefresh;
        bool noData;
        bool showNoData;
        string noDataText;
        string noDataDetail;
        string statusText;
        ICommand refreshCommand;
        ICommand pullToRefreshCommand;

        public virtual string PageTitle
        {
            get => pageTitle;
            set => Set(ref pageTitle, value);
        }

        public bool IsBusy
        {
            get => isBusy;
            set => Set(ref isBusy, value);
        }

        /// <summary>Bound to a list's IsRefreshing; set by the pull gesture, cleared when an update ends.</summary>
        public bool IsPullingToRefresh
        {
            get => isPullingToRefresh;
            set => Set(ref isPullingToRefresh, value);
        }

        /// <summary>Whether there is nothing to show; ShowNoData follows it on SetStatusChanged.</summary>
        public bool NoData
        {
            get => noData;
            set => Set(ref noData, value);
        }

        public bool ShowNoData
        {
            get => showNoData;
            set
            {
                if (Set(ref showNoData, value))
                    OnPropertyChanged(nameof(ShowData));
            }
        }

        public bool ShowData => !ShowNoData;

        public string NoDataText
        {
            get => noDataText;
            set => Set(ref noDataText, value);
        }

        public string NoDataDetail
        {
            get => noDataDetail;
            set => Set(ref noDataDetail, value);
        }

        public string StatusText
        {
            get => statusText;
            set => Set(ref statusText, value);
        }

        /// <summary>The command of the Update button shown with the no-data text.</summary>
        public ICommand RefreshCommand
        {
            get => refreshCommand;
            set => Set(ref refreshCommand, value);
        }

        public ICommand PullToRefreshCommand
        {
            get => pullToRefreshCommand;
            set => Set(ref pullToRefreshCommand, value);
        }

        /// <summary>Alerts and navigation on the page currently shown.</summary>
        public ViewModelNavigation Navigation { get; } = new ViewModelNavigation();

        public string T(string text) => L.T(text);

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool Set<TValue>(ref TValue field, TValue value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>Called when the page leaves for good; subclasses detach from shared caches here.</summary>
        public virtual void DisposeViewModel()
        {
            PropertyChanged = null;
        }

        /// <summary>Shows the no-data overlay exactly when NoData is set.</summary>
        public void SetStatusChanged()
        {
            ShowNoData = NoData;
            OnPropertyChanged(nameof(NoDataText));
            OnPropertyChanged(nameof(NoDataDetail));
        }

        /// <summary>A drawing could not be loaded: the overlay shows the error instead of the drawing.</summary>
        public void SetDrawingError()
        {
            IsBusy = false;
            NoData = true;
            NoDataText = L.T("The drawing could not be loaded");
            NoDataDetail = "";
            SetStatusChanged();
        }

        /// <summary>
        /// Status of a view model that loads by itself: busy, failed, or no rows (NoData set by the caller).
        /// </summary>
        public void UpdateNoData(bool updateFailed, bool isBusy, string noDataText)
        {
            ApplyStatus(isBusy, updateFailed ? L.T("The update failed") : null, noDataText, "", false);
        }

        /// <summary>
        /// Status from a cache; NoData is set by the caller. skipCode leaves the error message out of
        /// the detail; keepDataOnFailure shows the rows kept from before when an update fails.
        /// </summary>
        public void UpdateNoData(ICacheStatus cache, bool skipCode = false, string noDataText = "No data", string noDataDetail = "", bool keepDataOnFailure = false)
        {
            ApplyStatus(cache?.Updating == true, ErrorText(cache, skipCode), noDataText, noDataDetail, keepDataOnFailure);
        }

        /// <summary>
        /// As UpdateNoData, with a text of its own while the cache fills for the first time (busy, no rows).
        /// </summary>
        public void UpdateNoData(ICacheStatus cache, bool skipCode, string messageIfNoRows, string messageDuringInitialOfflineUpdate)
        {
            var busy = cache?.Updating == true;
            ApplyStatus(busy, ErrorText(cache, skipCode), busy ? messageDuringInitialOfflineUpdate : messageIfNoRows, "", false);
        }

        static string ErrorText(ICacheStatus cache, bool skipCode)
        {
            if (cache?.LastError == null)
                return null;
            return skipCode ? L.T("The update failed") : L.T("The update failed") + ": " + cache.LastError.Message;
        }

        /// <summary>
        /// Sets the busy flags and the overlay: after a failed update it shows the error (over the rows
        /// too, unless keepDataOnFailure), otherwise the no-data text when there are no rows.
        /// </summary>
        protected void ApplyStatus(bool busy, string error, string noDataText, string noDataDetail, bool keepDataOnFailure)
        {
            IsBusy = busy;
            if (!busy)
                IsPullingToRefresh = false;

            if (error != null && !busy)
            {
                NoDataText = L.T("No data");
                NoDataDetail = error;
                ShowNoData = NoData || !keepDataOnFailure;
            }
            else
            {
                NoDataText = string.IsNullOrEmpty(noDataText) ? "" : L.T(noDataText);
                NoDataDetail = string.IsNullOrEmpty(noDataDetail) ? "" : L.T(noDataDetail);
                ShowNoData = NoData;
            }
        }

        /// <summary>
        /// ApplyStatus for a cache-backed list: NoData follows whether any rows are shown.
        /// </summary>
        protected void UpdateNoDataWithDefaultBehaviour(ICacheStatus cache, string noDataText, string noDataDetail = "", bool keepDataOnFailure = false)
        {
            NoData = !HasRows;
            ApplyStatus(cache?.Updating == true, ErrorText(cache, false), noDataText, noDataDetail, keepDataOnFailure);
        }

        /// <summary>Whether the view model has rows to show; lists override it.</summary>
        protected virtual bool HasRows => !NoData;
    }

    /// <summary>
    /// What a view model can do with the page on screen: alerts and pushes go to the top page of the
    /// application's main page (its modal stack, navigation stack and current tab).
    /// </summary>
    public class ViewModelNavigation
    {
        public Page CurrentPage
        {
            get
            {
                var page = Application.Current?.MainPage;
                if (page == null)
                    return null;
                if (page.Navigation.ModalStack.Count > 0)
                    page = page.Navigation.ModalStack[page.Navigation.ModalStack.Count - 1];
                while (true)
                {
                    if (page is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                        page = navigationPage.CurrentPage;
                    else if (page is TabbedPage tabbedPage && tabbedPage.CurrentPage != null)
                        page = tabbedPage.CurrentPage;
                    else
                        return page;
                }
            }
        }

        Page Required => CurrentPage ?? throw new InvalidOperationException("No page is shown.");

        public Task DisplayAlert(string title, string message, string cancel) => Required.DisplayAlert(title, message, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => Required.DisplayAlert(title, message, accept, cancel);

        public Task PushAsync(Page page) => Required.Navigation.PushAsync(page);

        public Task PushModalAsync(Page page) => Required.Navigation.PushModalAsync(page);
    }
}
