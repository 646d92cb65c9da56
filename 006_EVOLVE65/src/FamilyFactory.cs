/*
 * Decides whether a device identifier belongs to this headset family and, if so, builds its
 * PluginDevice. CanCreateInstance accepts live USB identifiers with vendor 0x0B0E and a listed
 * product, offline records matched on those numbers or on major and sub type, and child devices
 * matched on type only. CreateInstance repeats that check and then picks the PluginDevice
 * constructor that fits the identifier's runtime type.
 */
using System;
using System.ComponentModel.Composition;
using DevicePluginInterface;
using DeviceFamilyFactoryPartInterface;
using System.Reflection;

namespace EVOLVE65
{
    /// <summary>
    /// Exported under the IDeviceFamilyFactoryPart contract so MEF composition hands it to whatever
    /// imports that contract.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    internal class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            UsbDeviceIdentifier deviceUsbId = deviceId as UsbDeviceIdentifier;

            // A USB identifier whose vendor or product does not match falls through to the offline
            // and child checks below.
            if (deviceUsbId != null && deviceUsbId.VendorId == 0x0B0E)
            {
                switch (deviceUsbId.ProductId)
                {
                    case 0x030B:
                    case 0x030C:
                    case 0x030D:
                    case 0x030E:
                    case 0x0310:
                    case 0x0311:
                    case 0x094E:
                    case 0x0954:
                        return true;
                    default:
                        break;
                }
            }

            OfflineDeviceIdentifier offlineDevId = deviceId as OfflineDeviceIdentifier;

            if (offlineDevId != null)
            {
                // Offline records accept only the first six product numbers; 0x094E and 0x0954
                // match only as live USB identifiers.
                if (offlineDevId.VendorId != null && offlineDevId.ProductId != null &&
                    offlineDevId.VendorId == 0x0B0E)
                {
                    switch (offlineDevId.ProductId)
                    {
                        case 0x030B:
                        case 0x030C:
                        case 0x030D:
                        case 0x030E:
                        case 0x0310:
                        case 0x0311:
                            return true;
                        default:
                            break;
                    }
                }

                // When vendor or product is missing or not listed, type matching still applies;
                // for example, a record with null VendorId, MajorType 0x01 and SubType 0x29
                // returns true here.
                if (offlineDevId.MajorType != null && offlineDevId.SubType != null &&
                    offlineDevId.MajorType == 0x01 && (offlineDevId.SubType == 0x25 ||
                    offlineDevId.SubType == 0x29))
                {
                    return true;
                }

                // Offline identifiers end here, so they never reach the child-device check.
                return false;
            }

            ChildDeviceIdentifier childDevId = deviceId as ChildDeviceIdentifier;

            if (childDevId != null)
            {
                if (childDevId.ChildDeviceMajorType != null && childDevId.ChildDeviceMajorType == 0x01 &&
                    childDevId.ChildDeviceSubType != null && (childDevId.ChildDeviceSubType == 0x25 ||
                        childDevId.ChildDeviceSubType == 0x29))
                {
                    return true;
                }
            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin instance = null;

            if (CanCreateInstance(deviceId))
            {
                // Tested before UsbDeviceIdentifier so that, when both tests would hold, the Ex
                // constructor is chosen; instance stays null if the check fails or no branch
                // matches.
                if (deviceId is UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx)
                {
                    instance = new PluginDevice((UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx)deviceId);
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    instance = new PluginDevice((UsbDeviceIdentifier)deviceId);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    instance = new PluginDevice((OfflineDeviceIdentifier)deviceId);
                }
                else if (deviceId is ChildDeviceIdentifierEx.ChildDeviceIdentifierEx)
                {
                    instance = new PluginDevice((ChildDeviceIdentifierEx.ChildDeviceIdentifierEx)deviceId);
                }
            }

            return instance;
        }

        public Guid Id
        {
            get
            {
                // A new Guid is built on each call, but always with the same value, so the part's
                // identity stays fixed.
                return new Guid("CF3926DB-C6F7-468A-9C7E-E6A9EEB64B55");
            }
        }

        public Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
    }
}
