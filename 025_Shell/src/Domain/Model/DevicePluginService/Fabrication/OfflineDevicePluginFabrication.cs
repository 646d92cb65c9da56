/*
 * Turns a record from the offline device scanner into a device plugin. The record's fields are
 * copied into an OfflineDeviceIdentifier. The first registered device-family factory that accepts
 * that identifier builds the plugin, and NonFactoryDevicePlugin stands in when none accepts it.
 * The result is rejected if it claims serial-number support but has no serial number.
 */
namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    using System;
    using System.Linq;
    using DevicePluginInterface;
    using GalaSoft.MvvmLight;
    using DeviceFamilyFactoryPartInterface;
    using Shell.Domain.Model.MEFParts;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Shell.Domain.Model.OfflineDeviceScanner;

    internal static class OfflineDevicePluginFabrication
    {
        /// <summary>
        /// Creates an IDevicePlugin instance that matches the 'device'
        /// </summary>
        /// <param name="mefParts">Used to find registered factories</param>
        /// <param name="deviceInfo">Info about a device found by the OfflineDeviceScanner</param>
        /// <returns>Returns a new IDevicePlugin instance</returns>
        public static IDevicePlugin Create(IMEFParts mefParts, OfflineDeviceInfo deviceInfo)
        {
            //// Create a DeviceIdentifier based on 'deviceInfo'
            var deviceId = new OfflineDeviceIdentifier
            {
                FirmwareVersion = deviceInfo.FirmwareVersion,
                VendorId = deviceInfo.VendorId,

                ProductName = deviceInfo.ProductName,
                MajorType = deviceInfo.MajorType,
                SubType = deviceInfo.SubType,
                ProductId = deviceInfo.ProductId,
                SupportsFirmwareVersion = deviceInfo.SupportsFirmwareVersion,
                SerialNumber = deviceInfo.SerialNumber
            };

            // FirstOrDefault asks the factories in the order MEF exposes them, so when two
            // factories accept the same identifier the earlier one wins and CanCreateInstance is
            // not called on the rest.
            IDeviceFamilyFactoryPart deviceFamilyFactoryPart = mefParts.DeviceFamilyFactoryParts.FirstOrDefault(
                d => d.CanCreateInstance(deviceId));

            IDevicePlugin device = null;
            if (deviceFamilyFactoryPart != null)
            {
                Logger.Write("OfflineDevicePluginFabrication.Create: Creating offline device plugin using a factory");
                device = deviceFamilyFactoryPart.CreateInstance(deviceId);
                // A factory that accepts an identifier but returns null is treated as an error,
                // not as a reason to fall back to the generic plugin.
                if (device == null)
                {
                    throw new Exception(
                            "OfflineDevicePluginFabrication.Create: factory.CreateInstance returned null");
                }
            }
            else
            {
                Logger.Write("OfflineDevicePluginFabrication.Create: Creating offline device plugin (NonFactoryDevicePlugin)");
                // This fallback always reports SupportsSerialNumber as true, so an offline device
                // whose SerialNumber is null or empty ends in the exception below.
                device = new NonFactoryDevicePlugin(deviceId);
            }

            if (device.SupportsSerialNumber && string.IsNullOrEmpty(device.SerialNumber))
            {
                throw new Exception(
                          "OfflineDevicePluginFabrication.Create Missing serial number with the SupportsSerialNumber property equals true");
            }

            return device;
        }
    }
}
