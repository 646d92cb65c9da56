/*
 * Text setting for the speakerphone's Bluetooth device name, read and written over the GN
 * protocol. A TextSettingValue carries the 1 to 30 character bounds. A string mirror of the last
 * device value lets SetValue decide whether an edit is actually pending.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.BluetoothName
{
    internal class BluetoothNameSetting : GnpSetting, IBluetoothNameSetting
    {
        /// <summary>
        /// The bounds, pattern and message are passed to TextSettingValue in the constructor.
        /// </summary>
        private const int MIN_LENGTH = 1;
        private const int MAX_LENGTH = 30;
        private const string REG_EX = @"";
        private const string ERROR_MESSAGE = "Error";
        /// <summary>
        /// The mirror stays null until the first Read or Write. Until then, any non-null name
        /// counts as unwritten.
        /// </summary>
        private string lastReadOrWrittenValue = null;

        public BluetoothNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 0xFA7;

            DevicePluginSetting = new Setting(
                new Guid("EE0BD563-C68B-47D5-836A-1198FFE3E2FC"), 
                "Device name", 
                "Create a Bluetooth device name for the speakerphone.", 
                true, 
                false, 
                false, 
                true,
                new TextSettingValue("None", MIN_LENGTH, MAX_LENGTH, REG_EX, ERROR_MESSAGE));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigBluetoothName.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new TextSettingValue(lastReadOrWrittenValue, MIN_LENGTH, MAX_LENGTH, REG_EX, ERROR_MESSAGE));
            HasUnwrittenValue = false;
            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // The comparison is by string value: with "Room A" read, setting "Room A" leaves the
            // flag false, while "Room B" sets it.
            HasUnwrittenValue = (lastReadOrWrittenValue != ((TextSettingValue) newSettingValue).Value);
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var newValue = ((TextSettingValue) DevicePluginSetting.Value).Value;

            // The mirror, the flag and the event are updated only after the device accepts the
            // name.
            GnpConfigBluetoothName.Write(GnProtocol, GnpDestinationAddress, newValue);
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, DevicePluginSetting.Value);
        }
    }
}
