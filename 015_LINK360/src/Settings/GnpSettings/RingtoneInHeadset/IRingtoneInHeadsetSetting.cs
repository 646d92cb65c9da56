/*
 * Declares no members; callers reach the setting through IPluginSetting's operations alone.
 */
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.GnpSettings.RingtoneInHeadset
{
    public interface IRingtoneInHeadsetSetting : IPluginSetting
    {
    }
}
