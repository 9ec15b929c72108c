/*
 * Converts a binding value to a Color. The value may be null, a Color, a hex text, or any number
 * read as 0xAARRGGBB. ConvertBack packs a Color into a uint in the same layout.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Common.Converters
{
    /// <summary>
    /// A colour from a number 0xAARRGGBB (no alpha byte: opaque), a hex text ("#RRGGBB") or a Color.
    /// </summary>
    public class ColorConverter : IValueConverter
    {
        /// <summary>
        /// An alpha byte of 0 counts as opaque, e.g. 0x336699 becomes opaque, while 0x80336699
        /// keeps alpha 0x80. A fully transparent colour therefore cannot be given as a number.
        /// </summary>
        public static Color UIntToColor(long argb)
        {
            var alpha = (argb >> 24) & 0xFF;
            if (alpha == 0)
                alpha = 0xFF;
            return Color.FromRgba((int)((argb >> 16) & 0xFF), (int)((argb >> 8) & 0xFF), (int)(argb & 0xFF), (int)alpha);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case null:
                    return Color.Default;
                case Color color:
                    return color;
                case string text:
                    // Blank text gives Color.Default; any other text goes to Color.FromHex.
                    return string.IsNullOrWhiteSpace(text) ? Color.Default : Color.FromHex(text);
                default:
                    // Texts are handled above, so this reads numbers such as int, uint or long; a
                    // value that Convert.ToInt64 cannot handle throws.
                    return UIntToColor(System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Each component from 0 to 1 is scaled by 255 and truncated, e.g. opaque red gives
            // 0xFFFF0000.
            var color = (Color)value;
            return (uint)((int)(color.A * 255) << 24 | (int)(color.R * 255) << 16 | (int)(color.G * 255) << 8 | (int)(color.B * 255));
        }
    }
}
