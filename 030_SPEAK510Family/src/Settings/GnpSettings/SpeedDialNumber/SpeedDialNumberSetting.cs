/*
 * The number the speakerphone's button dials when it is set to speed dial: digits, with a leading
 * + and the keypad's * and #.
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.GnpSettings.SpeedDialNumber
{
    public interface ISpeedDialNumberSetting : IPluginSetting
    {
    }

    internal class SpeedDialNumberSetting : GnpTextSetting, ISpeedDialNumberSetting
    {
        public SpeedDialNumberSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 5083, new Guid("32601C29-8807-414D-BB47-B65E2C609B20"), "Speed dial number",
                "The number the speakerphone calls when its button is set to speed dial.", 0, 32, @"^\+?[0-9*#]*$",
                "Enter a phone number: digits, * and #, with an optional + first.")
        {
        }

        protected override string ReadFromDevice() => GnpConfigSpeedDialNumber.Read(GnProtocol, GnpDestinationAddress);

        protected override void WriteToDevice(string value) => GnpConfigSpeedDialNumber.Write(GnProtocol, GnpDestinationAddress, value);
    }
}
