/*
 * Exposes the choice between vendor and standard HID telephony as a boolean, read from and written
 * to a vendor button feature usage. The constructor picks one top-level HID collection and keeps
 * it. Read and Write reach the device only when that collection reports the control usage. Any
 * SetValue marks the value as unwritten until a successful Read or Write clears the flag and
 * raises SettingValueChanged.
 */
using System;
using System.Linq;
using DevicePluginInterface.Settings;
using SPEAK810.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace SPEAK810.Settings.HidSettings.ProprietaryTelephony
{
    internal class ProprietaryTelephonySetting : HidSetting, IProprietaryTelephonySetting
    {
        /// <summary>
        /// The first collection whose main usage page is 0xFF00. It is null when usbHidDevice is
        /// null or when no collection matches.
        /// </summary>
        private readonly ITopLevelCollection topLevelCollection;

        /// <summary>
        /// This usage page and the usage below together address the telephony control button
        /// feature; both Read and Write query it.
        /// </summary>
        private const int USAGE_PAGE_GN_TELEPHONY = 0xFF30;
        private const int USAGE_GN_TELEPHONY_CONTROL = 0xFFFF;

        public ProprietaryTelephonySetting(IUsbHidDevice usbHidDevice) : base(usbHidDevice)
        {
            DevicePluginSetting = new Setting(
                new Guid("0A72098D-330F-44B6-BD7D-FFAC4CE03A15"),
                "Proprietary telephony",
                "When proprietary telephony is enabled the device uses GN HID telephony, otherwise it uses standard HID telephony.",
                true,
                false,
                false,
                false,
                new BoolSettingValue(false));

            topLevelCollection = 
                usbHidDevice?.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0xFF00);
        }

        public override IBaseSettingValue Read()
        {
            // If the usage is absent, Read returns the cached value unchanged and leaves
            // HasUnwrittenValue and the event untouched.
            var hasControlUsage = topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, 
                USAGE_GN_TELEPHONY_CONTROL, UsageType.Button, ReportType.Feature);
            if (hasControlUsage)
            {
                // Telephony control is a read/write usage.

                var newValue = topLevelCollection.GetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL);
                SetValue(new BoolSettingValue(newValue));
                // The SetValue override above has just set HasUnwrittenValue to true, so it must
                // be cleared after the call, not before.
                HasUnwrittenValue = false;
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue value)
        {
            // Unlike the GNP settings, this setting does no comparison. Setting the same value
            // again still marks it as unwritten.
            HasUnwrittenValue = true;
            base.SetValue(value);
        }

        public override void Write()
        {
            // The cast assumes the value is a BoolSettingValue, as the constructor and Read always
            // store one.
            var newValue = ((BoolSettingValue)DevicePluginSetting.Value).Value;

            var hasControlUsage = topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, UsageType.Button, ReportType.Feature);
            // Without the usage, Write sends nothing, and HasUnwrittenValue stays true.
            if (hasControlUsage)
            {
                // Telephony control is a read/write usage.
                topLevelCollection.SetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, newValue);
                HasUnwrittenValue = false;
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }
        }
    }
}
