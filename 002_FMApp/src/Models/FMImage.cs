namespace FMApp.Models
{
    /// <summary>
    /// A photo shown on a report: its title, the full image and its thumbnail.
    /// </summary>
    public class FMImage
    {
        public string Title;
        public string ImageURL;
        public string ThumbnailURL;
    }
}
