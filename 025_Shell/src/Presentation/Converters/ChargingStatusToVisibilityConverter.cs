using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Shell.Presentation.Converters
{
    /// <summary>
    /// Converts status  of the charging  of the headset with power, low battery levels, battery level and the battery level
    /// show / not show the charging  level of the headset
    /// 
    /// </summary>
    public class ChargingStatusToVisibilityConverter: IMultiValueConverter
    {
        #region IMultiValueConverter Members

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
            bool? showBatteryStatus = values[0] as bool?;
            bool? charging = values[1] as bool?;
            bool? busylight = values[2] as bool?;
            bool? isDockable = values[3] as bool?;
            bool? dockablePowed = values[4] as bool?;
            bool? signalingLowBattery = values[5] as bool?;

            // not enought data for this command
            if (!showBatteryStatus.HasValue ||
                !charging.HasValue ||
                !busylight.HasValue ||
                !isDockable.HasValue ||
                !dockablePowed.HasValue ||
                !signalingLowBattery.HasValue)
            {
                return DependencyProperty.UnsetValue;
            }

            if (!showBatteryStatus.Value)
            {
                return Visibility.Collapsed;
            }

            if
            (
                charging.Value ||
                (busylight.Value && isDockable.Value) ||
                (signalingLowBattery.Value && dockablePowed.Value)
            )
            {
                return Visibility.Visible;
            }
                
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <returns>A converted value. </returns>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetTypes">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
