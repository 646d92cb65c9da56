/*
 * Reports, as read-only "Yes" or "No" text, whether the attached USB HID device is the variant
 * optimized for Lync. The answer is judged only by its product ID, with no device traffic.
 */
using DevicePluginInterface.Settings;
using UsbHidDeviceInterface;

namespace LINK360.Settings.HidSettings.LyncCompliant
{
    class LyncCompliantSetting : PluginSettingFramework.HidSetting, ILyncCompliantSetting
    {
        public LyncCompliantSetting(IUsbHidDevice usbHidDevice) : base(usbHidDevice)
        {
            IsReadOnly = true;

            DevicePluginSetting = new Setting(new System.Guid("378BB411-E807-4D66-BC16-3DD450AEFF30"),
                "Optimized for Microsoft Lync (Bluetooth)",
                "Shows if your device is optimized for Microsoft Lync.",
                readOnly: true,
                optional: false,
                advanced: false,
                showResetButton: false,
                value: new StaticTextSettingValue("No"));
        }

        public override IBaseSettingValue Read()
        {
            // Any product ID other than 0xA345 yields "No", which is also the value shown before
            // the first Read.
            string value = (UsbHidDevice.ProductId == 0xA345) ? "Yes" : "No";
            SetValue(new StaticTextSettingValue(value));
            return DevicePluginSetting.Value;
        }
    }
}
