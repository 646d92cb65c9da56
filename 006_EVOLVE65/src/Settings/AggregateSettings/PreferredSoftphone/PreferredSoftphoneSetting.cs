/*
 * The preferred softphone of the headset on USB, kept on the PC; the headset learns it through its
 * proprietary-telephony setting.
 */
using Autofac;
using EVOLVE65.Settings.HidSettings.LyncCompliant;
using EVOLVE65.Settings.HidSettings.ProprietaryTelephony;
using PluginHelpers;
using PluginSettingFramework;
using SettingsPersister;
using UsbHidDeviceInterface;

namespace EVOLVE65.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IPluginSetting, ISoftphoneChoice
    {
    }

    internal class PreferredSoftphoneSetting : PreferredSoftphoneSettingBase, IPreferredSoftphoneSetting
    {
        public PreferredSoftphoneSetting(ISettingsPersister settingsPersister, IProprietaryTelephonySetting proprietaryTelephonySetting, IUsbHidDevice usbHidDevice)
            : base(settingsPersister, proprietaryTelephonySetting, usbHidDevice, IocContainer.Container.Resolve<ILogger>(), "headset", LyncCompliantSetting.LyncProductIds)
        {
        }
    }
}
