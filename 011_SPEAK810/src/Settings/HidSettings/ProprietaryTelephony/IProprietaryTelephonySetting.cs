/*
 * Types the proprietary-telephony setting, which PreferredSoftphoneSetting writes as the device
 * flag.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.HidSettings.ProprietaryTelephony
{
    public interface IProprietaryTelephonySetting : IPluginSetting
    {
    }
}
