/*
 * The speakerphone's Bluetooth device name, 1 to 30 characters.
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.GnpSettings.BluetoothName
{
    public interface IBluetoothNameSetting : IPluginSetting
    {
    }

    internal class BluetoothNameSetting : GnpTextSetting, IBluetoothNameSetting
    {
        /// <summary>
        /// 0xFA7 goes to GnpTextSetting as is; 1 and 30 fill the slots where SpeedDialNumberSetting
        /// passes its length limits 0 and 32, so unlike the speed dial number the name cannot be
        /// left empty.
        /// </summary>
        public BluetoothNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 0xFA7, new Guid("EE0BD563-C68B-47D5-836A-1198FFE3E2FC"), "Device name",
                "Create a Bluetooth device name for the speakerphone.", 1, 30, "", "Error")
        {
        }

        /// <summary>
        /// The name comes straight from GnpConfigBluetoothName with no trimming here.
        /// </summary>
        protected override string ReadFromDevice() => GnpConfigBluetoothName.Read(GnProtocol, GnpDestinationAddress);

        protected override void WriteToDevice(string value) => GnpConfigBluetoothName.Write(GnProtocol, GnpDestinationAddress, value);
    }
}
