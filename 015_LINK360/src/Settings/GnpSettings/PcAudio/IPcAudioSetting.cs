/*
 * Gives this plug-in setting its own type without adding any members.
 */
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.GnpSettings.PcAudio
{
    public interface IPcAudioSetting : IPluginSetting
    {
    }
}
