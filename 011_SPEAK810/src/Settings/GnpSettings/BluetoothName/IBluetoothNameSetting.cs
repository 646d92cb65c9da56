/*
 * Types the Bluetooth-name setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.BluetoothName
{
    public interface IBluetoothNameSetting : IPluginSetting
    {
    }
}
