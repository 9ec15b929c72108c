/*
 * Lists estates from a RoomOfflineViewModel, one switch row each, and reports the chosen estate
 * ids through StartDownload. The view model owns the selection: rows read it when built and write
 * it back when switched, so choices survive a refresh that rebuilds the rows. Load sends a copy of
 * the selected ids; Cancel sends an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Extensions;
using FM.Service;
using FMApp.Common.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
    /// <summary>
    /// The estates whose rooms can be fetched for offline use, each with a switch; Load hands the
    /// ticked estate ids to StartDownload.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoomOfflinePage : ContentPage
    {
        public event EventHandler<List<int>> StartDownload;

        readonly RoomOfflineViewModel ViewModel;

        public RoomOfflinePage()
        {
            ViewModel = new RoomOfflineViewModel();
            this.SetViewModel(ViewModel);
            BindingContext = ViewModel;
            ViewModel.EstatesReceived += ViewModel_EstatesReceived;
            ViewModel.LoadClicked += ViewModel_LoadClicked;
            InitializeComponent();
            // Called last, so EstatesReceived finds its handler attached and EstateView built.
            ViewModel.Update();
        }

        void ViewModel_EstatesReceived(object sender, List<MobileEstate> estates)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ViewModel.IsPullingToRefresh = false;
                // Stops the pull-to-refresh state and records how many estates came. The rows are
                // then rebuilt with switches set from the current selection.
                ViewModel.FetchedEstates = estates.Count;
                EstateView.ItemsSource = estates
                    .Select(estate => new EstateRow(ViewModel, estate, ViewModel.SelectedEstateIds.Contains(estate.MasterID)))
                    .ToList();
            });
        }

        void ViewModel_LoadClicked(object sender, EventArgs e)
        {
            // ToList hands out a new list, so later switching doesn't change what the receiver
            // got.
            StartDownload?.Invoke(this, ViewModel.SelectedEstateIds.ToList());
        }

        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selected item keeps a tapped row from staying highlighted; only the
            // switch changes the choice.
            EstateView.SelectedItem = null;
        }

        void Cancel_Clicked(object sender, EventArgs e)
        {
            // Closing without a selection downloads nothing.
            StartDownload?.Invoke(this, new List<int>());
        }

        /// <summary>One estate row; switching it adds or removes the estate from the selection.</summary>
        class EstateRow
        {
            readonly RoomOfflineViewModel viewModel;
            readonly MobileEstate estate;
            bool selected;

            public EstateRow(RoomOfflineViewModel viewModel, MobileEstate estate, bool selected)
            {
                this.viewModel = viewModel;
                this.estate = estate;
                this.selected = selected;
            }

            public string Name => estate.Name;

            public bool Selected
            {
                get => selected;
                // Every change, including one made through the switch binding, is passed to the
                // view model, so the row's flag and the shared selection stay in step.
                set
                {
                    selected = value;
                    viewModel.UpdateSelection(estate, value);
                }
            }
        }
    }
}
