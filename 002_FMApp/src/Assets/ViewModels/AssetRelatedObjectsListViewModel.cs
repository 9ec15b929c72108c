/*
 * Shows one of four work-order lists for a single asset: history, upcoming, recurring or service
 * agreements, chosen by the type passed in. All four lists come from one shared related-objects
 * cache, keyed by the asset's MasterID. When the cache raises CacheChanged, the handler copies
 * only the list that matches FolderType. Toggling the sort flips the current direction, flips a
 * saved flag in user config and re-sorts. DisposeViewModel removes the cache handlers.
 */
using Common.Caching;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using FM;
using FM.Common;
using FM.Common.Caching;
using FM.Service;
using FMApp.Assets.Views;
using FMApp.Common.Views;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
	public class AssetRelatedObjectsListViewModel : ViewModelSearchable<WorkOrderListItem>
	{
		// Bindings
		ICommand _OKCommand;
		public ICommand OKCommand { get => _OKCommand; private set { if (Equals(_OKCommand, value)) { return; } _OKCommand = value; OnPropertyChanged(); } }
		ICommand _ToggleSortOrderCommand;
		public ICommand ToggleSortOrderCommand { get => _ToggleSortOrderCommand; private set { if (Equals(_ToggleSortOrderCommand, value)) { return; } _ToggleSortOrderCommand = value; OnPropertyChanged(); } }
		Command refreshListCommand;
		public Command RefreshListCommand => refreshListCommand ?? (refreshListCommand = new Command(execute: ExecutePullToRefresh, canExecute: () => true));

		// Events
		public event EventHandler OKClicked;

		int AssetMasterId;
		public AssetRelatedObjectsListType FolderType;
		AssetRelatedObjectsCache Cache => UserCache.Instance.AssetRelatedObjectsCache;
		/// <summary>
		/// The type defaults to History. A value outside the four cases leaves PageTitle unset.
		/// </summary>
		public AssetRelatedObjectsListViewModel(AssetMobile asset, AssetRelatedObjectsListType type = AssetRelatedObjectsListType.History)
		{
			switch (type)
			{
				case AssetRelatedObjectsListType.History:
					PageTitle = L.T("Show work order history");
					break;
				case AssetRelatedObjectsListType.Upcoming:
					PageTitle = L.T("Show upcoming work orders");
					break;
				case AssetRelatedObjectsListType.Recurring:
					PageTitle = L.T("Recurring work orders");
					break;
				case AssetRelatedObjectsListType.ServiceAgreements:
					PageTitle = L.T("Service agreements");
					break;
			}
			AssetMasterId = asset.MasterID;
			FolderType = type;

			RefreshCommand = new Command(() => Update());
			ToggleSortOrderCommand = new Command(ToggleSortOrder);

			// The cache is shared, so the most recently built instance decides which asset's lists
			// it holds.
			Cache.RelatedAssetMasterId = asset.MasterID;
			Cache.CacheChanged += Cache_CacheChanged;
			Cache.Failed += Cache_Failed;

			// Pressing OK only raises OKClicked. Handling is left to the subscriber.
			OKCommand = new ClickCommand(() => OKClicked?.Invoke(this, EventArgs.Empty));

			// Runs straight away so the page shows a status before any cache event arrives.
			UpdateStatus();
		}

		SortDirection NegateSortOrder(SortDirection input)
		{
			// Any value other than Ascending becomes Ascending.
			return input == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending;
		}
		void ToggleSortOrder()
		{
			// The saved flag and OrderDirection are flipped separately. Nothing shown here reads
			// the flag back to set the direction.
			UserCache.Instance.Config.ReverseSortOrder = !UserCache.Instance.Config.ReverseSortOrder;
			UserCache.Instance.Config.Save();
			OrderDirection = NegateSortOrder(OrderDirection);
			// Re-sorts the current items by SortDate in the new direction.
			UpdateSort();
		}
		#region Page connection
		public override void DisposeViewModel()
		{
			Cache.CacheChanged -= Cache_CacheChanged;
			Cache.Failed -= Cache_Failed;
		}
		public void Update(bool loadFromCache = false)
		{
			// Returns early while busy, so repeated refreshes do not overlap.
			if (IsBusy) { return; }
			Cache.Update(loadFromCache);
			UpdateStatus();
		}

		void ExecutePullToRefresh()
		{
			IsPullingToRefresh = true;
			Update();
		}
		public void Poke()
		{
			// The status is recomputed right after Poke, without waiting for a cache event.
			Cache.Poke();
			UpdateStatus();
		}
		void Cache_CacheChanged(object sender, object e)
		{
			// A FolderType outside the four cases leaves the collection unchanged, but the status
			// is still updated.
			switch (FolderType)
			{
				case AssetRelatedObjectsListType.History:
					SetCollectionFromList(Cache.WorkOrdersHistory);
					break;
				case AssetRelatedObjectsListType.Upcoming:
					SetCollectionFromList(Cache.WorkOrdersUpcoming);
					break;
				case AssetRelatedObjectsListType.Recurring:
					SetCollectionFromList(Cache.RecurringWorkOrders);
					break;
				case AssetRelatedObjectsListType.ServiceAgreements:
					SetCollectionFromList(Cache.ServiceAgreements);
					break;
			}
			UpdateStatus();
		}
		void Cache_Failed(object sender, object e) => UpdateStatus();
		#endregion
		#region Data
		protected override bool IncludeItem(string searchString, WorkOrderListItem item) => DaluxUtil.ContainsWords(searchString, item.Title);
		/// <summary>
		/// Items are ordered by SortDate.
		/// </summary>
		protected override DateTime? GetOrderByDate(WorkOrderListItem item) => item.SortDate;
		#endregion

		void UpdateStatus()
		{
			UpdateNoDataWithDefaultBehaviour(Cache, "No work orders", "", true);
		}
	}
}
