/*
 * The preferred softphone of the speakerphone on USB, kept on the PC; the speakerphone learns it
 * through its proprietary-telephony setting.
 */
using Autofac;
using PluginHelpers;
using PluginSettingFramework;
using SettingsPersister;
using SPEAK510Family.Settings.HidSettings.LyncCompliant;
using SPEAK510Family.Settings.HidSettings.ProprietaryTelephony;
using UsbHidDeviceInterface;

namespace SPEAK510Family.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IPluginSetting, ISoftphoneChoice
    {
    }

    internal class PreferredSoftphoneSetting : PreferredSoftphoneSettingBase, IPreferredSoftphoneSetting
    {
        public PreferredSoftphoneSetting(ISettingsPersister settingsPersister, IProprietaryTelephonySetting proprietaryTelephonySetting, IUsbHidDevice usbHidDevice)
            : base(settingsPersister, proprietaryTelephonySetting, usbHidDevice, IocContainer.Container.Resolve<ILogger>(), "speakerphone", LyncCompliantSetting.LyncProductIds)
        {
        }
    }
}
