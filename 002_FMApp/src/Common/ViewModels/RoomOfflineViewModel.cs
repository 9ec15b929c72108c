/*
 * Lets the user pick estates whose rooms should be fetched for offline use. Update asks the server
 * for the estate list, hands it to EstatesReceived and refreshes the no-data state.
 * UpdateSelection maintains the chosen estate IDs. LoadCommand only raises LoadClicked and leaves
 * the download itself to the subscriber.
 */
using Common.Utilities;
using Common.ViewModels;
using FM.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace FMApp.Common.ViewModels
{
    public class RoomOfflineViewModel : ViewModelBase
    {
        public event EventHandler<List<MobileEstate>> EstatesReceived;
        public event EventHandler LoadClicked;

        #region Fields

        private object loadLock;

        #endregion

        public RoomOfflineViewModel()
        {
            PageTitle = L.T("Fetch rooms for offline use");

            PullToRefreshCommand = new Xamarin.Forms.Command(PullToRefresh);
            LoadCommand = new Xamarin.Forms.Command((x) =>
            {
                LoadClicked?.Invoke(this, EventArgs.Empty);
            });
        }

        private void PullToRefresh()
        {
            // Update returns at once while a request is running, so a pull during loading starts
            // no second request.
            IsPullingToRefresh = true;
            Update();
        }

        #region Data

        private List<MobileEstate> Estates = new List<MobileEstate>();
        bool UpdateFailed = false;
        public List<int> SelectedEstateIds = new List<int>();

        /// <summary>
        /// On failure Estates keeps the previous list, so NoData reflects the last successful load
        /// while UpdateFailed is set.
        /// </summary>
        public void Update()
        {
            if (IsBusy)
                return;

            UpdateFailed = false;
            IsBusy = true;
            WS.S.BeginGetEstatesForRooms((ex, xml) =>
            {
                UpdateFailed = true;
                IsBusy = false;
                UpdateBusy();
            }, x =>
            {
                // EstatesReceived fires before IsBusy clears, so subscribers get the list while
                // the view model still reports busy.
                Estates = x;
                EstatesReceived?.Invoke(this, Estates);
                IsBusy = false;
                UpdateBusy();
            });
        }

        void UpdateBusy()
        {
            // NoData comes from the stored list, and UpdateNoData gets the failure and busy flags
            // plus the text shown for an empty result.
            NoData = !Estates.Any();
            UpdateNoData(UpdateFailed, IsBusy, L.T("No estates"));
        }

        #endregion

        #region Actions

        #region LoadCommand

        private ICommand _LoadCommand;
        public ICommand LoadCommand
        {
            get { return _LoadCommand; }
            set
            {
                if (object.Equals(_LoadCommand, value))
                    return;
                _LoadCommand = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #endregion

        #region State

        #region FetchedEstates

        private int _FetchedEstates;
        public int FetchedEstates
        {
            get { return _FetchedEstates; }
            set
            {
                if (value == _FetchedEstates)
                    return;
                _FetchedEstates = value;
                OnPropertyChanged();
            }
        }

        #endregion

        /// <summary>
        /// Adding an ID already present or removing one that is absent does nothing, so the list
        /// holds each estate MasterID at most once.
        /// </summary>
        public void UpdateSelection(MobileEstate estate, bool include)
        {
            if (include && !SelectedEstateIds.Contains(estate.MasterID))
                SelectedEstateIds.Add(estate.MasterID);
            if (!include && SelectedEstateIds.Contains(estate.MasterID))
                SelectedEstateIds.Remove(estate.MasterID);
        }

        #endregion
    }
}
