/*
 * Lists assets for one filter, classification and folder, and lets the user search, open a report
 * for an asset, or add a new one. The view model does the loading and searching, and this page
 * turns its events and user input into navigation. Adding goes through a modal page whose
 * AddAssetSent event forces a full reload. Each later return to the page refreshes the list.
 */
using System;
using Xamarin.Forms;
using FM.Service;
using FMApp.Assets.ViewModels;
using Common.Extensions;

namespace FMApp.Assets.Views
{
    public partial class AssetListPage : ContentPage
    {
        public AssetListViewModel ViewModel;
        //Added to inform us of the building to add the new asset to
        public Int32? BuildingMasterID;

        /// <summary>
        /// Stays true until the first OnAppearing, so the first appearance does not reload on top
        /// of the constructor's Update(true).
        /// </summary>
        bool justCreated = true;

        public AssetListPage(AssetFilter filter, int classificationMasterId, string folderName)
        {
            ViewModel = new AssetListViewModel(filter, classificationMasterId, folderName);
            BindingContext = ViewModel;

            ViewModel.NewAsset += NewAsset_Clicked;
            ViewModel.Update(true);

            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, global::Common.Utilities.Language.Translate("Back", null));
        }

        private void SearchTextChanged(object sender, TextChangedEventArgs args)
        {
            ViewModel.PerformSearch(args.NewTextValue);
        }

        private void SearchButtonPressed(object sender, EventArgs e)
        {
            (sender as SearchBar).Unfocus();
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection in OnAppearing raises this handler again with no item, and
            // this check stops that from opening a report.
            if (AssetView.SelectedItem != null)
            {
                var assetListItem = AssetView.SelectedItem as AssetListItem;
                await Navigation.PushAsyncFixed(new AssetReportPage(assetListItem.MasterID, assetListItem.Name));
            }
        }

        private async void NewAsset_Clicked(object sender, EventArgs e)
        {
            // When BuildingMasterID is null, the new asset keeps whatever building GetNewAsset
            // gave it.
            var newAsset = ViewModel.GetNewAsset();

            //Note: If we want to set the building for add came from the Building Task Panel, set it here
            if (BuildingMasterID.HasValue)
                newAsset.RelatedBuildingMasterID = BuildingMasterID.Value;

            var addAssetPage = new AddAssetPage(newAsset, true);
            // Lets the list run a forced reload once the add page reports that it has sent the
            // asset.
            addAssetPage.AddAssetSent += AssetAdded;

            await Navigation.PushModalAsyncFixed(new global::Common.Controls.ExtendedNavigationPage(addAssetPage));
        }

        void AssetAdded(object sender, EventArgs eventArgs)
        {
            //Force a reload
            ViewModel.Update(true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Later appearances, such as after returning from a report or the add page, refresh
            // with Update(false).
            if (!justCreated)
            {
                ViewModel.Update(false);
            }

            justCreated = false;

            //Force de-select
            AssetView.SelectedItem = null;
        }
    }
}
