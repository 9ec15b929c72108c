/*
 * Holds the criteria a user sets for the work-order list and decides per item whether it passes.
 * Work-order items must match the search words and every set criterion (building, status,
 * priority, due date), while sign positions are checked only against the search text. The week and
 * month used for due-date filtering are taken once at construction with the da-dk calendar, while
 * day comparisons read DateTime.Today each time. Clone gives an independent copy for editing, and
 * ToString builds a short readable summary.
 */
using System;
using Common.Models;
using System.Collections.Generic;
using Common.Utilities;
using FM.Service;
using Common.ViewModels;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Utilities;
using System.Linq;
using System.Globalization;

namespace FMApp.Common.Models {
	public class Filter : IItemFilter<WorkOrderCompactItem>, IFilter {

		public enum SortingType {
			Deadline,
			ClosestGPS,
			ClosestFloor,
			Estate
		}

		/// <summary>
		/// Adapter so sign positions can go through the search check; only TypeID, Title and
		/// IdentificationField are filled from the item, and only Title and IdentificationField are
		/// searched.
		/// </summary>
		private class FilterItem {
			public int ContractID;
			public int TypeID;
			public string Title;
			public string IdentificationField;
			public string ZoneName;
			public int? BuildingBaseID;

			public FilterItem( SignPosition item )
			{
				TypeID = (int) item.ObjectType;
				Title = item.Name;
				IdentificationField = item.Detail;
			}
		}

		public string SearchText { get; set; }
		public Building Building { get; set; }
		public List<WorkOrderPriorityEnum> WorkOrderPriority { get; set; } = new List<WorkOrderPriorityEnum>();
		public List<WorkOrderStatusEnum> WorkOrderStatus { get; set; } = new List<WorkOrderStatusEnum>();
		public List<int> Disciplines { get; set; } = new List<int>();
		public CalbedexFmObjectTypeEnum ObjectType { get; set; } = CalbedexFmObjectTypeEnum.WorkOrder;

		public WorkOrderDueFilterEnum WorkOrderDueFilter { get; set; }
		public SortingType SelectedSortingType = SortingType.Deadline;
		public SortDirection SortDirection;

		public int CurrentWeek;
		public int CurrentMonth;
		public DayOfWeek MyFirstDOW;
		public CalendarWeekRule MyCWR;
		public Calendar MyCal;

		public Filter() {
			var danish = new CultureInfo("da-dk");
			MyCal = danish.Calendar; MyCWR = danish.DateTimeFormat.CalendarWeekRule; MyFirstDOW = danish.DateTimeFormat.FirstDayOfWeek;
			// Week numbers follow the da-dk calendar rule and first day of week, and items are
			// numbered with the same settings so the two week numbers compare directly.
			CurrentWeek = MyCal.GetWeekOfYear(DateTime.Today.Date, MyCWR, MyFirstDOW);
			CurrentMonth = DateTime.Today.Month;
		}

		public bool IncludeItem( SignPosition item )
		{
			return IncludeItem( new FilterItem( item ) );
		}

		private bool IncludeItem( FilterItem item )
		{
			return HasSearchString(item);
		}

		private bool HasSearchString(FilterItem item)
		{
			// An empty or null search passes every item; otherwise the words are matched against
			// title and detail.
			return string.IsNullOrEmpty(SearchText) || SearchText.ContainsWords(item.Title, item.IdentificationField);
		}

		public bool IncludeItem( WorkOrderCompactItem item )
		{

			// Each criterion starts as passed and is only tested when set: a null Building or an
			// empty list means no restriction. With a Building set, an item whose building ID list
			// is null is excluded.
			bool hasBuilding = true;
			if (Building != null)
			{
				hasBuilding = (item.RelatedBuildingMasterIDs != null && item.RelatedBuildingMasterIDs.Contains(Building.MasterID));
			}

			bool hasStatus = true;
			if (WorkOrderStatus.Any())
			{
				// StatusInt and PriorityInt are cast to the enums, so an item matches when its
				// number equals any selected member.
				hasStatus = WorkOrderStatus.Contains((WorkOrderStatusEnum)item.StatusInt);
			}

			bool hasPriority = true;
			if (WorkOrderPriority.Any())
			{
				hasPriority = WorkOrderPriority.Contains((WorkOrderPriorityEnum)item.PriorityInt);
			}

			bool hasDateOption = true;
			if (WorkOrderDueFilter != WorkOrderDueFilterEnum.NoFilter)
			{
				// Once a due filter is set the item must satisfy the branch for that filter; for
				// example Overdue keeps any SortDate before today and DueTommorow only today plus
				// one day.
				hasDateOption = false;
				// ThisMonth compares the month and the year; ThisWeek compares the week number, and
				// a date less than 7 days away keeps week 10 of another year from matching week 10.
				if (item.SortDate.Date < DateTime.Today.Date && WorkOrderDueFilter == WorkOrderDueFilterEnum.Overdue) { hasDateOption = true; } else if (item.SortDate.Date == DateTime.Today.Date && WorkOrderDueFilter == WorkOrderDueFilterEnum.DueToday) { hasDateOption = true; } else if (item.SortDate.Date == DateTime.Today.AddDays(1).Date && WorkOrderDueFilter == WorkOrderDueFilterEnum.DueTommorow) { hasDateOption = true; } else if ((item.SortDate.Month - CurrentMonth) == 0 && item.SortDate.Year == DateTime.Today.Year && WorkOrderDueFilter == WorkOrderDueFilterEnum.ThisMonth) { hasDateOption = true; } else if ((MyCal.GetWeekOfYear(item.SortDate.Date, MyCWR, MyFirstDOW) - CurrentWeek) == 0 && Math.Abs((item.SortDate.Date - DateTime.Today).TotalDays) < 7 && WorkOrderDueFilter == WorkOrderDueFilterEnum.ThisWeek) { hasDateOption = true; }
			}

			return SearchText.ContainsWords(item.Title, item.Status, item.ResponsibleUser, item.ResponsibleCompany, item.Placement, item.PlacementPrecision, item.HelpDeskDescription, item.HelpDeskReporter) && hasBuilding && hasStatus && hasPriority && hasDateOption;
		}

		public bool IsFiltering(bool excludeFolder = false)
		{
			// ObjectType and the sorting settings do not count as filtering.
			return !string.IsNullOrEmpty(SearchText) || WorkOrderPriority.Any() || WorkOrderStatus.Any() || WorkOrderDueFilter != WorkOrderDueFilterEnum.NoFilter || Building != null || Disciplines.Any();
		}

		public SortType GetSortOrder()
		{
			return SortType.Title;
		}

		public IItemFilter<WorkOrderCompactItem> Clone()
		{
			// Returns a copy with every criterion; the lists are copied too, so changing the copy
			// leaves this filter as it is.
			var clone = (Filter)MemberwiseClone();
			// The memberwise copy still shares Building and the calendar objects with the
			// original; only these three lists are replaced by new ones.
			clone.WorkOrderPriority = WorkOrderPriority.ToList();
			clone.WorkOrderStatus = WorkOrderStatus.ToList();
			clone.Disciplines = Disciplines.ToList();
			return clone;
		}

		/// <summary>
		/// Each set part is appended with a leading space, so the result is empty when nothing is
		/// set and otherwise starts with a space, e.g. " containing 'pump'" for search text pump
		/// alone. Order is priorities, statuses, search, due filter, building.
		/// </summary>
		public override string ToString() {
			string description = "";
			ObjectTypeHelper.GetStringForType(this.ObjectType);

			if (WorkOrderPriority.Any()) {
				description += " " + string.Join(", ", WorkOrderPriority.Select( WorkOrderUtilities.PriorityToString ).ToList());
			}
			if (WorkOrderStatus.Any()) {
				description += " " + string.Join(", ", WorkOrderStatus.Select( WorkOrderUtilities.StatusToString ).ToList());
			}
			if (!string.IsNullOrEmpty(SearchText)) {
				description += " " + L.T("containing") + " '" + SearchText + "'";
			}
			if (WorkOrderDueFilter != WorkOrderDueFilterEnum.NoFilter) {
				switch (WorkOrderDueFilter) {
					case WorkOrderDueFilterEnum.NoFilter: { description += " " + L.T("All"); break; }
					case WorkOrderDueFilterEnum.Overdue: { description += " " + L.T("Overdue"); break; }
					case WorkOrderDueFilterEnum.DueToday: { description += " " + L.T("Today"); break; }
					case WorkOrderDueFilterEnum.DueTommorow: { description += " " + L.T("Tomorrow"); break; }
					case WorkOrderDueFilterEnum.ThisWeek: { description += " " + L.T("This week"); break; }
					case WorkOrderDueFilterEnum.ThisMonth: { description += " " + L.T("This month"); break; }
					default: { description += " "; break; }
				}
			}
			if (Building != null) {
				description += " " + Building.Name;
			}

			return description;
		}

	}
}
