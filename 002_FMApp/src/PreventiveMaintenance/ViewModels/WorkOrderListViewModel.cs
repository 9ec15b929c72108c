/*
 * Shows the work orders of one folder from the shared work-order list cache as a flat list of
 * heading rows and items, grouped by deadline, by nearest building or GPS band, or by estate. The
 * constructor ties the cache to the folder, sets the initial sort direction from the folder and
 * the user's saved reverse preference, and subscribes to the cache's change and failure events,
 * which DisposeViewModel removes. Each cache change, filter assignment or sort-direction click
 * regroups by the filter's sorting type. The grouped result goes to FlattenAndSetCollection, which
 * puts a synthetic header item before each group and hands the list to the searchable base.
 * IncludeItem applies the filter's building, status and priority restrictions on top of the text
 * search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.Common.Models;
using Common.Caching;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using Xamarin.Forms;
using static Common.Utilities.L;
using static FM.Common.Caching.UserCache;
using ClickCommand = Common.Utilities.ClickCommand;
using SortDirection = Common.ViewModels.SortDirection;

namespace FMApp.PreventiveMaintenance.ViewModels
{
	public class WorkOrderListViewModel : ViewModelSearchable<WorkOrderCompactItem>
	{
		/// <summary>
		/// Its name becomes the page title and its object type picks the empty-list text.
		/// </summary>
		public WorkOrderFolder Folder;

		private Command refreshListCommand;

		private ICommand _filterCommand;

		public event EventHandler NewWorkOrder;

		public ICommand FilterCommand
		{
			get { return _filterCommand; }
			set
			{
				if (Equals(_filterCommand, value))
				{
					return;
				}
				_filterCommand = value;
				OnPropertyChanged(nameof(FilterCommand));
			}
		}
		public event EventHandler FilterClicked;

		private ICommand _sortDirectionCommand;

		public ICommand SortDirectionCommand
		{
			get { return _sortDirectionCommand; }
			set
			{
				if (Equals(_sortDirectionCommand, value))
				{
					return;
				}
				_sortDirectionCommand = value;
				OnPropertyChanged(nameof(SortDirectionCommand));
			}
		}

		public event EventHandler SortDirectionClicked;

		private ICommand _clearFilterCommand;

		public ICommand ClearFilterCommand
		{
			get { return _clearFilterCommand; }
			set
			{
				if (Equals(_clearFilterCommand, value))
				{
					return;
				}
				_clearFilterCommand = value;
				OnPropertyChanged(nameof(ClearFilterCommand));
			}
		}
		public event EventHandler ClearFilterClicked;

		/// <summary>
		/// Initialized here because the grouping methods and IncludeItem read its members without
		/// null checks.
		/// </summary>
		private Filter _fmFilter = new Filter();

		public Filter FmFilter
		{
			get { return _fmFilter; }
			set
			{
				if (Equals(_fmFilter, value))
				{
					return;
				}
				_fmFilter = value;
				OnPropertyChanged(nameof(FmFilter));

				// Mirrors the value into the inherited Filter property before regrouping.
				Filter = value;

				// Calls the change handler directly, whose arguments are unused, so the list is
				// rebuilt with the new sorting type and direction without waiting for a cache
				// event.
				Cache_CacheChanged(null, null);
			}
		}

		private ICommand _newWorkOrderCommand;

		public ICommand NewWorkOrderCommand
		{
			get { return _newWorkOrderCommand; }
			private set
			{
				if (Equals(_newWorkOrderCommand, value))
				{
					return;
				}
				_newWorkOrderCommand = value;
				OnPropertyChanged(nameof(NewWorkOrderCommand));
			}
		}


		private ICommand _toggleSortOrderCommand;

		public ICommand ToggleSortOrderCommand
		{
			get { return _toggleSortOrderCommand; }
			private set
			{
				if (Equals(_toggleSortOrderCommand, value))
				{
					return;
				}
				_toggleSortOrderCommand = value;
				OnPropertyChanged(nameof(ToggleSortOrderCommand));
			}
		}

		/// <summary>
		/// Created on first access and reused afterwards.
		/// </summary>
		public Command RefreshListCommand => refreshListCommand ?? (refreshListCommand = new Command(
				this.ExecutePullToRefresh, () => true));

		/// <summary>
		/// Read through UserCache.Instance on each access instead of being stored in a field.
		/// </summary>
		private WorkOrderListCache Cache => UserCache.Instance.WorkOrderListCache;


		public WorkOrderListViewModel(WorkOrderFolder folder, Filter filter = null)
		{
			Folder = folder;
			
			PageTitle = folder.Name;

			RefreshCommand = new Command(() => { Update(); });

			ToggleSortOrderCommand = new Command(ToggleSortOrder);

			NewWorkOrderCommand = new Command(() => { NewWorkOrder.Invoke(this, EventArgs.Empty); });

			ClearFilterCommand = new ClickCommand(() => { ClearFilterClicked?.Invoke(this, null); });
			FilterCommand = new ClickCommand(() => { FilterClicked?.Invoke(this, null); });
			// Flips the filter's direction and regroups with it, then ToggleSortOrder flips the
			// inherited order direction and the saved reverse preference.
			SortDirectionCommand = new ClickCommand(() =>
			{
				FmFilter.SortDirection = FmFilter.SortDirection == SortDirection.Descending
					? SortDirection.Ascending
					: SortDirection.Descending;

				Cache_CacheChanged(null, null);
				ToggleSortOrder();
			});


			// Must be set before GetSortDirection, which reads the direction from Cache.Folder.
			Cache.Folder = folder;

			// Base-class ordering starts on due date in the folder's direction; the grouping
			// methods read FmFilter.SortDirection instead.
			OrderBy = SortType.DueDate;
			OrderDirection = GetSortDirection();

			// A null filter keeps the default one; a passed filter replaces it, which regroups at
			// once, and shows the filter bar with the filter's text.
			if (filter != null)
			{
				// We got a filter from another page
				FmFilter = filter;
				ShowFilterBar = true;
				FilterText = filter.ToString();
			}

			// The saved preference flips the folder's direction and copies it into the filter so
			// grouping and base sorting agree; example: folder Ascending with the preference on
			// gives Descending for both.
			if (UserCache.Instance.Config.ReverseSortOrder)
			{
				OrderDirection = NegateSortOrder(OrderDirection);
				FmFilter.SortDirection = OrderDirection;
			}

			// DisposeViewModel removes these handlers; without that call the cache's events keep
			// referencing this instance.
			Cache.CacheChanged += Cache_CacheChanged;
			Cache.Failed += Cache_Failed;

			UpdateStatus();
		}

		/// <summary>
		/// Only Ascending maps to Ascending; any other folder value gives Descending.
		/// </summary>
		private SortDirection GetSortDirection()
		{
			if (Cache.Folder.SortDirection != WorkOrderFolderSortDirectionEnum.Ascending)
			{
				return SortDirection.Descending;
			}

			return SortDirection.Ascending;
		}

		private SortDirection NegateSortOrder(SortDirection input)
		{
			if (input != SortDirection.Ascending)
			{
				return SortDirection.Ascending;
			}

			return SortDirection.Descending;
		}

		/// <summary>
		/// Flips and saves the user-wide reverse preference, then flips the base direction and
		/// re-sorts; FmFilter.SortDirection, which the grouping reads, is left unchanged here.
		/// </summary>
		private void ToggleSortOrder()
		{
			UserCache.Instance.Config.ReverseSortOrder = !UserCache.Instance.Config.ReverseSortOrder;
			UserCache.Instance.Config.Save();

			OrderDirection = NegateSortOrder(OrderDirection);

			UpdateSort();
		}

		public override void DisposeViewModel()
		{
			Cache.CacheChanged -= Cache_CacheChanged;
			Cache.Failed -= Cache_Failed;
		}

		/// <summary>
		/// Ignored while busy so an update in progress is not started again; the handlers
		/// subscribed in the constructor rebuild the list when the cache raises its events.
		/// </summary>
		public void Update(bool loadFromCache = false)
		{
			if (IsBusy)
			{
				return;
			}

			Cache.Update(loadFromCache);
			UpdateStatus();
		}

		/// <summary>
		/// Sets the pull indicator first; FlattenAndSetCollection clears it once a grouping
		/// finishes.
		/// </summary>
		private void ExecutePullToRefresh()
		{
			IsPullingToRefresh = true;
			Update();
		}

		/// <summary>
		/// Passes true to the cache's Poke, then refreshes the empty-list state.
		/// </summary>
		public void Poke()
		{
			Cache.Poke(true);
			UpdateStatus();
		}


		/// <summary>
		/// Items are visited in ascending SortDate order and each lands in the first bucket whose
		/// test matches: overdue, today, tomorrow, same week, next week, same month, next month,
		/// then future.
		/// </summary>
		private void GroupItemsOnDeadline()
		{
			List<WorkOrderItemGroup> newItems = new List<WorkOrderItemGroup>();

			WorkOrderItemGroup overdue = new WorkOrderItemGroup { Name = T("Overdue") };


			WorkOrderItemGroup today = new WorkOrderItemGroup { Name = T("Today") };
			WorkOrderItemGroup tomorrow = new WorkOrderItemGroup { Name = T("Tomorrow") };

			WorkOrderItemGroup thisWeek = new WorkOrderItemGroup { Name = T("This week") };
			WorkOrderItemGroup nextWeek = new WorkOrderItemGroup { Name = T("Next week") };

			WorkOrderItemGroup thisMonth = new WorkOrderItemGroup { Name = T("This month") };
			WorkOrderItemGroup nextMonth = new WorkOrderItemGroup { Name = T("Next month") };

			WorkOrderItemGroup future = new WorkOrderItemGroup { Name = T("Future") };

			// Week numbers follow the Danish culture's week rule and first day of week, whatever
			// the device culture.
			var danishCulture = new CultureInfo("da-dk");
			var calendar = danishCulture.Calendar;
			CalendarWeekRule weekRule = danishCulture.DateTimeFormat.CalendarWeekRule;
			DayOfWeek firstDayOfWeek = danishCulture.DateTimeFormat.FirstDayOfWeek;

			int thisWeekNumber = calendar.GetWeekOfYear(DateTime.Today.Date, weekRule, firstDayOfWeek);
			int thisMonthNumber = DateTime.Today.Month;

			foreach (WorkOrderCompactItem item in Cache.WorkOrders.OrderBy(f => f.SortDate))
			{
				int weekNumber = calendar.GetWeekOfYear(item.SortDate.Date, weekRule, firstDayOfWeek);
				// The week buckets also need a date less than 14 days ahead; example: today
				// Wednesday, an item on Friday of next week is 9 days ahead with week difference
				// 1, so it goes to Next week.
				bool withinTwoWeeks = item.SortDate.Date < DateTime.Today.AddDays(14);
				// Month difference across years; example: today in December, an item in January of
				// next year gives 1*12 + 1 - 12 = 1, so Next month.
				int monthDifference = (item.SortDate.Year - DateTime.Today.Year) * 12 + item.SortDate.Month - thisMonthNumber;


				if (item.SortDate.Date < DateTime.Today)
				{
					overdue.Add(item);
					continue;
				}

				if (item.SortDate.Date == DateTime.Today)
				{
					today.Add(item);
					continue;
				}

				if (item.SortDate.Date == DateTime.Today.AddDays(1))
				{
					tomorrow.Add(item);
					continue;
				}

				// Reached only for dates at least two days ahead.
				if (weekNumber - thisWeekNumber == 0 && withinTwoWeeks)
				{
					thisWeek.Add(item);
					continue;
				}

				if (weekNumber - thisWeekNumber == 1 && withinTwoWeeks)
				{
					nextWeek.Add(item);
					continue;
				}

				if (monthDifference == 0)
				{
					thisMonth.Add(item);
					continue;
				}

				if (monthDifference == 1)
				{
					nextMonth.Add(item);
					continue;
				}

				future.Add(item);
			}


			// Each bucket is already ascending from the loop; for Descending, items inside each
			// non-empty bucket are reversed here and bucket order is reversed below, so the list
			// runs from latest to earliest.
			if(overdue.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					overdue.Reverse();
				}
				newItems.Add(overdue);
			}

			if (today.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					today.Reverse();
				}
				newItems.Add(today);
			}

			if (tomorrow.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					tomorrow.Reverse();
				}
				newItems.Add(tomorrow);
			}

			if (thisWeek.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					thisWeek.Reverse();
				}
				newItems.Add(thisWeek);
			}

			if (nextWeek.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					nextWeek.Reverse();
				}
				newItems.Add(nextWeek);
			}

			if (thisMonth.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					thisMonth.Reverse();
				}
				newItems.Add(thisMonth);
			}

			if (nextMonth.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					nextMonth.Reverse();
				}
				newItems.Add(nextMonth);
			}

			if (future.Any())
			{
				if (FmFilter.SortDirection == SortDirection.Descending)
				{
					future.Reverse();
				}
				newItems.Add(future);
			}


			// Puts Future first and Overdue last when descending.
			if (FmFilter.SortDirection == SortDirection.Descending)
			{
				newItems.Reverse();
			}

			FlattenAndSetCollection(newItems);
		}

		/// <summary>
		/// An item with several buildings joins each building's group, and if it also has
		/// coordinates it joins a GPS band as well.
		/// </summary>
		public void GroupItemsOnNearest()
		{
			var buildings = BuildingCache.Instance.GetBuildingDictionary();

			List<WorkOrderCompactItem> gpsItems = new List<WorkOrderCompactItem>();

			List<WorkOrderItemGroup> newItems = new List<WorkOrderItemGroup>();

			Dictionary<int, WorkOrderItemGroup> groupedItems = new Dictionary<int, WorkOrderItemGroup>();

			foreach (WorkOrderCompactItem item in Cache.WorkOrders)
			{
				// Per building
				if (item.RelatedBuildingMasterIDs != null)
				{
					foreach (int buildingMasterId in item.RelatedBuildingMasterIDs)
					{
						if (groupedItems.ContainsKey(buildingMasterId))
						{
							groupedItems[buildingMasterId].Add(item);
						}
						else
						{
							WorkOrderItemGroup group = new WorkOrderItemGroup();

							// The first item seen for an unknown building ID names the group from
							// its placement, marked deleted, or a no-placement text;
							// double.MaxValue puts the group last when ascending.
							if (!buildings.ContainsKey(buildingMasterId))
							{
								group.Name = string.IsNullOrEmpty(item.Placement)
									? T("No placement")
									: $"{item.Placement} ({T("Deleted")})";

								group.DistanceText = "";
								group.Distance = double.MaxValue;

								group.Add(item);
								groupedItems.Add(buildingMasterId, group);
							}
							else
							{
								Building building = buildings[buildingMasterId];
								group.Name = building.Name;
								group.DistanceText = building.Distance;
								// Numeric distance is computed from the saved position to the
								// building center; DistanceText shows the building's own Distance
								// string.
								group.Distance = BuildingCache.Instance.GetDistance(LocationHelper.SavedPosition,
										building.Center);

								group.Add(item);
								groupedItems.Add(buildingMasterId, group);
							}
						}
					}
				}

				// GPS based grouping
				if (!double.IsNaN(item.Latitude) && item.Latitude != 0 && !double.IsNaN(item.Longitude) &&
					item.Longitude != 0)
				{
					gpsItems.Add(item);
				}
			}

			// Band groups and building groups are sorted together by Distance, so bands interleave
			// with buildings.
			newItems = MergeGPS(gpsItems);
			newItems.AddRange(groupedItems.Values);

			var newOrderedItems = FmFilter.SortDirection == SortDirection.Ascending
				? newItems.OrderBy(g => g.Distance).ToList()
				: newItems.OrderByDescending(g => g.Distance).ToList();

			FlattenAndSetCollection(newOrderedItems);
		}



		/// <summary>
		/// Puts GPS-placed items into six fixed bands by distance from the saved position and
		/// returns only non-empty bands; all bands share one name and differ by DistanceText, while
		/// their Distance values set where each band sorts among building groups.
		/// </summary>
		private List<WorkOrderItemGroup> MergeGPS(List<WorkOrderCompactItem> gpsItems)
		{
			List<WorkOrderItemGroup> gpsGroup = new List<WorkOrderItemGroup>
			{
				new WorkOrderItemGroup() { Name = T("Placed on GPS"), DistanceText = "0-100 m", Distance = 0 },
				new WorkOrderItemGroup() { Name = T("Placed on GPS"), DistanceText = "100-250 m", Distance = 11.118957696 },
				new WorkOrderItemGroup() { Name = T("Placed on GPS"), DistanceText = "250-500 m", Distance = 27.79739424 },
				new WorkOrderItemGroup() { Name = T("Placed on GPS"), DistanceText = "500-1000 m", Distance = 55.59478848 },
				new WorkOrderItemGroup() { Name = T("Placed on GPS"), DistanceText = "1-2 km", Distance = 111.18957696 },
				new WorkOrderItemGroup() { Name = T("Placed on GPS"), DistanceText = ">2 km", Distance = 222.37915392 },
			};

			foreach (WorkOrderCompactItem item in gpsItems)
			{
				double distance = global::Common.Models.GeoPosition.Distance(
					LocationHelper.SavedPosition.Latitude,
					LocationHelper.SavedPosition.Longitude,
					item.Latitude,
					item.Longitude);

				// Example: a distance of 0.3 passes only the third test and goes to the 250-500 m
				// band.
				if (distance < .1)
				{
					gpsGroup[0].Add(item);
				}

				if (distance > .1 && distance < .25)
				{
					gpsGroup[1].Add(item);
				}

				if (distance > .25 && distance < .5)
				{
					gpsGroup[2].Add(item);
				}

				if (distance > .5 && distance < 1)
				{
					gpsGroup[3].Add(item);
				}

				if (distance > 1 && distance < 2)
				{
					gpsGroup[4].Add(item);
				}

				if (distance > 2)
				{
					gpsGroup[5].Add(item);
				}
			}

			return gpsGroup.Where(i => i.Any()).ToList();
		}

		/// <summary>
		/// An item with several estate IDs joins each of their groups; items without estate IDs are
		/// left out.
		/// </summary>
		private void GroupItemsOnEstate()
		{
			var estates = UserCache.Instance.EstateCache.GetEstateDictionary();

			Dictionary<int, WorkOrderItemGroup> groupedItems = new Dictionary<int, WorkOrderItemGroup>();

			foreach (WorkOrderCompactItem item in Cache.WorkOrders)
			{
				// Per estate
				if (item.RelatedEstateMasterIDs != null)
				{
					foreach (int estateMasterId in item.RelatedEstateMasterIDs)
					{
						if (groupedItems.ContainsKey(estateMasterId))
						{
							groupedItems[estateMasterId].Add(item);
						}
						else
						{
							WorkOrderItemGroup group = new WorkOrderItemGroup();

							// An estate ID missing from the estate cache gives a group named
							// "Deleted".
							estates.TryGetValue(estateMasterId, out MobileEstate estate);
							group.Name = estate?.Name ?? T("Deleted");

							group.Add(item);
							groupedItems.Add(estateMasterId, group);
						}
					}
				}
			}

			// Estate groups are ordered by name, not by distance.
			var newOrderedItems = FmFilter.SortDirection == SortDirection.Ascending
				? groupedItems.Values.OrderBy(g => g.Name).ToList()
				: groupedItems.Values.OrderByDescending(g => g.Name).ToList();

			FlattenAndSetCollection(newOrderedItems);
		}


		/// <summary>
		/// Each non-empty group becomes a synthetic header item whose Title is the group name,
		/// WorkOrderDate the distance text and SortDate that of the group's first item, followed by
		/// the group's items.
		/// </summary>
		private void FlattenAndSetCollection(List<WorkOrderItemGroup> list)
		{
			List<WorkOrderCompactItem> flattened = new List<WorkOrderCompactItem>();

			foreach (WorkOrderItemGroup group in list)
			{
				if (!group.Any())
				{
					continue;
				}

				flattened.Add(new WorkOrderCompactItem()
				{
					Title = group.Name,
					WorkOrderDate = group.DistanceText,
					SortDate = group[0].SortDate
				});

				foreach (var workOrderItem in group)
				{
					flattened.Add(workOrderItem);
				}
			}


			// The result count below is read from SearchedItems after the base class has it, and
			// only when it is an ObservableCollection.
			SetCollectionFromList(flattened);

			if (SearchedItems != null && SearchedItems is ObservableCollection<WorkOrderCompactItem>)
			{
				FilterSubText = (SearchedItems as ObservableCollection<WorkOrderCompactItem>).Count + " " + T("Results").ToLower();
			}

			// Every grouping path ends here, so busy and pull-to-refresh states are cleared in one
			// place.
			IsBusy = false;
			IsPullingToRefresh = false;
		}


		/// <summary>
		/// Any sorting type other than these three leaves the list as it was; runs for cache events
		/// and directly from the filter setter and the sort-direction command.
		/// </summary>
		private void Cache_CacheChanged(object sender, EventArgs e)
		{
			if(FmFilter.SelectedSortingType == FMApp.Common.Models.Filter.SortingType.Deadline)
			{ 
				GroupItemsOnDeadline();
			}
			else if (FmFilter.SelectedSortingType == FMApp.Common.Models.Filter.SortingType.ClosestGPS)
			{
				GroupItemsOnNearest();
			}
			else if (FmFilter.SelectedSortingType == FMApp.Common.Models.Filter.SortingType.Estate)
			{
				GroupItemsOnEstate();
			}

			UpdateStatus();

			// Set after UpdateStatus, so it overrides any empty state that call set.
			ShowNoData = false;
		}

		/// <summary>
		/// A failed update only refreshes the empty-list state; the current list stays.
		/// </summary>
		private void Cache_Failed(object sender, EventArgs e)
		{
			UpdateStatus();
		}

		/// <summary>
		/// An item passes when the search words match its text fields and it meets each active
		/// restriction; a null building or an empty status or priority set means no restriction.
		/// </summary>
		protected override bool IncludeItem(string searchString, WorkOrderCompactItem item)
		{
			bool building = true;
			if (FmFilter.Building != null)
			{
				building = item.RelatedBuildingMasterIDs != null &&
						   item.RelatedBuildingMasterIDs.Contains(FmFilter.Building.MasterID);
			}

			bool state = true;
			if (FmFilter.WorkOrderStatus.Any())
			{
				// Casts the stored integer status to the enum for the set lookup.
				state = FmFilter.WorkOrderStatus.Contains((WorkOrderStatusEnum)item.StatusInt);
			}


			bool priority = true;
			if (FmFilter.WorkOrderPriority.Any())
			{
				priority = FmFilter.WorkOrderPriority.Contains((WorkOrderPriorityEnum)item.PriorityInt);
			}

			return CalbedexUtil.ContainsWords(searchString, item.Title, item.Status, item.ResponsibleUser,
					   item.ResponsibleCompany, item.Placement, item.PlacementPrecision,
					   item.HelpDeskDescription, item.HelpDeskReporter) &&
				   building && state && priority;
		}

		/// <summary>
		/// Base sorting uses SortDate, the same date the deadline grouping buckets on.
		/// </summary>
		protected override DateTime? GetOrderByDate(WorkOrderCompactItem item)
		{
			return item.SortDate;
		}

		/// <summary>
		/// Object types other than these two keep the generic text.
		/// </summary>
		private void UpdateStatus()
		{
			string noDataText = "No data";

			switch (Folder.ObjectType)
			{
				case CalbedexFmObjectTypeEnum.WorkOrder:
					noDataText = "No work orders";
					break;
				case CalbedexFmObjectTypeEnum.Report:
					noDataText = "No reports";
					break;
			}

			UpdateNoDataWithDefaultBehaviour(Cache, noDataText, "", true);
		}

		/// <summary>
		/// Changes only the base direction; the saved preference and FmFilter.SortDirection stay as
		/// they are.
		/// </summary>
		public void ResetSortOrder()
		{
			OrderDirection = SortDirection.Ascending;
			UpdateSort();
		}

		private bool _showFilterBar = false;
		/// <summary>
		/// Both list-visibility flags derive from ShowNoData and ShowFilterBar; the ShowFilterBar
		/// setter raises change notices for both.
		/// </summary>
		public bool ShowListNoBar
		{
			get
			{
				return !ShowNoData && !ShowFilterBar;
			}
		}

		public bool ShowListWithBar
		{
			get
			{
				return !ShowNoData && ShowFilterBar;
			}
		}

		public bool ShowFilterBar
		{
			get
			{
				return _showFilterBar;
			}
			set
			{
				if (_showFilterBar == value)
				{
					return;
				}
				_showFilterBar = value;

				OnPropertyChanged(nameof(ShowListNoBar));
				OnPropertyChanged(nameof(ShowListWithBar));
				OnPropertyChanged(nameof(ShowFilterBar));
			}
		}

		private string _filterText;

		/// <summary>
		/// The constructor sets it from a passed filter's ToString for the filter bar.
		/// </summary>
		public string FilterText
		{
			get { return _filterText; }
			set
			{
				if (string.Equals(_filterText, value, StringComparison.Ordinal))
				{
					return;
				}

				_filterText = value;

				OnPropertyChanged(nameof(FilterText));
			}
		}

		private string _filterSubText;

		/// <summary>
		/// Holds the result-count text set by FlattenAndSetCollection.
		/// </summary>
		public string FilterSubText
		{
			get { return _filterSubText; }
			set
			{
				if (string.Equals(_filterSubText, value, StringComparison.Ordinal))
				{
					return;
				}

				_filterSubText = value;

				OnPropertyChanged(nameof(FilterSubText));
			}
		}
	}
}
