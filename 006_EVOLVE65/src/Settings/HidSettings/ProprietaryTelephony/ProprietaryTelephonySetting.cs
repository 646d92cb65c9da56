/*
 * Vendor or standard HID telephony on the headset, which the preferred softphone sets.
 */
using PluginSettingFramework;
using UsbHidDeviceInterface;

namespace EVOLVE65.Settings.HidSettings.ProprietaryTelephony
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
