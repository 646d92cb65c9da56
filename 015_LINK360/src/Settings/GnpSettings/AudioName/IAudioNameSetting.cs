/*
 * Adds nothing to IPluginSetting; the type alone singles out this setting.
 */
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IPluginSetting
    {
    }
}
