/*
 * Sounds for the headset's buttons and status, on or off: on writes 0xFF, any byte but 0 reads as on.
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.ButtonSounds
{
    public interface IButtonSoundsSetting : IPluginSetting
    {
    }

    internal class ButtonSoundsSetting : GnpBoolSetting, IButtonSoundsSetting
    {
        public ButtonSoundsSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 5086, new Guid("50390AC8-4E2E-44B8-8A6D-5ED0B9CBE971"), "Button sounds",
                "When enabled, sounds will be played for headset actions and status.")
        {
        }

        protected override bool ReadFromDevice() => GnpConfigButtonSounds.Read(GnProtocol, GnpDestinationAddress) > 0;

        protected override void WriteToDevice(bool value) => GnpConfigButtonSounds.Write(GnProtocol, GnpDestinationAddress, value ? (byte)0xFF : (byte)0);
    }
}
