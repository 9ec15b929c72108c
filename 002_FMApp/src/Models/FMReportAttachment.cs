/*
 * One file attached to a report entry, with its URL, thumbnail URL and extension.
 */
namespace FMApp.Models
{
    public class FMReportAttachment
    {
        public string Title;
        public string FileURL;
        public string ThumbnailURL;
        public string FileExtension;
    }
}
