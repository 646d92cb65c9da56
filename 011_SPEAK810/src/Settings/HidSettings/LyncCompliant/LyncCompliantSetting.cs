/*
 * Reports, as read-only static text, whether the attached USB product is the one variant treated
 * as Lync-optimized. The answer comes from the product ID alone, with no device command.
 */
using System;
using DevicePluginInterface.Settings;
using SPEAK810.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace SPEAK810.Settings.HidSettings.LyncCompliant
{
    internal class LyncCompliantSetting : HidSetting, ILyncCompliantSetting
    {
        public LyncCompliantSetting(IUsbHidDevice usbHidDevice) : base(usbHidDevice)
        {
            IsReadOnly = true;
            DevicePluginSetting = new Setting(
                new Guid("3FCC110A-A2A4-4167-8113-A2BCDB344A54"), 
                "Optimized for Microsoft Lync (USB)", 
                "Shows if your device is optimized for Microsoft Lync.",
                true,
                false,
                false,
                false,
                new StaticTextSettingValue("No"));
        }

        public override IBaseSettingValue Read()
        {
            // Only ProductId 0x2456 yields "Yes"; every other ID yields "No".
            var newValue = UsbHidDevice.ProductId == 0x2456 ? "Yes" : "No";
            SetValue(new StaticTextSettingValue(newValue));
            return DevicePluginSetting.Value;
        }
    }
}
