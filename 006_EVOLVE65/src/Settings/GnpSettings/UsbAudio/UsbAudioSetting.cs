/*
 * Whether the headset takes audio over its USB cable. No parameter id names it, so no protection list can hold it (0).
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.UsbAudio
{
    public interface IUsbAudioSetting : IPluginSetting
    {
    }

    internal class UsbAudioSetting : GnpBoolSetting, IUsbAudioSetting
    {
        public UsbAudioSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 0, new Guid("B7A1A148-931F-43B9-9D92-A9BCF1666918"), "USB audio",
                "When enabled, the headset plays the PC's audio while it is connected with its USB cable.")
        {
        }

        protected override bool ReadFromDevice() => GnpConfigUsbAudio.Read(GnProtocol, GnpDestinationAddress) > 0;

        protected override void WriteToDevice(bool value) => GnpConfigUsbAudio.Write(GnProtocol, GnpDestinationAddress, value ? (byte)1 : (byte)0);
    }
}
