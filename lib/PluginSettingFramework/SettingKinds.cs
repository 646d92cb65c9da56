/*
 * The bases of the settings: GnpSetting talks to the device over IGnProtocol at a destination
 * address, HidSetting uses the USB HID device, and PcSetting is kept on the PC through an
 * ISettingsPersister.
 */
using GnProtocol;
using SettingsPersister;
using UsbHidDeviceInterface;

namespace PluginSettingFramework
{
    public abstract class GnpSetting : PluginSetting
    {
        protected IGnProtocol GnProtocol;

        protected byte GnpDestinationAddress;

        protected GnpSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnProtocol = gnProtocol;
            GnpDestinationAddress = gnpDestinationAddress;
        }
    }

    public abstract class HidSetting : PluginSetting
    {
        protected IUsbHidDevice UsbHidDevice;

        protected HidSetting(IUsbHidDevice usbHidDevice)
        {
            UsbHidDevice = usbHidDevice;
        }
    }

    public abstract class PcSetting : PluginSetting
    {
        protected ISettingsPersister SettingsPersister { get; set; }

        protected PcSetting(ISettingsPersister settingsPersister)
        {
            SettingsPersister = settingsPersister;
        }
    }
}
