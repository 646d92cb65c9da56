/*
 * Base for plugin settings that reach the device through a USB HID device object, which is kept
 * for subclasses.
 */
using UsbHidDeviceInterface;

namespace LINK360.Settings.PluginSettingFramework
{
    public abstract class HidSetting : PluginSetting
    {
        #region Protected data members
        protected IUsbHidDevice UsbHidDevice;
        #endregion


        #region Constructors
        protected HidSetting(IUsbHidDevice usbHidDevice) 
        {
            UsbHidDevice = usbHidDevice;
        }
        #endregion
    }
}
