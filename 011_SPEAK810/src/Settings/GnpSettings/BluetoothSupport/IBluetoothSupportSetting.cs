/*
 * Types the Bluetooth-support setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.BluetoothSupport
{
    public interface IBluetoothSupportSetting : IPluginSetting
    {
    }
}
