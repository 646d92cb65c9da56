/*
 * One SPEAK 510 speakerphone, connected on USB, behind a dongle, in firmware-update mode or
 * remembered offline, as the host sees it. The work is PluginDeviceBase's; this class names the
 * product, has the settings made by the plug-in's container (those of a supported firmware version,
 * or those that say it is not supported) and shows the Bluetooth name as the device's custom name.
 */
using System;
using Autofac;
using Autofac.Core;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;
using SPEAK510Family.Settings;
using UsbHidDeviceInterface;

namespace SPEAK510Family
{
    internal class PluginDevice : PluginDeviceBase, ICustomNameFeature
    {
        private const string SPEAK510_THUMBNAIL = @"pack://application:,,,/SPEAK510Family_Part;component/Resources/SPEAK510_80x80.png";
        private const string SPEAK510_IMAGE = @"pack://application:,,,/SPEAK510Family_Part;component/Resources/SPEAK510_380x380.png";
        private const string LOG_NAME = "SPEAK 510";

        /// <summary>The speakerphone's unit address on USB.</summary>
        private const byte GNP_ADDRESS = 8;

        /// <summary>
        /// The first firmware version whose settings this plug-in has. No file names it for this
        /// family; it is taken from the EVOLVE 30 II family, whose settings of value pack 1 start at
        /// 2.0.0. Earlier firmware gets SettingsUnsupportedVersions.
        /// </summary>
        private static readonly Version FirstSupportedVersion = new Version(2, 0, 0);

        private string _customName;

        public PluginDevice(OfflineDeviceIdentifier id) : base(IocContainer.Container, LOG_NAME, id)
        {
        }

        public PluginDevice(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx id) : base(IocContainer.Container, LOG_NAME, id)
        {
        }

        public PluginDevice(UsbDeviceIdentifier id) : base(IocContainer.Container, LOG_NAME, id)
        {
        }

        public PluginDevice(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id) : base(IocContainer.Container, LOG_NAME, id, GNP_ADDRESS)
        {
        }

        public override string ProductName => "Fenlario SPEAK 510";

        public override Uri ThumbnailImageUri => new Uri(SPEAK510_THUMBNAIL);

        public override Uri FullSizeImageUri => new Uri(SPEAK510_IMAGE);

        public override Uri FirmwareUpdateCheckUrl => new Uri("https://www.fenlario.com/firmwareinfo_0420.xml");

        /// <summary>The Bluetooth name; PropertyChanged is raised only when it changes.</summary>
        public string CustomName
        {
            get => _customName;
            private set
            {
                if (_customName == value) return;
                _customName = value;
                NotifyPropertyChanged("CustomName");
            }
        }

        protected override void OnSettingsChanged()
        {
            CustomName = (Settings as ISettingsBase)?.BluetoothName;
        }

        protected override IPluginSettings CreateSettings(IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            var parameters = new Parameter[]
            {
                new TypedParameter(typeof(DeviceIdentifier), Id),
                new TypedParameter(typeof(IUsbHidDevice), usbHidDevice),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress)
            };
            if (GnpIdentVersion.Read(gnProtocol, gnpDestinationAddress) < FirstSupportedVersion)
            {
                return IocContainer.Container.Resolve<ISettingsUnsupportedVersions>(parameters);
            }
            return IocContainer.Container.Resolve<ISettingsSpeak510>(parameters);
        }

        protected override IPluginSettings CreateOfflineSettings() => IocContainer.Container.Resolve<ISettingsOffline>();
    }
}
