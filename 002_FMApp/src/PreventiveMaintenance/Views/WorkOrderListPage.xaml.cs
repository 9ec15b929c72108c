using System;
using Common.Controls;
using Common.Extensions;
using Common.Utilities;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Common.ViewModels;
using FMApp.Common.Views;
using FMApp.PreventiveMaintenance.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Filter = FMApp.Common.Models.Filter;

namespace FMApp.PreventiveMaintenance.Views
{
	/// <summary>
	/// The work orders or reports of one folder, grouped under header rows; a tapped work order
	/// opens its report.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WorkOrderListPage : ContentPage
	{
		readonly WorkOrderListViewModel ViewModel;
		bool justCreated = true;

		/// <summary>The building the list was opened from; a new work order is placed on it.</summary>
		public Building Building;

		public WorkOrderListPage(WorkOrderFolder folder, Filter filter = null)
		{
			ViewModel = new WorkOrderListViewModel(folder, filter);
			this.SetViewModel(ViewModel);
			BindingContext = ViewModel;
			ViewModel.NewWorkOrder += ViewModel_NewWorkOrder;
			ViewModel.FilterClicked += ViewModel_FilterClicked;
			ViewModel.ClearFilterClicked += ViewModel_ClearFilterClicked;

			InitializeComponent();

			// Only internal users with edit rights may create work orders.
			var settings = UserCache.Instance.Settings;
			AddFAB.IsVisible = !settings.IsExternal && settings.AllowEditPreventiveMaintenance;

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
			// Header rows carry no work order (MasterID 0) and open nothing.
			if (e.SelectedItem is WorkOrderCompactItem item && item.MasterID != 0)
			{
				await Navigation.PushAsyncFixed(new PMReportPage(new PMReportViewModel(item)));
			}
			WorkOrderView.SelectedItem = null;
		}

		void ViewModel_NewWorkOrder(object sender, EventArgs e)
		{
			var workOrder = RpcUtilities.GetEmptyWorkOrder();
			if (Building != null)
				workOrder.RelatedBuildingMasterID = Building.MasterID;
			Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new EditWorkOrderPage(workOrder, WorkOrderMobileAction.Insert)));
		}

		void ViewModel_FilterClicked(object sender, EventArgs e)
		{
			var page = new FilterPage(ViewModel.FmFilter, FilterType.WorkOrderFilter, ViewModel.Folder.FolderType);
			page.FilterSelected += FilterSelected;
			Navigation.PushAsyncFixed(page);
		}

		void FilterSelected(object sender, Filter filter)
		{
			ViewModel.FmFilter = filter;
			ViewModel.FilterText = filter.ToString();
			ViewModel.ShowFilterBar = filter.IsFiltering();
			Navigation.PopAsyncFixed();
		}

		void ViewModel_ClearFilterClicked(object sender, EventArgs e)
		{
			ViewModel.FmFilter = new Filter();
			ViewModel.ShowFilterBar = false;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Returning from a report or the editor asks the cache for changes made meanwhile.
			if (!justCreated)
			{
				ViewModel.Poke();
			}
			justCreated = false;
		}
	}

	/// <summary>Header rows (no MasterID) get a plain title row, work orders a work order cell.</summary>
	public class WorkOrderRowTemplateSelector : DataTemplateSelector
	{
		public DataTemplate HeaderTemplate { get; set; }
		public DataTemplate WorkOrderTemplate { get; set; }

		protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
		{
			return (item as WorkOrderCompactItem)?.MasterID == 0 ? HeaderTemplate : WorkOrderTemplate;
		}
	}
}
