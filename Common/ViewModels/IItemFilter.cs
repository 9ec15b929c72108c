namespace Common.ViewModels
{
    /// <summary>
    /// A filter a searchable list applies on top of its search text: an item is shown only when
    /// the filter includes it.
    /// </summary>
    public interface IItemFilter<T>
    {
        string SearchText { get; set; }

        bool IncludeItem(T item);

        bool IsFiltering(bool excludeFolder = false);

        SortType GetSortOrder();

        IItemFilter<T> Clone();
    }

    /// <summary>
    /// Marks a filter whose state can be shown as a filter bar (its text is ToString()).
    /// </summary>
    public interface IFilter
    {
        string SearchText { get; set; }

        bool IsFiltering(bool excludeFolder = false);
    }
}
