/*
 * Base for settings that use the USB HID device; it keeps the device for derived classes.
 */
using UsbHidDeviceInterface;

namespace SPEAK810.Settings.PluginSettingFramework
{
    public abstract class HidSetting : PluginSetting 
    {
        protected IUsbHidDevice UsbHidDevice;

        protected HidSetting(IUsbHidDevice usbHidDevice)
        {
            this.UsbHidDevice = usbHidDevice;
        }
    }
}
