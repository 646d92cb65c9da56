/*
 * Decides whether a device identifier belongs to this headset family and builds a PluginDevice for
 * it. The host finds the factory through MEF by its IDeviceFamilyFactoryPart export.
 * CreateInstance runs CanCreateInstance itself, so callers need not call it first. Identifiers are
 * matched on one vendor number and a fixed product list, with a shorter list for offline entries.
 */
using System;
using System.Reflection;
using System.ComponentModel.Composition;
using DevicePluginInterface;
using CallManagerFeatureInterface;
using DeviceFamilyFactoryPartInterface;

namespace PRO94X0Family
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Returns null instead of throwing in two cases: the identifier is rejected, or it passes
        /// the check but is neither a UsbHidDeviceIdentifier nor an OfflineDeviceIdentifier.
        /// Callers must test the result.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin pluginDevice = null;

            if( CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    var usbHidDeviceId = deviceId as UsbHidDeviceIdentifier;

                    pluginDevice = new PluginDevice(usbHidDeviceId);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    var offlineDeviceId = deviceId as OfflineDeviceIdentifier; 
                    pluginDevice = new PluginDevice(offlineDeviceId);
                }
            }

            return pluginDevice;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            const int VENDOR_ID = 0x0B0E;

            // The as cast gives null for non-USB identifiers, so the null test sends them on to
            // the offline check instead of throwing.
            var usbDeviceId = deviceId as UsbDeviceIdentifier;
            if ((usbDeviceId != null) && (usbDeviceId.VendorId == VENDOR_ID))
            {
                const int HEADSET_PRODUCT_ID_1020 = 0x1020;
                const int HEADSET_PRODUCT_ID_1021 = 0x1021;
                const int HEADSET_PRODUCT_ID_1022 = 0x1022;
                const int HEADSET_PRODUCT_ID_1023 = 0x1023;
                const int HEADSET_PRODUCT_ID_1040 = 0x1040;
                const int HEADSET_PRODUCT_ID_1041 = 0x1041;
                const int HEADSET_PRODUCT_ID_1042 = 0x1042;
                const int HEADSET_PRODUCT_ID_1043 = 0x1043;
                switch (usbDeviceId.ProductId)
                {
                    case HEADSET_PRODUCT_ID_1020:
                    case HEADSET_PRODUCT_ID_1021:
                    case HEADSET_PRODUCT_ID_1022:
                    case HEADSET_PRODUCT_ID_1023:
                    case HEADSET_PRODUCT_ID_1040:
                    case HEADSET_PRODUCT_ID_1041:
                    case HEADSET_PRODUCT_ID_1042:
                    case HEADSET_PRODUCT_ID_1043:
                        return true;
                }
            }
            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            // Vendor and product may be absent on offline entries, so both are tested for null
            // before .Value is read.
            if ((offlineDeviceId != null) &&
                (offlineDeviceId.VendorId != null) &&
                (offlineDeviceId.ProductId != null) &&
                (offlineDeviceId.VendorId.Value == VENDOR_ID))
            {
                // This list leaves out 0x1020 and 0x1040. A vendor 0x0B0E, product 0x1020 device
                // is accepted when connected but rejected as an offline entry.
                const int HEADSET_PRODUCT_ID_1021 = 0x1021;
                const int HEADSET_PRODUCT_ID_1022 = 0x1022;
                const int HEADSET_PRODUCT_ID_1023 = 0x1023;
                const int HEADSET_PRODUCT_ID_1041 = 0x1041;
                const int HEADSET_PRODUCT_ID_1042 = 0x1042;
                const int HEADSET_PRODUCT_ID_1043 = 0x1043;
                switch (offlineDeviceId.ProductId.Value)
                {
                    case HEADSET_PRODUCT_ID_1021:
                    case HEADSET_PRODUCT_ID_1022:
                    case HEADSET_PRODUCT_ID_1023:
                    case HEADSET_PRODUCT_ID_1041:
                    case HEADSET_PRODUCT_ID_1042:
                    case HEADSET_PRODUCT_ID_1043:
                        return true;
                }
            }
            // Reached for any other vendor, product or identifier kind.
            return false;
        }

        public Version Version
        {
            get
            {
                // Read on every access from the assembly that contains this factory.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public Guid Id
        {
            get
            {
                // Each call builds a new Guid, but all compare equal, so the value stays the same
                // for this factory.
                return new Guid("{B554F294-58C8-40A4-9EE5-6F75CEF44E18}");
            }
        }
    }
}
