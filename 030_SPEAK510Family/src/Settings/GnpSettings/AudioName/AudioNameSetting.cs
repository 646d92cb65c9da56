/*
 * The name under which the speakerphone is a Windows audio device, read-only.
 */
using GnProtocol;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IPluginSetting
    {
    }

    internal class AudioNameSetting : AudioNameSettingBase, IAudioNameSetting
    {
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress, "speakerphone")
        {
        }
    }
}
