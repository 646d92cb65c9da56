/*
 * Boolean setting for the speakerphone's voice prompts, read and written over the GN protocol at
 * the given destination address. It keeps the last value read from or written to the device, so
 * SetValue can mark the setting as unwritten only when the value actually differs from the
 * device's value.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.VoiceGuidance
{
    internal class VoiceGuidanceSetting : GnpSetting, IVoiceGuidanceSetting
    {
        /// <summary>
        /// Mirror of the device's value as of the last Read or Write. It is the baseline for
        /// HasUnwrittenValue.
        /// </summary>
        private bool lastReadOrWrittenValue = false;

        public VoiceGuidanceSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 0xFA9;
            DevicePluginSetting = new Setting(
                new Guid("EE99CC80-820A-48CA-8BE6-5C07B5A60FFF"),
                "Voice guidance",
                "Voice guidance provides speech based information about speakerphone state and can guide you through e.g. Bluetooth pairing.",
                true,
                false,
                false,
                true,
                new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigHsVoicePrompts.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            // SetValue has already compared against the freshly read value and found no
            // difference; this line states that result explicitly.
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Example: after reading true, setting false gives HasUnwrittenValue true, and setting
            // true again gives false. A value that is not a BoolSettingValue makes the cast throw.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newSettingValue = (BoolSettingValue) DevicePluginSetting.Value;
            var newValue = newSettingValue.Value;

            // The mirror, the flag and the event change only after the device write returns. If
            // the write throws, the value stays pending and no event fires.
            GnpConfigHsVoicePrompts.Write(GnProtocol, GnpDestinationAddress, newValue);
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newSettingValue);
        }
    }
}
