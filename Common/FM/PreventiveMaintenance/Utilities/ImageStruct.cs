using Xamarin.Forms;

namespace FM.PreventiveMaintenance.Utilities
{
    /// <summary>An icon for an action: the image, its tint, and whether it belongs with the secondary actions. The default has no image.</summary>
    public struct ImageStruct
    {
        public string ImageSource { get; set; }
        public Color ImageColor { get; set; }
        public bool Secondary { get; set; }
    }
}
