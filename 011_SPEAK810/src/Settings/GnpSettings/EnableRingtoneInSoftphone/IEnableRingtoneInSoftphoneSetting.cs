/*
 * Types the softphone-ringtone setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.EnableRingtoneInSoftphone
{
    public interface IEnableRingtoneInSoftphoneSetting : IPluginSetting
    {
    }
}
