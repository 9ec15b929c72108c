using System;
using Common.Extensions;
using Common.Utilities;
using FM.Service;
using FMApp.Assets.ViewModels;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Assets.Views
{
    /// <summary>
    /// The work orders of one kind related to an asset (history, upcoming, recurring, service
    /// agreements); a tapped row opens its work order report.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetRelatedObjectsListPage : ContentPage
    {
        readonly AssetRelatedObjectsListViewModel ViewModel;
        bool justCreated = true;

        public AssetRelatedObjectsListPage(AssetMobile asset, AssetRelatedObjectsListType type)
        {
            ViewModel = new AssetRelatedObjectsListViewModel(asset, type);
            this.SetViewModel(ViewModel);
            BindingContext = ViewModel;
            ViewModel.OKClicked += (sender, e) => Navigation.PopAsyncFixed();
            InitializeComponent();

            // The stored copy shows at once; the cache then asks the server for the current lists.
            ViewModel.Update(true);
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
        }

        void SearchTextChanged(object sender, TextChangedEventArgs args)
        {
            ViewModel.PerformSearch(args.NewTextValue);
        }

        void SearchButtonPressed(object sender, EventArgs e)
        {
            (sender as SearchBar).Unfocus();
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is WorkOrderListItem item)
            {
                WorkOrderView.SelectedItem = null;
                await Navigation.PushAsyncFixed(new PMReportPage(new PMReportViewModel(item)));
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A report opened from here may have changed the work order; the cache re-reads it.
            if (!justCreated)
            {
                ViewModel.Poke();
            }
            justCreated = false;
        }
    }
}
