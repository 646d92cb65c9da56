/*
 * Tells the host which connected or remembered headsets this part handles, and builds a plug-in
 * object for each one. CanCreateInstance accepts only one fixed vendor ID together with one of six
 * product IDs. It takes these either from a live USB identifier or from an offline identifier that
 * carries both IDs. CreateInstance repeats that check and then asks the shared container for an
 * IDevicePlugin, passing the identifier as a typed parameter so that the PluginDevice constructor
 * taking that type is chosen. Version and Id describe the part itself.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using Autofac;
using Autofac.Core;
using PluginHelpers;
using EVOLVE30_II.Settings;
using DiagnosticsDataFeatureInterface;
using FirmwareUpdateFeatureInterface;
using GnProtocol;
using GnProtocolOverUsbHid;
using UsbDeviceInfo;
using SettingsPersister;
using UsbHidDevice;
using UsbHidDeviceIdentifierEx;

namespace EVOLVE30_II
{
    /// <summary>
    /// Exported through MEF under the IDeviceFamilyFactoryPart contract so the host discovers it
    /// that way; it keeps no state of its own.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        #region IDeviceFamilyFactoryPart Members

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin device = null;
            if (CanCreateInstance(deviceId) == true)
            {
                // The HID identifier is tested before the plain USB one so the more specific
                // constructor is used when an identifier passes both type tests; any other type,
                // or a failed CanCreateInstance, leaves the result null.
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    UsbHidDeviceIdentifier id = deviceId as UsbHidDeviceIdentifier;
                    // Supplied under the UsbHidDeviceIdentifierEx type, which matches only the
                    // constructor that opens the headset over HID.
                    device = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), id));
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    UsbDeviceIdentifier id = deviceId as UsbDeviceIdentifier;
                    // A plain USB identifier selects the constructor that sets up firmware-update
                    // mode.
                    device = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbDeviceIdentifier), id));
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    OfflineDeviceIdentifier id = deviceId as OfflineDeviceIdentifier;
                    // An offline identifier selects the constructor that builds offline settings
                    // and opens no device.
                    device = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(OfflineDeviceIdentifier), id));
                }
            }
            return device;
        }

        /// <summary>
        /// Returns false for null, for any other identifier type, for another vendor, for an
        /// unlisted product, and for an offline identifier missing either ID.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                if (usbDeviceId.VendorId == 2830)
                {
                    switch (usbDeviceId.ProductId)
                    {
                        case 0x0312: // EVOLVE_30_DUO_UNIFIED
                        case 0x0313: // EVOLVE_30_DUO_MICROSOFT
                        case 0x0314: // EVOLVE_30_MONO_MICROSOFT
                        case 0x0315: // EVOLVE_30_MONO_UNIFIED
                        
                        //Torritix Pro Duo UC350
                        case 0xA509: // EVOLVE_30_DUO_PRO_OC020
                        case 0x0316: // EVOLVE_30_DUO_FIRMWARE_UPDATE
                            return true;
                        default :
                            break;
                    }
                }
            }
            else
            {
                OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
                if (offlineDeviceId != null)
                {
                    // Both values must be present, so offline devices made through this factory
                    // always carry a ProductId.
                    if (offlineDeviceId.VendorId.HasValue && offlineDeviceId.ProductId.HasValue)
                    {
                        if (offlineDeviceId.VendorId.Value == 2830)
                        {
                            switch (offlineDeviceId.ProductId.Value)
                            {
                                case 0x0312: // EVOLVE_30_DUO_UNIFIED
                                case 0x0313: // EVOLVE_30_DUO_MICROSOFT
                                case 0x0314: // EVOLVE_30_MONO_MICROSOFT
                                case 0x0315: // EVOLVE_30_MONO_UNIFIED
                                
                                //Torritix Pro Duo UC350
                                case 0xA509: // EVOLVE_30_DUO_PRO_OC020
                                case 0x0316: // EVOLVE_30_DUO_FIRMWARE_UPDATE
                                
                                    return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public Version Version
        {
            // Reports the version of the assembly this part was loaded from.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // A new Guid object on each call, but always the same value, so it can serve as the
            // part's identity.
            get { return new Guid("A25F24B0-355F-4DF7-B9ED-D4B47845B943"); }
        }

        #endregion
    }
}
