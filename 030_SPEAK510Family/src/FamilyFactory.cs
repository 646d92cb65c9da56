/*
 * Decides whether a device identifier belongs to this speakerphone family and, if so, builds the
 * device plug-in for it. USB identifiers match on one vendor ID and three product IDs. Offline
 * identifiers match on the same IDs when both are known, and otherwise on the major/sub type pairs
 * 8/1 or 1/3. Child identifiers match on those type pairs only. CreateInstance runs the same check
 * again, then asks the shared Autofac container for an IDevicePlugin and passes the identifier as
 * a typed constructor parameter.
 */
using System;
using System.Reflection;
using System.ComponentModel.Composition;
using Autofac;

namespace SPEAK510Family
{
    /// <summary>
    /// Exported through MEF as IDeviceFamilyFactoryPart, so a composition container can discover
    /// this factory and supply it under that contract.
    /// </summary>
    [Export(typeof(DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart))]
    public class FamilyFactory : DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Tests each identifier kind in turn with as-casts. A kind that does not match falls
        /// through to the next test, and false is returned only when no test accepts. USB
        /// identifiers are judged on vendor and product ID alone and never on type.
        /// </summary>
        public bool CanCreateInstance(DevicePluginInterface.DeviceIdentifier deviceId)
        {
            var usbDeviceId = deviceId as DevicePluginInterface.UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                if (usbDeviceId.VendorId == 0x0B0E)
                {
                    switch (usbDeviceId.ProductId)
                    {
                        case 0x0420:
                        case 0x0421:
                        case 0x0422:
                            return true;
                    }
                }
            }

            var offlineId = deviceId as DevicePluginInterface.OfflineDeviceIdentifier;
            if (offlineId != null)
            {
                // Vendor and product take priority: when both are present only they decide. For
                // example, VendorId 0x0B0E with ProductId 0x0423 returns false without the type
                // being consulted. When either one is null, the major/sub type pairs are tried
                // instead.
                if (offlineId.VendorId != null && offlineId.ProductId != null)
                {
                    if (offlineId.VendorId == 0x0B0E)
                    {
                        switch (offlineId.ProductId)
                        {
                            case 0x0420:
                            case 0x0421:
                            case 0x0422:
                                return true;
                        }
                    }
                }
                else
                {
                    // Two type pairs are accepted, major 8 with sub 1 or major 1 with sub 3. A
                    // null major or sub type never matches.
                    if (offlineId.MajorType != null)
                    {
                        if (offlineId.MajorType == 8 && offlineId.SubType != null)
                        {
                            if (offlineId.SubType == 1)
                            {
                                return true;
                            }
                        }
                    }

                    if (offlineId.MajorType != null)
                    {
                        if (offlineId.MajorType == 1 && offlineId.SubType != null)
                        {
                            if (offlineId.SubType == 3)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // Child identifiers are judged only by the same two type pairs. For example,
            // ChildDeviceMajorType 1 with ChildDeviceSubType 3 returns true, and any other
            // combination falls through to false.
            var childDeviceId = deviceId as DevicePluginInterface.ChildDeviceIdentifier;
            if (childDeviceId != null)
            {
                if (childDeviceId.ChildDeviceMajorType != null)
                {
                    if (childDeviceId.ChildDeviceMajorType == 8 && childDeviceId.ChildDeviceSubType != null)
                    {
                        if (childDeviceId.ChildDeviceSubType == 1)
                        {
                            return true;
                        }
                    }
                }

                if (childDeviceId.ChildDeviceMajorType != null)
                {
                    if (childDeviceId.ChildDeviceMajorType == 1 && childDeviceId.ChildDeviceSubType != null)
                    {
                        if (childDeviceId.ChildDeviceSubType == 3)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for anything CanCreateInstance rejects. Otherwise each branch chooses which
        /// declared type the Autofac TypedParameter carries, so the container hands the identifier
        /// to the PluginDevice constructor parameter of that type. The plug-in is registered as
        /// externally owned, so the caller, not the container, is responsible for its disposal.
        /// </summary>
        public DevicePluginInterface.IDevicePlugin CreateInstance(DevicePluginInterface.DeviceIdentifier deviceId)
        {
            if (!CanCreateInstance(deviceId))
                return null;

            DevicePluginInterface.IDevicePlugin outPlugin = null;

            // The HID test comes first, so an identifier that is a UsbHidDeviceIdentifier takes
            // this route even if it would also pass the later UsbDeviceIdentifier test.
            if (deviceId is DevicePluginInterface.UsbHidDeviceIdentifier)
            {
                DevicePluginInterface.UsbHidDeviceIdentifier id = (DevicePluginInterface.UsbHidDeviceIdentifier)deviceId;
                outPlugin = IocContainer.Container.Resolve<DevicePluginInterface.IDevicePlugin>(new TypedParameter(typeof (UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), id));
            }
            else
                if (deviceId is DevicePluginInterface.UsbDeviceIdentifier)
                {
                    DevicePluginInterface.UsbDeviceIdentifier id = (DevicePluginInterface.UsbDeviceIdentifier)deviceId;
                    outPlugin = IocContainer.Container.Resolve<DevicePluginInterface.IDevicePlugin>(new TypedParameter(typeof (DevicePluginInterface.UsbDeviceIdentifier), id));
                }
                else
                    if (deviceId is DevicePluginInterface.ChildDeviceIdentifier)
                    {
                        // This is an explicit cast: a child identifier that is not actually a
                        // ChildDeviceIdentifierEx throws InvalidCastException here instead of
                        // producing null.
                        ChildDeviceIdentifierEx.ChildDeviceIdentifierEx id = (ChildDeviceIdentifierEx.ChildDeviceIdentifierEx)deviceId;
                        outPlugin = IocContainer.Container.Resolve<DevicePluginInterface.IDevicePlugin>(new TypedParameter(typeof(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx), id));
                    }
                    else
                        if (deviceId is DevicePluginInterface.OfflineDeviceIdentifier)
                        {
                            DevicePluginInterface.OfflineDeviceIdentifier id = (DevicePluginInterface.OfflineDeviceIdentifier)deviceId;
                            outPlugin = IocContainer.Container.Resolve<DevicePluginInterface.IDevicePlugin>(new TypedParameter(typeof(DevicePluginInterface.OfflineDeviceIdentifier), id));
                        }
            // Stays null if the identifier passed the check but is none of the four kinds handled
            // above.
            return outPlugin;
        }

        public Version Version
        {
            // Reports the version of the assembly this factory is compiled into, and reads it
            // again on every call.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // Fixed identity of this family factory; a Guid with the same value is parsed from the
            // literal on each read.
            get { return new Guid("{F1AA7E7D-1876-43DB-9E89-072005534671}"); }
        }
    }
}
