/*
 * Shows a searchable list from SelectAssetViewModel, built from the building, room and asset
 * master ids. Search text goes to the view model, and a tapped row is handed to AssetSelected
 * subscribers.
 */
using System;
using Common.Extensions;
using FM.Service;
using FMApp.Common.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
	/// <summary>
	/// Picks a building part of a building or room; the first row ("No building part") clears the
	/// choice.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectAssetPage : ContentPage
	{
		readonly SelectAssetViewModel ViewModel;

		public event EventHandler<AssetItem> AssetSelected;

		public SelectAssetPage(int buildingMasterId, int roomMasterId, int assetMasterId)
		{
			ViewModel = new SelectAssetViewModel(buildingMasterId, roomMasterId, assetMasterId);
			this.SetViewModel(ViewModel);
			BindingContext = ViewModel;
			InitializeComponent();
		}

		void SearchTextChanged(object sender, TextChangedEventArgs e)
		{
			ViewModel.PerformSearch(e.NewTextValue);
		}

		void AssetView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			// The highlight is cleared before the row is handled, so a tapped row does not stay
			// marked.
			AssetView.SelectedItem = null;
			// A tapped row that is not an AssetListItem raises nothing.
			if (e.Item is FMApp.Common.ViewModels.AssetListItem item)
				AssetSelected?.Invoke(this, item);
		}
	}
}
