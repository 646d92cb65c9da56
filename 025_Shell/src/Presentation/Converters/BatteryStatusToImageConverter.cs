using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Shell.Presentation.Converters
{
    /// <summary>
    /// BatteryStatusToImageConverter converts battery status (percentage, charging) to the image.
    /// </summary>
    public class BatteryStatusToImageConverter: IMultiValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <returns>A converted value. </returns>
        /// <param name="values">The values produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // parameters check
            bool? charging = values[0] as bool?;
            int? batteryPercentage = values[1] as int?;

            // not enought data for this command
            if (!charging.HasValue || !batteryPercentage.HasValue)
            {
                return DependencyProperty.UnsetValue;
            }

            int imageIndex = 1;

            if (batteryPercentage == 0)
            {
                imageIndex = 0;
            }
            else if (charging.Value)
            {
                imageIndex = 1;
            }
            else if (batteryPercentage < 20)
            {
                imageIndex = 1;
            }
            else if (batteryPercentage < 40)
            {
                imageIndex = 2;
            }
            else if (batteryPercentage < 60)
            {
                imageIndex = 3;
            }
            else if (batteryPercentage < 80)
            {
                imageIndex = 4;
            }
            else if (batteryPercentage <= 100)
            {
                imageIndex = 5;
            }

            string selectedImageUri = string.Format(
                "pack://application:,,,/RalmeVex;component/Presentation/Images/Battery_{0}.png",
                imageIndex
                );

            BitmapImage returnImage = new BitmapImage();

            try
            {
                returnImage.BeginInit();

                // do not cache bitmap source
                // add CacheOption="OnLoad" to image Source attribute to prevent keeping file in use for a long period of time
                returnImage.CacheOption = BitmapCacheOption.OnLoad;

                // add CreateOptions="IgnoreImageCache" to image Source attribute to disable use of 
                // WPF infrastructure cacheing
                returnImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;

                // load image from resources - IMPORTANT absolute path as app uri
                returnImage.UriSource = new Uri(selectedImageUri);

                returnImage.EndInit();

                return returnImage;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// ConvertBack operation for this converter is not supported
        /// </summary>
        /// <returns>NotImplementedException</returns>
        /// <param name="value">n/a</param>
        /// <param name="targetTypes">n/a</param>
        /// <param name="parameter">n/a</param>
        /// <param name="culture">n/a</param>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
