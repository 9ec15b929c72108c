namespace Common.Models
{
    /// <summary>How a report row lays out its key and value.</summary>
    public enum RowFormatting
    {
        /// <summary>Key and value side by side.</summary>
        SingleColumn,
        /// <summary>Key above value, two pairs a row.</summary>
        TwoColumns,
        /// <summary>Chosen by the page (device width or text length).</summary>
        Auto,
        /// <summary>The layout of an entry group.</summary>
        Entry,
        /// <summary>The layout of a column group.</summary>
        Columns
    }
}
