/*
 * Decides whether a device identifier belongs to this headset model and, if it does, builds that
 * device's plugin. CreateInstance first repeats the CanCreateInstance test. It then branches on
 * the identifier's concrete kind and resolves IDevicePlugin from the shared IocContainer, passing
 * the identifier as a typed constructor argument. The class is exported through MEF as an
 * IDeviceFamilyFactoryPart, and the host can tell this part apart by its Version and Id.
 */
using System;
using System.Reflection;

using Autofac;

using DeviceFamilyFactoryPartInterface;

using DevicePluginInterface;

using Stealth;

namespace Stealth
{
    [System.ComponentModel.Composition.Export(typeof(IDeviceFamilyFactoryPart))]
    internal class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            // USB identifiers match on the vendor plus either of two product IDs. For example,
            // vendor 0x0B0E with product 0x0962 returns true, while the same vendor with any other
            // product falls through to the later type checks.
            if (deviceId is UsbDeviceIdentifier device)
            {
                if (device.VendorId == 0x0B0E)
                {
                    if (device.ProductId == 0x0962  ||
                        device.ProductId == 0x0963)
                    {
                        return true;
                    }
                }
            }

            // Each pair of nullable offline fields is compared only when both values are present.
            // Only product 0x0963 is accepted here, not 0x0962. An offline identifier that matches
            // neither pair returns false at once and never reaches the child check.
            if (deviceId is OfflineDeviceIdentifier offlineDeviceIdentifier)
            {
                if (offlineDeviceIdentifier.VendorId != null &&
                    offlineDeviceIdentifier.ProductId != null)
                {
                    if (offlineDeviceIdentifier.VendorId              == 0x0B0E && 
                        offlineDeviceIdentifier.ProductId             == 0x0963)
                    {
                        return true;
                    }
                }
                
                if (offlineDeviceIdentifier.MajorType != null &&
                    offlineDeviceIdentifier.SubType   != null)
                {
                    if (offlineDeviceIdentifier.MajorType == (int)MajorDeviceType.Headset &&
                        offlineDeviceIdentifier.SubType   == (int)HeadsetDeviceType.StealthGXB3500PC)
                    {
                        return true;
                    }
                }
                
                return false;
            }
            
            // Child devices are recognised only by the headset major type and this model's
            // subtype, never by vendor or product ID.
            if (deviceId is ChildDeviceIdentifier child)
            {
                if (child.ChildDeviceMajorType != null &&
                    child.ChildDeviceMajorType == (int)MajorDeviceType.Headset &&
                    child.ChildDeviceSubType != null &&
                    child.ChildDeviceSubType == (int)HeadsetDeviceType.StealthGXB3500PC)
                {
                    return true;
                }
            }
            
            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            // A device this part does not recognise gets null back rather than an exception.
            if (!CanCreateInstance(deviceId)) return null;

            IDevicePlugin devicePlugin = null;

            // The HID case is tested before the general USB case so that it takes its own branch.
            // An identifier that matches none of the branches leaves devicePlugin null.
            if (deviceId is UsbHidDeviceIdentifier usbHidDeviceIdentifer)
            {
                // TypedParameter hands the identifier to the plugin constructor parameter of the
                // named type. Each Resolve builds a new plugin, which the container never
                // disposes.
                devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), usbHidDeviceIdentifer));
            }
            else if (deviceId is UsbDeviceIdentifier usbDeviceIdentifier)
            {
                devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbDeviceIdentifier), usbDeviceIdentifier));
            }
            else if (deviceId is ChildDeviceIdentifier)
            {
                // The explicit cast requires the identifier to really be a ChildDeviceIdentifierEx
                // and throws InvalidCastException otherwise.
                var childDeviceIdentifier = (ChildDeviceIdentifierEx.ChildDeviceIdentifierEx)deviceId;
                devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx), childDeviceIdentifier));
            }
            else if (deviceId is OfflineDeviceIdentifier offlineDeviceIdentifier)
            {
                devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(OfflineDeviceIdentifier), offlineDeviceIdentifier));
            }

            return devicePlugin;
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // The GUID is fixed, so the part keeps the same identity across runs.
            get { return new Guid("08F8FBDA-263C-4595-9B7B-75B50003B69F"); }
        }
    }
}
