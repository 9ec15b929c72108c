/*
 * Edits a work order filter covering building, statuses, priorities, deadline, disciplines, search
 * text and sort order. Each criterion property reads and writes a Filter object directly, and its
 * setter also fills a matching display string such as FilterStatus. The constructor copies
 * criteria from an existing filter into a new Filter through those setters, so the summaries are
 * built too. Clear swaps in a fresh Filter and empties the summaries, and FilterType decides
 * whether the type switch is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Utilities;
using FM.Service;
using FMApp.Common.Models;

namespace FMApp.Common.ViewModels
{
    public class FilterViewModel : ViewModelBase
    {
        private bool _showTypeSwitch;
        private Filter _filter;
        private FilterType _filterType;
        private string _filterStatus;
        private string _filterDeadline;
        private string _filterPriority;
        private string _filterBuildingName;
        private string _filterDisciplines;
        private string _sortType;
        public ViewContentTypeEnum WorkOrderFolderType;

        public FilterViewModel(Filter signFilter, FilterType filterType)
        {
            // FilterType is set before Filter exists because its setter touches only
            // ShowTypeSwitch and _filterType. If filterType equals the enum's default value, the
            // setter returns early and ShowTypeSwitch stays false.
            FilterType = filterType;
            PageTitle = L.T("Filter");
            // Must exist before the criterion setters run, since their getters read through
            // Filter.
            Filter = new Filter();

            // With no source filter the new Filter keeps its defaults and all summary strings stay
            // null.
            if (signFilter != null)
            {
                BuildingFilter = signFilter.Building;
                DisciplineFilter = signFilter.Disciplines;
                StatusFilter = signFilter.WorkOrderStatus;
                PriorityFilter = signFilter.WorkOrderPriority;
                DeadlineFilter = signFilter.WorkOrderDueFilter;
                SelectedSortingType = signFilter.SelectedSortingType;
            }

            // Notified explicitly because these setters return without notifying when the copied
            // value equals the new Filter's default.
            OnPropertyChanged(nameof(DeadlineFilter));
            OnPropertyChanged(nameof(SelectedSortingType));
        }
        
        /// <summary>
        /// Notifies every criterion property because they all read through Filter. The summary
        /// strings are not notified here, which is why Clear resets them on its own.
        /// </summary>
        public Filter Filter
        {
            get => _filter;
            private set
            {
                if (Equals(_filter, value))
                    return;

                _filter = value;
                OnPropertyChanged(nameof(BuildingFilter));
                OnPropertyChanged(nameof(StatusFilter));
                OnPropertyChanged(nameof(DeadlineFilter));
                OnPropertyChanged(nameof(PriorityFilter));
                OnPropertyChanged(nameof(DisciplineFilter));
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(SelectedSortingType));
                OnPropertyChanged(nameof(Filter));
            }
        }

        public Building BuildingFilter
        {
            get => Filter.Building;
            set
            {
                if (Equals(BuildingFilter, value))
                    return;

                Filter.Building = value;
                // The building summary is just the building's Name.
                FilterBuildingName = value.Name;
                OnPropertyChanged(nameof(BuildingFilter));
            }
        }

        public List<WorkOrderStatusEnum> StatusFilter
        {
            get => Filter.WorkOrderStatus;
            set
            {
                // Equals on lists is reference equality, so a new list with the same items counts
                // as a change, while the same list edited in place and reassigned does not notify.
                if (Equals(StatusFilter, value))
                    return;

                Filter.WorkOrderStatus = value;
                // Each status is converted with StatusToString and joined with ", ", so two
                // statuses give "first, second".
                FilterStatus = string.Join(", ", value.Select(WorkOrderUtilities.StatusToString).ToList());
                OnPropertyChanged(nameof(StatusFilter));
            }
        }

        public string FilterStatus
        {
            get => _filterStatus;

            set
            {
                if (value == _filterStatus)
                    return;

                _filterStatus = value;
                OnPropertyChanged(nameof(FilterStatus));
            }
        }

        public WorkOrderDueFilterEnum DeadlineFilter
        {
            get => Filter.WorkOrderDueFilter;
            set
            {
                if (DeadlineFilter == value)
                    return;

                Filter.WorkOrderDueFilter = value;
                // The deadline summary is rebuilt from the enum each time it changes.
                FilterDeadline = WorkOrderUtilities.DueFilterToString(value);
                OnPropertyChanged(nameof(DeadlineFilter));
            }
        }

        public string FilterDeadline
        {
            get => _filterDeadline;

            set
            {
                if (value == _filterDeadline)
                    return;

                _filterDeadline = value;
                OnPropertyChanged(nameof(FilterDeadline));
            }
        }

        public List<WorkOrderPriorityEnum> PriorityFilter
        {
            get => Filter.WorkOrderPriority;
            set
            {
                if (Equals(PriorityFilter, value))
                    return;

                Filter.WorkOrderPriority = value;
                // Built the same way as the status summary, with PriorityToString.
                FilterPriority = string.Join(", ", value.Select(WorkOrderUtilities.PriorityToString).ToList());
                OnPropertyChanged(nameof(PriorityFilter));
            }
        }

        public string FilterPriority
        {
            get => _filterPriority;
            set
            {
                if (value == _filterPriority)
                    return;

                _filterPriority = value;
                OnPropertyChanged(nameof(FilterPriority));
            }
        }

        public string FilterBuildingName
        {
            get => _filterBuildingName;
            set
            {
                if (value == _filterBuildingName)
                    return;

                _filterBuildingName = value;
                OnPropertyChanged(nameof(FilterBuildingName));
            }
        }
        public List<int> DisciplineFilter
        {
            get => Filter.Disciplines;
            set
            {
                // A null list is ignored and keeps the previous disciplines.
                if (Equals(DisciplineFilter, value) || value == null)
                    return;

                // If the discipline cache is not loaded, the new list is silently dropped and
                // Filter.Disciplines keeps its old value.
                if (UserCache.Instance.AssetHierarchyCache?.Disciplines != null)
                {
                    Filter.Disciplines = value;
                    // Names follow cache order, not the order of value. IDs not in the cache stay
                    // in the Filter but are missing from the summary, so [3, 7] with only 7 cached
                    // shows one name.
                    List<DisciplineMobile> disciplines = UserCache.Instance.AssetHierarchyCache.Disciplines.Where(d => value.Contains(d.MasterID)).ToList();

                    FilterDisciplines = string.Join(", ", disciplines.Select(mobile => mobile.Name).ToList());
                    OnPropertyChanged(nameof(DisciplineFilter));
                }
            }
        }

        public string FilterDisciplines
        {
            get => _filterDisciplines;
            set
            {
                if (value == _filterDisciplines)
                    return;

                _filterDisciplines = value;
                OnPropertyChanged(nameof(FilterDisciplines));
            }
        }

        public string SearchText
        {
            get => Filter.SearchText;
            set
            {
                if (string.Equals(SearchText, value, StringComparison.Ordinal))
                    return;

                Filter.SearchText = value;
                OnPropertyChanged(nameof(SearchText));
            }
        }

        /// <summary>
        /// Stored only here and not in Filter. The sort order kept in the filter is
        /// SelectedSortingType.
        /// </summary>
        public string SortType
        {
            get => _sortType;
            set
            {
                if (string.Equals(_sortType, value, StringComparison.Ordinal))
                    return;

                _sortType = value;
                OnPropertyChanged(nameof(SortType));
            }
        }

        public bool ShowTypeSwitch
        {
            get => _showTypeSwitch;
            set
            {
                if (value == _showTypeSwitch)
                    return;

                _showTypeSwitch = value;
                OnPropertyChanged(nameof(ShowTypeSwitch));
            }
        }

        public FilterType FilterType
        {
            get => _filterType;
            set
            {
                if (_filterType == value)
                    return;

                // The switch is visible only for the drawing filter type.
                ShowTypeSwitch = value == FilterType.DrawingFilter;

                if (value == _filterType)
                    return;

                _filterType = value;
                OnPropertyChanged(nameof(FilterType));
            }
        }

        public Filter.SortingType SelectedSortingType
        {
            get => Filter.SelectedSortingType;
            set
            {
                if (SelectedSortingType == value)
                    return;

                Filter.SelectedSortingType = value;
                OnPropertyChanged(nameof(SelectedSortingType));
            }
        }

        /// <summary>
        /// SearchText is cleared first, on the old filter, and then replaced, so the new Filter's
        /// defaults are announced through the Filter setter; the display strings are emptied with it.
        /// </summary>
        public void Clear()
        {
            SearchText = null;
            Filter = new Filter();
            // Summaries return to null, the same state as when no source filter is given.
            FilterStatus = FilterDeadline = FilterPriority = FilterBuildingName = FilterDisciplines = null;
        }
    }
}
