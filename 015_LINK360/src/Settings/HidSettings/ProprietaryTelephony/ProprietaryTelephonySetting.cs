/*
 * Switches between proprietary and standard HID telephony through a HID button feature on a vendor
 * top-level collection. The collection is looked up once, in the constructor. Read and Write each
 * check that it carries the telephony-control usage and otherwise leave the setting untouched. A
 * cached last value drives the dirty flag, and a successful Read or Write raises the change event.
 */
using System.Linq;
using DevicePluginInterface.Settings;
using UsbHidDeviceInterface;

namespace LINK360.Settings.HidSettings.ProprietaryTelephony
{
    internal class ProprietaryTelephonySetting : PluginSettingFramework.HidSetting, IProprietaryTelephonySetting
    {
        private const int USAGE_PAGE_GN_TELEPHONY = 0xFF30;
        private const int USAGE_GN_TELEPHONY_CONTROL = 0xFFFF;
        private bool lastReadOrWrittenValue;
        /// <summary>
        /// Holds the first top-level collection whose main usage page is 0xFF00, or null when none
        /// matches or no device was given.
        /// </summary>
        private readonly ITopLevelCollection topLevelCollection;

        public ProprietaryTelephonySetting(IUsbHidDevice usbHidDevice)
            : base(usbHidDevice)
        {
            DevicePluginSetting = new Setting(new System.Guid("0A72098D-330F-44B6-BD7D-FFAC4CE03A15"),
                "Proprietary telephony",
                "When proprietary telephony is enabled the device uses GN HID telephony, otherwise it uses standard HID telephony.",
                readOnly: true,
                optional: false,
                advanced: false,
                showResetButton: false,
                value: new BoolSettingValue(false));

            topLevelCollection =
                usbHidDevice?.TopLevelCollections.FirstOrDefault(
                    x => x.MainUsagePage == 0xFF00);
        }

        public override IBaseSettingValue Read()
        {
            // Without the usage, Read returns the current value (false before any successful read)
            // and raises no event.
            if (topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL))
            {
                lastReadOrWrittenValue = topLevelCollection.GetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY,
                    USAGE_GN_TELEPHONY_CONTROL);
                SetValue(new BoolSettingValue(lastReadOrWrittenValue));
                HasUnwrittenValue = false;
                // Unlike the GNP settings, a successful Read here also notifies listeners.
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }

            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // The setting is dirty only when the staged value differs from the last value read
            // from or written to the device.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue) newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            bool newValue = ((BoolSettingValue) DevicePluginSetting.Value).Value;
            // When the usage is missing the write is skipped, so HasUnwrittenValue stays as it was
            // and no event is raised.
            if (topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL))
            {
                topLevelCollection.SetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, newValue);
                lastReadOrWrittenValue = newValue;
                HasUnwrittenValue = false;
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }
        }
    }
}
