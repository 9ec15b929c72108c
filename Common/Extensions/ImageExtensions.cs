using Xamarin.Forms;

namespace Common.Extensions
{
    public static class ImageExtensions
    {
        /// <summary>The colour the platform paints the image's shape in (Default: the image's own colours).</summary>
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.CreateAttached("TintColor", typeof(Color), typeof(ImageExtensions), Color.Default);

        public static Color GetTintColor(BindableObject image) => (Color)image.GetValue(TintColorProperty);

        public static void SetTintColor(BindableObject image, Color value) => image.SetValue(TintColorProperty, value);

        public static void SetTintColor(this Image image, Color value) => image.SetValue(TintColorProperty, value);
    }
}
