/*
 * Turns a child device from the child device scanner into a device plugin; the scanner reports the
 * child together with its parent's name, product id, serial number and USB path. Child and parent
 * fields go into a ChildDeviceIdentifierEx, with the parent's collections. The first accepting MEF
 * device-family factory builds the plugin, and NonFactoryDevicePlugin stands in otherwise. The serial-number check and the RI
 * tracking lines for product name and firmware version follow.
 */
namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    using System;
    using System.Linq;
    using DevicePluginInterface;
    using GalaSoft.MvvmLight;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Shell.Domain.Model.MEFParts;
    using ChildDeviceScannerInterface;
    using DeviceFamilyFactoryPartInterface;

    internal static class WirelessDevicePluginFabrication
    {
        /// <summary>
        /// Creates an IDevicePlugin instance that matches the 'device'
        /// </summary>
        /// <param name="mefParts">Used to find registered factories</param>
        /// <param name="deviceInfo">Info about a device found by the ChildDeviceScanner</param>
        /// <returns>Returns a new IDevicePlugin instance</returns>
        public static IDevicePlugin Create(IMEFParts mefParts, ChildDeviceInfo deviceInfo)
        {
            Logger.Write(string.Format("WirelessDevicePluginFabrication.Create for a {0}", deviceInfo.ChildDeviceName));

            //// Create a DeviceIdentifier based on 'deviceInfo'
            var deviceIdentifier = new ChildDeviceIdentifierEx.ChildDeviceIdentifierEx
            {
                ChildDeviceName = deviceInfo.ChildDeviceName,
                ChildDeviceSerialNumber = deviceInfo.ChildDeviceSerialNumber,
                ChildDeviceMajorType = deviceInfo.ChildDeviceMajorType,
                ChildDeviceSubType = deviceInfo.ChildDeviceSubType,

                ParentDeviceName = deviceInfo.ParentDeviceName,
                ParentDeviceProductId = deviceInfo.ParentDeviceProductId,
                ParentDeviceSerialNumber = deviceInfo.ParentDeviceSerialNumber,
                ParentDeviceUsbDevicePath = deviceInfo.ParentDeviceUsbDevicePath,
                ParentDeviceVendorId = deviceInfo.ParentDeviceInfo.VendorId,
                ParentDeviceFirmwareVersion = deviceInfo.ParentDeviceInfo.FirmwareVersion,
                ParentDeviceInstanceId = deviceInfo.ParentDeviceInfo.DeviceInstanceId,
            };
            // The plug-ins open the parent device themselves, through every one of its collections.
            deviceIdentifier.ParentDeviceTopLevelCollections.AddRange(deviceInfo.ParentDeviceInfo.TopLevelCollections.Select(c => new UsbHidDeviceIdentifierEx.TopLevelCollection
            {
                VendorId = c.VendorId,
                ProductId = c.ProductId,
                Name = c.Name,
                FirmwareVersion = c.FirmwareVersion,
                SerialNumber = c.SerialNumber,
                DevicePath = c.DevicePath,
                ParentDeviceInstanceId = c.ParentDeviceInstanceId,
                ParentParentDeviceInstanceId = c.ParentParentDeviceInstanceId,
                MainUsagePage = c.MainUsagePage,
                MainUsagePageName = c.MainUsagePageName
            }));

            // As in the other fabrications, the first factory in MEF order whose CanCreateInstance
            // accepts the identifier is used.
            IDeviceFamilyFactoryPart deviceFamilyFactoryPart = mefParts.DeviceFamilyFactoryParts.FirstOrDefault(
                d => d.CanCreateInstance(deviceIdentifier));

            IDevicePlugin device = null;
            if (deviceFamilyFactoryPart != null)
            {
                Logger.Write(string.Format("WirelessDevicePluginFabrication.Create: Creating child device plugin for '{0}' using a factory", deviceInfo));
                device = deviceFamilyFactoryPart.CreateInstance(deviceIdentifier);
                // A null from an accepting factory is an error, not a reason to fall back to the
                // generic plugin.
                if (device == null)
                {
                    throw new Exception(
                            "WirelessDevicePluginFabrication.Create: factory.CreateInstance returned null");
                }
            }
            else
            {
                Logger.Write("WirelessDevicePluginFabrication.Create: Creating child device plugin (NonFactoryDevicePlugin)");
                // The child fallback reports neither serial-number nor firmware support, so it
                // always passes the check below and always logs its firmware as _unknown.
                device = new NonFactoryDevicePlugin(deviceIdentifier);
            }


            if (device.SupportsSerialNumber && string.IsNullOrEmpty(device.SerialNumber))
            {
                throw new Exception(
                          "WirelessDevicePluginFabrication.Create Missing serial number with the SupportsSerialNumber property equals true");
            }

            Logger.Write(string.Format("[Track:Attached Devices.{0}]", device.ProductName), "RI");

            // Unlike the USB HID path, there is no fallback to a scanner-reported version: without
            // plugin support and a version the key becomes ProductName_unknown.
            if (device.SupportsFirmwareVersion && device.FirmwareVersion != null)
            {
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_{1}]", device.ProductName, device.FirmwareVersion), "RI"); //Version added as suffux due to Omnitrix is overwritting as "currentValue + currentValueAdditive" 
            }
            else
            {
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_unknown]", device.ProductName), "RI"); //Version added as suffux due to Omnitrix is overwritting as "currentValue + currentValueAdditive" 
            }

            return device;
        }
    }
}
