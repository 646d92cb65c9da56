/*
 * Types the firmware-version setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.FirmwareVersion
{
    public interface IFirmwareVersionSetting : IPluginSetting
    {
    }
}
