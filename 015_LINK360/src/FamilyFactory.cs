/*
 * Decides which attached or remembered devices this plug-in handles and builds a device object for
 * each of them. The host finds FamilyFactory through MEF and first asks CanCreateInstance, which
 * matches a fixed vendor and product ID list. CreateInstance then has the shared Autofac container
 * resolve IDevicePlugin with the identifier as a typed parameter, so Autofac picks the PluginDevice
 * constructor for that identifier type. The dongle is never a child device, so child identifiers
 * are not taken.
 */
using Autofac;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace LINK360
{
    /// <summary>
    /// The MEF export makes this class discoverable as an IDeviceFamilyFactoryPart without the host
    /// referencing the type directly.
    /// </summary>
    [Export(typeof (IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Returns true for vendor 0x0B0E with product 0xA345 or 0xA346 (the dongle's two variants)
        /// or 0xA347 (the dongle in firmware-update mode), given as a USB identifier or as an
        /// offline identifier. Anything else falls through to false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbDeviceId = deviceId as UsbDeviceIdentifier;
            // The null-conditional operator makes this compare a null int? with 0x0B0E when
            // deviceId is not a UsbDeviceIdentifier. That comparison is false, so non-USB
            // identifiers skip the switch without a separate null check.
            if (usbDeviceId?.VendorId == 0x0B0E)
                switch (usbDeviceId.ProductId)
                {
                    case 0xA345:
                    case 0xA346:
                    case 0xA347:
                        return true;
                }
            var offlineId = deviceId as OfflineDeviceIdentifier;
            if (offlineId != null)
            {
                if (offlineId.VendorId != null && offlineId.ProductId != null)
                    if (offlineId.VendorId.Value == 0x0B0E)
                        switch (offlineId.ProductId.Value)
                        {
                            case 0xA345:
                            case 0xA346:
                            case 0xA347:
                                return true;
                        }
            }
            return false;
        }

        /// <summary>
        /// Returns null when CanCreateInstance rejects the identifier or no branch's type fits.
        /// Only the first matching is-test runs. The type of each TypedParameter decides which
        /// PluginDevice constructor Autofac uses.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin devicePlugin = null;
            if (CanCreateInstance(deviceId))
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    var identifier = (UsbHidDeviceIdentifier) deviceId;
                    devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(
                        new TypedParameter(typeof (UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), identifier));
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    var identifier = (UsbDeviceIdentifier) deviceId;
                    devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(
                        new TypedParameter(typeof (UsbDeviceIdentifier), identifier));
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    var identifier = (OfflineDeviceIdentifier) deviceId;
                    devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(
                        new TypedParameter(typeof (OfflineDeviceIdentifier), identifier));
                }
            return devicePlugin;
        }

        /// <summary>
        /// A new Guid object is built on every read, but it always carries the same value, so the
        /// factory's identity never changes between calls.
        /// </summary>
        public Guid Id
        {
            get { return new Guid("3F6B2D8A-9C41-4E57-B0D3-7A1E5C92F468"); }
        }

        public Version Version
        {
            // The version is read from the assembly that contains this factory, so it tracks the
            // plug-in's build and not the device's firmware.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
