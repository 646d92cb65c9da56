/*
 * Maps the device's automatic PC audio detection flag to a boolean setting. Read pulls the flag
 * over GNP. SetValue marks the setting dirty when a staged value differs from the last value read
 * or written. Write sends the staged value, updates that cache and raises the change event.
 */
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;

namespace LINK360.Settings.GnpSettings.PcAudio
{
    internal class PcAudioSetting : PluginSettingFramework.GnpSetting, IPcAudioSetting
    {
        /// <summary>
        /// This is the last value known to be on the device; the dirty flag compares against it,
        /// not against the previously staged value.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public PcAudioSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol,
            gnpDestinationAddress)
        {
            ParameterId = 0xFA6; //4006

            DevicePluginSetting = new Setting(new System.Guid("8F5708E3-4B37-4B5B-9410-A1948BE82442"),
                "PC audio",
                "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.",
                readOnly: true,
                optional: false,
                advanced: false,
                showResetButton: true,
                value: new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue =
                GnpDeviceAutoAudioDetection.Read(GnProtocol, GnpDestinationAddress);
            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            // The flag is cleared explicitly so that a fresh read never counts as a pending
            // change.
            HasUnwrittenValue = false;

            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // For example, after Read returns true, staging false sets HasUnwrittenValue, and
            // staging true again clears it without any write.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newValue = (BoolSettingValue) DevicePluginSetting.Value;
            var newValueToWrite = newValue.Value;
            GnpDeviceAutoAudioDetection.Write(GnProtocol, GnpDestinationAddress, newValueToWrite);
            lastReadOrWrittenValue = newValueToWrite;

            HasUnwrittenValue = false;
            // The event fires only after the write and the cache update succeed; if the GNP write
            // throws, the cache and the dirty flag keep their old state.
            OnSettingValueChanged(this, newValue);
        }
    }
}
