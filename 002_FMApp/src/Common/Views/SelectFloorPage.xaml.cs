/*
 * Shows a popup listing a building's floors through SelectFloorViewModel, filters the list as
 * search text changes, and reports the picked floor through FloorSelected. Picking a floor other
 * than the last used one also stores it in the user config and clears the last used room.
 */
using System;
using FM.Common.Caching;
using FM.Service;
using FMApp.Common.ViewModels;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SelectFloorPage : PopupPage
	{
		public SelectFloorViewModel ViewModel;
		public event EventHandler<FloorInfo> FloorSelected;
		public SelectFloorPage(int buildingMasterId, int? selectedMasterID, bool showAllFloors)
		{
			this.ViewModel = new SelectFloorViewModel(buildingMasterId, selectedMasterID, showAllFloors);
			this.BindingContext = this.ViewModel;
			this.InitializeComponent();
		}

		void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			var floor = e.SelectedItem as FloorInfo;
			// A null or non-FloorInfo selection returns before the cache is touched or the event
			// is raised.
			if (floor == null) return;
			// Only a change of floor resets the room to 0 and saves, so picking the same floor
			// again keeps the stored room.
			if (floor.MasterID != UserCache.Instance.Config.LastUsedFloorMasterID)
			{
				UserCache.Instance.Config.LastUsedFloorMasterID = floor.MasterID;
				UserCache.Instance.Config.LastUsedRoomMasterID = 0;
				UserCache.Instance.Config.Save();
			}
			if (FloorSelected != null) FloorSelected(this, floor);
		}

		void SearchTextChanged(object sender, TextChangedEventArgs args)
		{
			this.ViewModel.PerformSearch(args.NewTextValue);
		}

		/// <summary>
		/// Filtering already runs on every keystroke in SearchTextChanged, so pressing search only
		/// unfocuses the bar.
		/// </summary>
		void SearchButtonPressed(object sender, EventArgs e)
		{
			(sender as Xamarin.Forms.SearchBar)?.Unfocus();
		}
	}
}
