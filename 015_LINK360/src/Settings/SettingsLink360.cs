using Autofac;
using DevicePluginInterface;
using GnProtocol;
using LINK360.Settings.AggregateSettings.PreferredSoftphone;
using SettingsPersister;
using UsbHidDeviceInterface;

namespace LINK360.Settings
{
    /// <summary>
    /// The settings of a dongle whose firmware keeps the preferred softphone as a setting of its own
    /// (GnpConfigPreferredSoftphone), written in configuration mode; the rest is as for the firmware
    /// without that setting (SettingsLink360ValuePack1).
    /// </summary>
    public class SettingsLink360 : SettingsLink360ValuePack1, ISettingsLink360
    {
        public SettingsLink360(DeviceIdentifier id, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(id, usbHidDevice, gnProtocol, gnpDestinationAddress)
        {
        }

        protected override IPreferredSoftphoneSettingValuePack1 CreatePreferredSoftphoneSetting(ISettingsPersister settingsPersister, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            return IocContainer.Container.Resolve<IPreferredSoftphoneSetting>(
                new TypedParameter(typeof(ISettingsPersister), settingsPersister),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress),
                new TypedParameter(typeof(int), usbHidDevice.ProductId));
        }
    }
}
