/*
 * Adds no members to IPluginSetting, so only the type distinguishes this setting.
 */
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.GnpSettings.FirmwareVersion
{
    public interface IFirmwareVersionSetting : IPluginSetting
    {
    }
}
