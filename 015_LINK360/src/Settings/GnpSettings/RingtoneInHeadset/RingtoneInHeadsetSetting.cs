/*
 * Maps the headset ringer configuration to a boolean setting. Read takes the byte at index 1 of
 * the ringer configuration read with argument 0. Write sends 1 or 0 with that same argument. A
 * cached last value drives the dirty flag, and Write raises the change event.
 */
using System.Linq;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;

namespace LINK360.Settings.GnpSettings.RingtoneInHeadset
{
    internal class RingtoneInHeadsetSetting : PluginSettingFramework.GnpSetting, IRingtoneInHeadsetSetting
    {
        private bool lastReadOrWrittenValue;

        public RingtoneInHeadsetSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol,
            gnpDestinationAddress)
        {
            ParameterId = 5061;

            DevicePluginSetting = new Setting(new System.Guid("4057F337-4F46-4FFF-B45A-F276B3AEC4B0"),
                "Ringtone in headset (Bluetooth)",
                "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.",
                readOnly: true,
                optional: false,
                advanced: false,
                showResetButton: true,
                value: new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            // Only the second byte of the returned sequence decides the value, and any nonzero
            // byte means enabled, so a byte of 2 still reads as true. A sequence shorter than two
            // bytes makes ElementAt throw.
            lastReadOrWrittenValue = GnpConfigHsRinger.Read(GnProtocol, GnpDestinationAddress, 0).ElementAt(1) != 0;
            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            // The flag is cleared explicitly so that a fresh read never counts as a pending
            // change.
            HasUnwrittenValue = false;

            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // The comparison is against the last value read or written, so staging the same value
            // back clears the pending change.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue) newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newValue = (BoolSettingValue) DevicePluginSetting.Value;
            var newPairingModeValueToWrite = newValue.Value;
            // Writes 1 for enabled and 0 for disabled, which matches the nonzero test used by
            // Read.
            GnpConfigHsRinger.Write(GnProtocol, GnpDestinationAddress, 0, (byte)(newPairingModeValueToWrite ? 1 : 0));
            lastReadOrWrittenValue = newPairingModeValueToWrite;

            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newValue);
        }
    }
}
