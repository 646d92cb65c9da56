/*
 * What the speakerphone's programmable button does, sent as its place in the list.
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.GnpSettings.ButtonConfiguration
{
    public interface IButtonConfigurationSetting : IPluginSetting
    {
    }

    internal class ButtonConfigurationSetting : GnpListSetting, IButtonConfigurationSetting
    {
        /// <summary>
        /// 3650 goes to the base unchanged. The labels and bytes pair up by position: choosing
        /// "Voice dial", the third label, sends byte 2, and a read of 1 shows "Speed dial", the
        /// choice that dials SpeedDialNumberSetting's number.
        /// </summary>
        public ButtonConfigurationSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 3650, new Guid("B2A5EBA0-F088-4B5D-9328-561729820B3F"), "Button configuration",
                "Choose what the speakerphone's programmable button does.", new[] { "Redial", "Speed dial", "Voice dial" }, new byte[] { 0, 1, 2 })
        {
        }

        /// <summary>
        /// Returns the raw byte, with no mapping to a label in this class.
        /// </summary>
        protected override byte ReadFromDevice() => GnpConfigButtonConfiguration.Read(GnProtocol, GnpDestinationAddress);

        protected override void WriteToDevice(byte value) => GnpConfigButtonConfiguration.Write(GnProtocol, GnpDestinationAddress, value);
    }
}
