/*
 * Gives this setting its own type; every operation comes from IPluginSetting.
 */
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.GnpSettings.WirelessRange
{
    public interface IWirelessRangeSetting : IPluginSetting
    {
    }
}
