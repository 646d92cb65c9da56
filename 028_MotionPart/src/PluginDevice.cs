/*
 * One MOTION headset, connected on USB, behind a dongle, in firmware-update mode or remembered
 * offline, as the host sees it. The work is PluginDeviceBase's; this class names the product and
 * has the settings made by the plug-in's container.
 */
using System;
using Autofac;
using DevicePluginInterface;
using GnProtocol;
using PluginSettingFramework;
using Motion_Part.Settings;
using UsbHidDeviceInterface;

namespace Motion_Part
{
    internal class PluginDevice : PluginDeviceBase
    {
        private const string MOTION_THUMBNAIL = @"pack://application:,,,/Motion_Part;component/Resources/MOTION_80x80.png";
        private const string MOTION_IMAGE = @"pack://application:,,,/Motion_Part;component/Resources/MOTION_380x380.png";
        private const string LOG_NAME = "MOTION";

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

        public override string ProductName => "Fenlario MOTION";

        public override Uri ThumbnailImageUri => new Uri(MOTION_THUMBNAIL);

        public override Uri FullSizeImageUri => new Uri(MOTION_IMAGE);

        public override Uri FirmwareUpdateCheckUrl => new Uri("https://www.fenlario.com/firmwareinfo_094B.xml");

        protected override IPluginSettings CreateSettings(IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            return IocContainer.Container.Resolve<ISettingsMotion>(new TypedParameter(typeof(DeviceIdentifier), Id),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
        }

        protected override IPluginSettings CreateOfflineSettings() => IocContainer.Container.Resolve<ISettingsOffline>();
    }
}
