using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Common.ViewModels
{
    /// <summary>
    /// A list view model with a search: SearchedItems holds the items of Items that IncludeItem
    /// accepts for the search text (and the Filter, when one is set), ordered by OrderBy and
    /// OrderDirection through the subclass's GetOrderBy* keys. It is rebuilt whenever the items,
    /// the search, the filter or the order change.
    /// </summary>
    public abstract class ViewModelSearchable<T> : ViewModelBase
    {
        ObservableCollection<T> ungroupedItems = new ObservableCollection<T>();
        IList searchedItems = new ObservableCollection<T>();
        IItemFilter<T> filter;
        SortType orderBy;
        SortDirection orderDirection;

        /// <summary>The search typed; null while none is typed (also once it is cleared).</summary>
        public string SearchString { get; private set; }

        /// <summary>All items, before search and filter; changes to the collection redo the search.</summary>
        public ObservableCollection<T> UngroupedItems => ungroupedItems;

        public ObservableCollection<T> Items
        {
            get => ungroupedItems;
            set
            {
                ungroupedItems.CollectionChanged -= Items_CollectionChanged;
                ungroupedItems = value ?? new ObservableCollection<T>();
                ungroupedItems.CollectionChanged += Items_CollectionChanged;
                OnPropertyChanged();
                OnPropertyChanged(nameof(UngroupedItems));
                UpdateSort();
            }
        }

        /// <summary>The rows shown: an ObservableCollection&lt;T&gt;.</summary>
        public IList SearchedItems
        {
            get => searchedItems;
            private set => Set(ref searchedItems, value);
        }

        public IItemFilter<T> Filter
        {
            get => filter;
            set
            {
                filter = value;
                OnPropertyChanged();
                UpdateSort();
            }
        }

        public SortType OrderBy
        {
            get => orderBy;
            set
            {
                if (Set(ref orderBy, value))
                    UpdateSort();
            }
        }

        public SortDirection OrderDirection
        {
            get => orderDirection;
            set
            {
                if (Set(ref orderDirection, value))
                    UpdateSort();
            }
        }

        protected ViewModelSearchable()
        {
            ungroupedItems.CollectionChanged += Items_CollectionChanged;
        }

        void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => UpdateSort();

        public void SetCollectionFromList(IEnumerable<T> list)
        {
            Items = new ObservableCollection<T>(list ?? Enumerable.Empty<T>());
        }

        public void PerformSearch(string searchString)
        {
            SearchString = string.IsNullOrEmpty(searchString) ? null : searchString;
            UpdateSort();
        }

        /// <summary>Rebuilds SearchedItems from Items with the current search, filter and order.</summary>
        public void UpdateSort()
        {
            var included = ungroupedItems.Where(item => IncludeItem(SearchString, item) && (filter == null || filter.IncludeItem(item)));
            SearchedItems = new ObservableCollection<T>(OrderInGroups(included));
        }

        /// <summary>Orders the rows of each group under its header (IGroupHeader); the groups keep their order.</summary>
        IEnumerable<T> OrderInGroups(IEnumerable<T> items)
        {
            var group = new List<T>();
            foreach (var item in items)
            {
                if (!(item is IGroupHeader header && header.IsGroupHeader))
                {
                    group.Add(item);
                    continue;
                }
                foreach (var row in Order(group))
                    yield return row;
                group.Clear();
                yield return item;
            }
            foreach (var row in Order(group))
                yield return row;
        }

        IEnumerable<T> Order(IEnumerable<T> items)
        {
            var descending = OrderDirection == SortDirection.Descending;
            switch (OrderBy)
            {
                case SortType.Custom:
                    return By(items, GetOrderByString, StringComparer.Ordinal, descending);
                case SortType.Alphabetically:
                case SortType.Title:
                case SortType.LayerField:
                    return By(items, GetOrderByString, StringComparer.CurrentCultureIgnoreCase, descending, GetOrderByInteger);
                case SortType.FloorNumber:
                    return By(items, GetOrderByInteger, Comparer<int>.Default, descending, GetOrderByString);
                case SortType.CreatedDate:
                case SortType.DueDate:
                    return By(items, GetOrderByDate, Comparer<DateTime?>.Default, descending);
                case SortType.ModifiedDateDesc:
                    return By(items, GetOrderByDate, Comparer<DateTime?>.Default, !descending);
                default:
                    return descending ? items.Reverse() : items;
            }
        }

        static IEnumerable<T> By<TKey>(IEnumerable<T> items, Func<T, TKey> key, IComparer<TKey> comparer, bool descending)
        {
            return descending ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer);
        }

        static IEnumerable<T> By<TKey, TThen>(IEnumerable<T> items, Func<T, TKey> key, IComparer<TKey> comparer, bool descending, Func<T, TThen> then)
        {
            var ordered = descending ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer);
            return descending ? ordered.ThenByDescending(then) : ordered.ThenBy(then);
        }

        protected override bool HasRows => ungroupedItems.Count > 0;

        /// <summary>Whether the item matches the search text (empty text: every item).</summary>
        protected abstract bool IncludeItem(string searchString, T item);

        protected virtual string GetOrderByString(T item) => item?.ToString() ?? "";

        protected virtual int GetOrderByInteger(T item) => 0;

        protected virtual DateTime? GetOrderByDate(T item) => null;
    }

    /// <summary>A row that heads a group in a grouped list: the rows after it, up to the next header, are its group.</summary>
    public interface IGroupHeader
    {
        bool IsGroupHeader { get; }
    }
}
