/*
 * Turns any bound value into whether its text has a non-white-space character; it converts one way
 * only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Common.Converters
{
    /// <summary>Whether a text has anything but white space (for IsVisible bindings).</summary>
    public class StringNonEmptyConverter : IValueConverter
    {
        /// <summary>
        /// Works on the value's ToString, so null and "  " give false, while the number 0 gives
        /// true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !string.IsNullOrWhiteSpace(value?.ToString());

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("A text cannot be made from whether it is empty.");
        }
    }
}
