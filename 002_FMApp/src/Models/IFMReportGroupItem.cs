namespace FMApp.Models
{
    /// <summary>
    /// One group of a report page: a column of lines, an entry, a 2D location or a placement image.
    /// </summary>
    public interface IFMReportGroupItem
    {
    }
}
