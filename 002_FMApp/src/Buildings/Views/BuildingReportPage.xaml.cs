/*
 * Shows a building report through a BuildingReportViewModel and turns its events into navigation.
 * The view model's edit request opens EditBuildingPage modally inside an ExtendedNavigationPage.
 * An edit reported by either the view model or that page re-raises this page's BuildingEdited with
 * null arguments, and a deletion pops this page on the main thread.
 */
using System;
using Xamarin.Forms;
using FMApp.Common.ViewModels;
using FMApp.Models;
using Common.Extensions;
using Common.Controls;
using FMApp.Common.Views;

namespace FMApp.Buildings.Views
{
    public class BuildingReportPage : FMReportPage
    {
        BuildingReportViewModel BuildingViewModel;

        public event EventHandler BuildingEdited;

        public BuildingReportPage (int masterId, string title) 
            : base (new BuildingReportViewModel (masterId, title))
        {
            BuildingViewModel = (BuildingReportViewModel) ViewModel;
			BuildingViewModel.BuildingDeleted += BuildingViewModel_BuildingDeleted;
            BuildingViewModel.BuildingEdited += BuildingViewModel_BuildingEdited;
            BuildingViewModel.EditClicked += EditClicked;
		}

		async void EditClicked (object sender, EventArgs e)
		{
            // A new edit page is created for each click, so each one gets its own EditBuildingSent
            // subscription.
            var editBuildingPage = new EditBuildingPage(BuildingViewModel.Building.MasterID);
            editBuildingPage.EditBuildingSent += BuildingViewModel_BuildingEdited;
            await Navigation.PushModalAsyncFixed (new ExtendedNavigationPage (editBuildingPage));
		}

        void BuildingViewModel_BuildingEdited(object sender, EventArgs e)
        {
            BuildingEdited?.Invoke(this, null);
        }

        private void BuildingViewModel_BuildingDeleted(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() => Navigation.PopAsyncFixed());
		}
	}

}
