using System;
using System.Globalization;
using System.Windows.Data;

namespace Shell.Presentation.Converters
{
    /// <summary>
    /// Converts null to true and anything else to false; with the parameter "Inverted", anything
    /// but null gives true.
    /// </summary>
    public class InvertableNullToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isNull = value == null;
            return "Inverted".Equals(parameter) ? !isNull : isNull;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
