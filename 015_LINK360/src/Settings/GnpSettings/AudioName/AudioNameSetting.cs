/*
 * Exposes the Windows audio device name of the Bluetooth adapter as a read-only text setting,
 * fetched from the device over GNP on each Read.
 */
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;

namespace LINK360.Settings.GnpSettings.AudioName
{
    internal class AudioNameSetting : PluginSettingFramework.GnpSetting, IAudioNameSetting
    {
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol,
            gnpDestinationAddress)
        {
            IsReadOnly = true;

            // The setting holds the placeholder text "None" until Read replaces it with the name
            // reported by the device.
            DevicePluginSetting = new Setting(new System.Guid("8733E1F8-96F1-437C-A787-0744A894C4BA"),
                "Windows audio device name (Bluetooth)",
                "The audio device name used in Windows applications. Make sure your softphone is using this name.",
                readOnly: true,
                optional: false,
                advanced: false,
                showResetButton: false,
                value: new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            var audioName = GnpIdentAudioName.Read(GnProtocol, GnpDestinationAddress);
            // The device string is stored through SetValue, and Read returns the setting's current
            // value rather than the raw string.
            SetValue(new StaticTextSettingValue(audioName));
            return DevicePluginSetting.Value;
        }
    }
}
