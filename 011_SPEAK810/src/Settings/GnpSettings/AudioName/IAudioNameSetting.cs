/*
 * Types the audio-name setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IPluginSetting
    {
    }
}
