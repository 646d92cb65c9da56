/*
 * The name under which the device is a Windows audio device, read-only.
 */
using GnProtocol;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IPluginSetting
    {
    }

    internal class AudioNameSetting : AudioNameSettingBase, IAudioNameSetting
    {
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress, "headset")
        {
        }
    }
}
