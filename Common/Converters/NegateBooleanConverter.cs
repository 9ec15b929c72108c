using System;
using System.Globalization;
using Xamarin.Forms;

namespace Common.Converters
{
    /// <summary>true ↔ false (a missing value counts as false, so it gives true).</summary>
    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }
}
