using System;
using System.Globalization;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// XAML: Text="{Binding Converter={StaticResource Lang}, ConverterParameter=Torch}" shows the
    /// translated parameter; without a parameter the bound value is translated.
    /// </summary>
    public class LanguageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var key = parameter as string ?? value?.ToString();
            return key == null ? null : L.T(key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
