using System;
using System.Globalization;
using System.Windows.Data;

namespace Shell.Presentation.Converters
{
    /// <summary>
    /// Converter for removing SDK prefix if it is included
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class RemoveSdkPrefixConverter : IValueConverter
    {
        private const string JPCSSDKSOFTPHONENAMEPREFIX = "[JPCSSDK]";

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value produced by the binding source.</param><param name="targetType">The type of the binding target property.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string currentValue = value as string;

            if (String.IsNullOrEmpty(currentValue))
            {
                return value;
            }

            if (!String.IsNullOrEmpty(currentValue) && currentValue.StartsWith(JPCSSDKSOFTPHONENAMEPREFIX))
            {
                return currentValue.Remove(0, JPCSSDKSOFTPHONENAMEPREFIX.Length); 
            }

            return currentValue;
        }


        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
