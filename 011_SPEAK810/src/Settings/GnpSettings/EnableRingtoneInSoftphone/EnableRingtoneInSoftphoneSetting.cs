/*
 * Boolean setting that controls whether the speakerphone plays its own ringtone for incoming
 * softphone calls; it is read and written over the GN protocol. It keeps a mirror of the device
 * value, so HasUnwrittenValue is true only while the pending value differs from the device. Write
 * raises SettingValueChanged.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.EnableRingtoneInSoftphone
{
    internal class EnableRingtoneInSoftphoneSetting : GnpSetting, IEnableRingtoneInSoftphoneSetting
    {
        private bool lastReadOrWrittenValue = false;

        public EnableRingtoneInSoftphoneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 0x13C5;
            DevicePluginSetting = new Setting(
                new Guid("263CE130-6DF6-4A66-9111-297D1E301661"),
                "Ringtone in speakerphone",
                "When enabled, a ringtone will be played by the speakerphone for incoming calls. Enable this if your softphone does not play a ringtone.",
                true,
                false,
                false,
                true,
                new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            // Reads the ringer configuration with argument 0 and treats element [1] as the flag.
            // Any value above zero counts as enabled, so a reply whose element [1] is 2 reads as
            // true.
            lastReadOrWrittenValue = GnpConfigHsRinger.Read(GnProtocol, GnpDestinationAddress, 0)[1] > 0;

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // The flag is set only on a real difference from the mirror: after reading false,
            // setting false leaves it false, and setting true sets it.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newSettingValue = (BoolSettingValue)DevicePluginSetting.Value;
            var newValue = newSettingValue.Value;

            // The write is addressed to the softphone target, with true sent as 1 and false as 0.
            // The mirror and the flag update only after the call returns.
            GnpConfigHsRinger.Write(GnProtocol, GnpDestinationAddress, GnpEhookTarget.GNP_PHONE_TARGET_SOFT, newValue ? (byte)1 : (byte)0);
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newSettingValue);
        }
    }
}
