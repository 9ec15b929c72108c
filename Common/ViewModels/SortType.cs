namespace Common.ViewModels
{
    /// <summary>
    /// Which key ViewModelSearchable orders by. None keeps the order the items were given in.
    /// </summary>
    public enum SortType
    {
        None,
        /// <summary>GetOrderByString, compared ordinally (a subclass's own key scheme).</summary>
        Custom,
        Alphabetically,
        Title,
        LayerField,
        /// <summary>GetOrderByInteger, then GetOrderByString.</summary>
        FloorNumber,
        CreatedDate,
        DueDate,
        /// <summary>GetOrderByDate, newest first.</summary>
        ModifiedDateDesc
    }
}
