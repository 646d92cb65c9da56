/*
 * Read-only setting showing the name under which the speakerphone appears as a Windows audio
 * device. The name is read over the GN protocol and shown as static text, with "None" until the
 * first Read.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.AudioName
{
    internal class AudioNameSetting : GnpSetting, IAudioNameSetting
    {
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            DevicePluginSetting = new Setting(
                new Guid("11E92897-C2A1-4090-9B62-F51DBCC5228C"),
                "Windows audio device name (USB)",
                "The speakerphone name used in Windows applications. Make sure your softphone is using this speakerphone name.",
                true,
                false,
                false,
                false,
                new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            var audioName = GnpIdentAudioName.Read(GnProtocol, GnpDestinationAddress);

            // The returned name is shown as it is, without the fallback text that the part number
            // setting uses.
            SetValue(new StaticTextSettingValue(audioName));
            return DevicePluginSetting.Value;
        }
    }
}
