/*
 * Declares no members; callers use only IPluginSetting's read, set and write operations.
 */
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.HidSettings.ProprietaryTelephony
{
    public interface IProprietaryTelephonySetting : IPluginSetting
    {
    }
}
