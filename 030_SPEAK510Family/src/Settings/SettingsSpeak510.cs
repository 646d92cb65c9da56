/*
 * The settings of a SPEAK 510 speakerphone with a supported firmware version: its speakerphone,
 * softphone and Bluetooth settings and its product information, read from and written to the
 * speakerphone over the GN protocol. The softphone choice, the HID telephony, the pairing list and
 * the audio name and Lync rows are there only for a speakerphone on USB. ISettingsSpeak510 serves a
 * connected speakerphone, ISettingsUnsupportedVersions one whose firmware this plug-in cannot set
 * up, and ISettingsOffline a remembered one.
 */
using System.Collections.Generic;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using PluginSettingFramework;
using SPEAK510Family.Settings.AggregateSettings.PreferredSoftphone;
using SPEAK510Family.Settings.GnpSettings.AudioName;
using SPEAK510Family.Settings.GnpSettings.BluetoothName;
using SPEAK510Family.Settings.GnpSettings.ButtonConfiguration;
using SPEAK510Family.Settings.GnpSettings.FirmwareVersion;
using SPEAK510Family.Settings.GnpSettings.SkuId;
using SPEAK510Family.Settings.GnpSettings.SpeedDialNumber;
using SPEAK510Family.Settings.GnpSettings.VoiceGuidance;
using SPEAK510Family.Settings.HidSettings.ClearPairingList;
using SPEAK510Family.Settings.HidSettings.LyncCompliant;
using SPEAK510Family.Settings.HidSettings.ProprietaryTelephony;
using UsbHidDeviceInterface;

namespace SPEAK510Family.Settings
{
    public interface ISettingsBase : IPluginSettings, ISoftphoneSettings
    {
        string BluetoothName { get; }
    }

    public interface ISettingsSpeak510 : ISettingsBase
    {
    }

    public interface ISettingsUnsupportedVersions : ISettingsBase
    {
    }

    public interface ISettingsOffline : ISettingsBase
    {
    }

    public class SettingsSpeak510 : PluginSettings, ISettingsSpeak510
    {
        private readonly IPluginSetting[] speakerphoneSettings;
        private readonly IPluginSetting[] softphoneSettings;
        private readonly IPluginSetting[] bluetoothSettings;
        private readonly IPluginSetting[] productInfoSettings;

        public SettingsSpeak510(DeviceIdentifier id, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(IocContainer.Container, "SPEAK 510", id, gnProtocol, gnpDestinationAddress)
        {
            speakerphoneSettings = new IPluginSetting[]
            {
                AddGnp<IVoiceGuidanceSetting>(),
                AddGnp<IButtonConfigurationSetting>(),
                AddGnp<ISpeedDialNumberSetting>()
            };

            IPluginSetting preferredSoftphone = null, clearPairingList = null, audioName = null, lyncCompliant = null;
            if (UsbHidDeviceId != null)
            {
                preferredSoftphone = AddPreferredSoftphone<IPreferredSoftphoneSetting, IProprietaryTelephonySetting>(usbHidDevice, "SPEAK510_DeviceSettings.xml");
                clearPairingList = AddGnp<IClearPairingListSetting>();
                audioName = AddGnp<IAudioNameSetting>();
                lyncCompliant = Add<ILyncCompliantSetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
            }
            softphoneSettings = new[] { preferredSoftphone };
            bluetoothSettings = new[] { AddGnp<IBluetoothNameSetting>(), clearPairingList };
            productInfoSettings = new[] { audioName, AddGnp<IFirmwareVersionSetting>(), lyncCompliant, AddGnp<ISkuIdSetting>() };
        }

        /// <summary>The name the Bluetooth name setting shows.</summary>
        public string BluetoothName => (Find<IBluetoothNameSetting>()?.DevicePluginSetting.Value as TextSettingValue)?.Value;

        protected override IEnumerable<SettingsGroup> Groups()
        {
            yield return Group(SettingsGroup.SharedGroupId0, "Speakerphone", true, speakerphoneSettings);
            yield return Group(SettingsGroup.SharedGroupId1, "Softphone (PC)", false, softphoneSettings);
            yield return Group(SettingsGroup.SharedGroupId5, "Bluetooth", false, bluetoothSettings);
            yield return Group(SettingsGroup.SharedGroupId2, "Product Information", false, productInfoSettings);
        }
    }

    /// <summary>
    /// A speakerphone whose firmware this plug-in cannot set up: it shows its firmware version and
    /// nothing to set, and tells the Shell that its firmware is not supported.
    /// </summary>
    public class SettingsUnsupportedVersions : PluginSettings, ISettingsUnsupportedVersions
    {
        private readonly IPluginSetting firmwareVersion;

        public SettingsUnsupportedVersions(DeviceIdentifier id, IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(IocContainer.Container, "SPEAK 510", id, gnProtocol, gnpDestinationAddress)
        {
            firmwareVersion = AddGnp<IFirmwareVersionSetting>();
        }

        public string BluetoothName => null;

        public override bool SupportsSettingsForCurrentFirmwareVersion => false;

        protected override IEnumerable<SettingsGroup> Groups()
        {
            yield return Group(SettingsGroup.SharedGroupId2, "Product Information", false, firmwareVersion);
        }
    }
}
