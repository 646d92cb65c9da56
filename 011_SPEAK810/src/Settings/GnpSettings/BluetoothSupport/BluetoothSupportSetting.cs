/*
 * Boolean setting that turns the speakerphone's Bluetooth radio support on or off over the GN
 * protocol. It follows the same mirror-and-compare pattern as the other boolean GNP settings, so
 * HasUnwrittenValue tracks a real difference from the device. It also sets RequiresConfigMode.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.BluetoothSupport
{
    internal class BluetoothSupportSetting : GnpSetting, IBluetoothSupportSetting
    {
        private bool lastReadOrWrittenValue = false;

        public BluetoothSupportSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 0xFB6;
            // Only this setting sets RequiresConfigMode. The class itself never enters or leaves
            // configuration mode; it just exposes the flag to its caller.
            RequiresConfigMode = true;
            DevicePluginSetting = new Setting(
                new Guid("6EB5BF09-7411-4A42-A708-AD05B691197E"),
                "Bluetooth support",
                "When disabled it will not be possible to connect to the speakerphone from other Bluetooth devices.",
                true,
                false,
                false,
                true,
                new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            // The radio state read here becomes the new baseline for later comparisons in
            // SetValue.
            lastReadOrWrittenValue = GnpConfigRadio.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Example: if the device reports true and the user selects false, the setting becomes
            // unwritten; selecting true again clears the flag.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newSettingValue = (BoolSettingValue) DevicePluginSetting.Value;
            var newValue = newSettingValue.Value;

            // State is updated only after the radio write returns. If it throws, the new value
            // stays pending.
            GnpConfigRadio.Write(GnProtocol, GnpDestinationAddress, newValue);
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newSettingValue);
        }
    }
}
