/*
 * One EVOLVE 65 headset, connected on USB, behind a dongle, in firmware-update mode or remembered
 * offline, as the host sees it. The work is PluginDeviceBase's; this class names the product and
 * has the settings made by the plug-in's container.
 */
using System;
using Autofac;
using DevicePluginInterface;
using EVOLVE65.Settings;
using GnProtocol;
using PluginSettingFramework;
using UsbHidDeviceInterface;

namespace EVOLVE65
{
    internal class PluginDevice : PluginDeviceBase
    {
        private const string EVOLVE65_THUMBNAIL = @"pack://application:,,,/EVOLVE65_Part;component/Resources/EVOLVE65_80x80.png";
        private const string EVOLVE65_IMAGE = @"pack://application:,,,/EVOLVE65_Part;component/Resources/EVOLVE65_380x380.png";
        private const string LOG_NAME = "EVOLVE 65";

        /// <summary>The headset's unit address on USB.</summary>
        private const byte GNP_ADDRESS = 1;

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

        public override string ProductName => "Fenlario EVOLVE 65";

        public override Uri ThumbnailImageUri => new Uri(EVOLVE65_THUMBNAIL);

        public override Uri FullSizeImageUri => new Uri(EVOLVE65_IMAGE);

        public override Uri FirmwareUpdateCheckUrl => new Uri("https://www.fenlario.com/firmwareinfo_030B.xml");

        protected override IPluginSettings CreateSettings(IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            return IocContainer.Container.Resolve<ISettingsEvolve65>(new TypedParameter(typeof(DeviceIdentifier), Id),
                new TypedParameter(typeof(IUsbHidDevice), usbHidDevice),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
        }

        protected override IPluginSettings CreateOfflineSettings() => IocContainer.Container.Resolve<ISettingsOffline>();
    }
}
