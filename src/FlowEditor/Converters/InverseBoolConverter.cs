/*
 * Inverts a bool for WPF bindings, and applies the same logic in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BelreTo.FlowEditor.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a bool false yields true; null or any non-bool value yields false.
            return value is bool b && !b;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && !b;
        }
    }
}
