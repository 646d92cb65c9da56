/*
 * Types the SKU id setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.SkuId
{
    public interface ISkuIdSetting : IPluginSetting
    {
    }
}
