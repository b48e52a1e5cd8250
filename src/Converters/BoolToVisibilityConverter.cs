/*
 * WPF binding converter that shows an element for true and collapses it for false, null or any
 * non-bool value. Converting back gives true only for Visible, so Hidden also gives false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TelneVan.Converters
{
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility v && v == Visibility.Visible;
        }
    }
}
