/*
 * Vendor or standard HID telephony on the speakerphone, which the preferred softphone sets.
 */
using PluginSettingFramework;
using UsbHidDeviceInterface;

namespace SPEAK510Family.Settings.HidSettings.ProprietaryTelephony
{
    public interface IProprietaryTelephonySetting : IPluginSetting
    {
    }

    internal class ProprietaryTelephonySetting : ProprietaryTelephonySettingBase, IProprietaryTelephonySetting
    {
        public ProprietaryTelephonySetting(IUsbHidDevice usbHidDevice) : base(usbHidDevice)
        {
        }
    }
}
