/*
 * Turns a USB HID scan result into a device plugin and records usage statistics for it. The
 * scanner's top-level collections are copied into a UsbHidDeviceIdentifierEx, and one of them is
 * chosen as the device path. The first MEF device-family factory that accepts the identifier
 * builds the plugin, with NonFactoryDevicePlugin as the fallback. After the serial-number check,
 * tracking lines in the RI category record the product name, the product id and the firmware
 * version.
 */
namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    using System;
    using System.Linq;
    using UsbDeviceInfo;
    using UsbDeviceScannerInterface;
    using DevicePluginInterface;
    using Shell.Domain.Model.MEFParts;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using UsbHidDeviceIdentifierEx;
    using DeviceFamilyFactoryPartInterface;

#pragma warning disable 1591
    public static class UsbHidDevicePluginFabrication
    {
        public static IDevicePlugin Create(IMEFParts mefParts, UsbHidDeviceInfo deviceInfo)
        {
            Logger.Write(string.Format("UsbHidDevicePluginFabrication.Create for a {0}", deviceInfo.Name));

            UsbHidDeviceIdentifierEx deviceIdentifier = new UsbHidDeviceIdentifierEx
            {
                ProductId = deviceInfo.ProductId,
                VendorId = deviceInfo.VendorId,
                ProductName = deviceInfo.Name,
                FirmwareVersion = deviceInfo.FirmwareVersion,
                SerialNumber = deviceInfo.SerialNumber,
                DeviceInstanceId = deviceInfo.DeviceInstanceId
            };

            // Every collection is copied, not just the one picked for DevicePath, so
            // CanCreateInstance and CreateInstance see every interface of the device.
            foreach (var deviceInterfaceInfo in deviceInfo.TopLevelCollections)
            {
                TopLevelCollection additionalDevice = new TopLevelCollection
                {
                    VendorId = deviceInterfaceInfo.VendorId,
                    ProductId = deviceInterfaceInfo.ProductId,
                    Name = deviceInterfaceInfo.Name,
                    FirmwareVersion = deviceInterfaceInfo.FirmwareVersion,
                    SerialNumber = deviceInterfaceInfo.SerialNumber,
                    DevicePath = deviceInterfaceInfo.DevicePath,
                    ParentDeviceInstanceId = deviceInterfaceInfo.ParentDeviceInstanceId,
                    ParentParentDeviceInstanceId = deviceInterfaceInfo.ParentParentDeviceInstanceId,
                    MainUsagePage = deviceInterfaceInfo.MainUsagePage,
                    MainUsagePageName = deviceInterfaceInfo.MainUsagePageName
                };

                deviceIdentifier.TopLevelCollections.Add(additionalDevice);
            }

            {
                // The path is chosen by priority: first the collection whose MainUsagePage is
                // 0xFF00, else the first with 0x000B, else the first collection of any kind. For
                // example, collections with pages 0x0C and 0x0B give the path of the 0x0B one. A
                // device with no collections throws here, before any factory is consulted.
                var vendorCollection = deviceInfo.TopLevelCollections.FirstOrDefault(d => d.MainUsagePage == 0xFF00);  // 65280
                if (vendorCollection != null)
                {
                    deviceIdentifier.DevicePath = vendorCollection.DevicePath;
                }
                else
                {
                    var p = deviceInfo.TopLevelCollections.FirstOrDefault(d => d.MainUsagePage == 0x000B);  // 11
                    if (p != null)
                    {
                        deviceIdentifier.DevicePath = p.DevicePath;
                    }
                    else if (deviceInfo.TopLevelCollections.Any())
                    {
                        deviceIdentifier.DevicePath = deviceInfo.TopLevelCollections[0].DevicePath;
                    }
                    else
                    {
                        throw new Exception("No TopLevelCollections items");
                    }
                }
            }



            // DevicePath is set before this search, so factories that read it see the chosen
            // collection; the earliest accepting factory in MEF order wins.
            IDeviceFamilyFactoryPart deviceFamilyFactoryPart = mefParts.DeviceFamilyFactoryParts.FirstOrDefault(
                part => part.CanCreateInstance(deviceIdentifier));

            IDevicePlugin newDevicePlugin = null;
            if (deviceFamilyFactoryPart != null)
            {
                Logger.Write("UsbHidDevicePluginFabrication.Create: Creating Usb Hid device plugin using a factory");
                newDevicePlugin = deviceFamilyFactoryPart.CreateInstance(deviceIdentifier);
                if (newDevicePlugin == null)
                {
                    throw new Exception(
                          "UsbHidDevicePluginFabrication.Create: factory.CreateInstance returned null");
                }
            }
            else
            {
                Logger.Write("UsbHidDevicePluginFabrication.Create: Creating offline device plugin (NonFactoryDevicePlugin)");
                // The cast picks the UsbHidDeviceIdentifier constructor. That constructor reports
                // no serial-number support, so this fallback always passes the check below and
                // marks itself as USB-connected.
                newDevicePlugin = new NonFactoryDevicePlugin((UsbHidDeviceIdentifier)deviceIdentifier);
            }

            if (newDevicePlugin.SupportsSerialNumber && string.IsNullOrEmpty(newDevicePlugin.SerialNumber))
            {
                throw new Exception(
                          "UsbHidDevicePluginFabrication.Create Missing serial number with the SupportsSerialNumber property equals true");
            }

            Logger.Write(string.Format("[Track:Attached Devices.{0}]", newDevicePlugin.ProductName), "RI");

            // Factory plugins may expose a different identifier type, so the product id is tracked
            // only when Id is a UsbHidDeviceIdentifier; X4 pads it to four hex digits, so 0x1A
            // becomes 0x001A.
            if (newDevicePlugin.Id is UsbHidDeviceIdentifier)
            {
                Logger.Write(string.Format("[Track:Attached Devices (PID).0x{0:X4}]", (newDevicePlugin.Id as UsbHidDeviceIdentifier).ProductId), "RI");
            }


            // The plugin's own version is used only when it claims firmware support and has one.
            // Otherwise the scanner's version is used, and when both are null the key ends in
            // _unknown. For example, a plugin without support and a scanned 2.1.0 logs
            // ProductName_2.1.0.
            Version fwVersion = null;
            if (newDevicePlugin.SupportsFirmwareVersion && newDevicePlugin.FirmwareVersion != null)
            {
                fwVersion = newDevicePlugin.FirmwareVersion;
            }
            else if (deviceInfo.FirmwareVersion != null)
            {
                fwVersion = deviceInfo.FirmwareVersion;
            }

            if (fwVersion != null)
            {
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_{1}]", newDevicePlugin.ProductName, fwVersion), "RI"); //Version added as suffux due to Omnitrix is overwritting as "currentValue + currentValueAdditive" 
            }
            else
            {
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_unknown]", newDevicePlugin.ProductName), "RI"); //Version added as suffux due to Omnitrix is overwritting as "currentValue + currentValueAdditive" 
            }

            return newDevicePlugin;
        }
    }
#pragma warning restore 1591
}
