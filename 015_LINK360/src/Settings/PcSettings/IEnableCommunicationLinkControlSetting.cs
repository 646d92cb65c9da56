/*
 * Gives this setting its own type; it adds no members to IPluginSetting.
 */
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.PcSettings
{
    public interface IEnableCommunicationLinkControlSetting : IPluginSetting
    {
    }
}
