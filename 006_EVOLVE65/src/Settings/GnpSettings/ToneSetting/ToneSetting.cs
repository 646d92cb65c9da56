/*
 * The tone of all the headset's sounds: its sound mode.
 */
using System;
using GnProtocol;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.ToneSetting
{
    public interface IToneSetting : IPluginSetting
    {
    }

    internal class ToneSetting : SoundModeSettingBase, IToneSetting
    {
        public ToneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress, new Guid("F4B212A2-3051-4CC8-8897-9057DB1EE71E"), "Tone setting")
        {
        }
    }
}
