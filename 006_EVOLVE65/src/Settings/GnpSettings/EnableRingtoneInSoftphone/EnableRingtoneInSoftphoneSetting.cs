/*
 * Whether the headset plays its own ringtone for incoming softphone calls: the ringer flag of the
 * softphone target, written as 1 or 0; any flag above 0 reads as on.
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.EnableRingtoneInSoftphone
{
    public interface IEnableRingtoneInSoftphoneSetting : IPluginSetting
    {
    }

    internal class EnableRingtoneInSoftphoneSetting : GnpBoolSetting, IEnableRingtoneInSoftphoneSetting
    {
        public EnableRingtoneInSoftphoneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 0x13C5, new Guid("281571C2-00AF-45D9-8448-8117FE4A758F"), "Ringtone in headset",
                "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.")
        {
        }

        protected override bool ReadFromDevice() => GnpConfigHsRinger.Read(GnProtocol, GnpDestinationAddress, GnpEhookTarget.GNP_PHONE_TARGET_SOFT)[1] > 0;

        protected override void WriteToDevice(bool value) =>
            GnpConfigHsRinger.Write(GnProtocol, GnpDestinationAddress, GnpEhookTarget.GNP_PHONE_TARGET_SOFT, value ? (byte)1 : (byte)0);
    }
}
