/*
 * Types the clear-pairing-list setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.ClearPairingList
{
    public interface IClearPairingListSetting : IPluginSetting
    {
    }
}
