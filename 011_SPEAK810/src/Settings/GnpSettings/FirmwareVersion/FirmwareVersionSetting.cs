/*
 * Read-only setting that shows the device's firmware version, read over the GN protocol. "None" is
 * shown until the first Read.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.FirmwareVersion
{
    internal class FirmwareVersionSetting : GnpSetting, IFirmwareVersionSetting
    {
        public FirmwareVersionSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            DevicePluginSetting = new Setting(
                new Guid("B5C7596C-3DB8-4AFC-9092-182FD511267C"), 
                "Firmware version", 
                "The current firmware version in this device.", 
                true, 
                false, 
                false, 
                false,
                new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            var firmwareVersion = GnpIdentVersion.Read(GnProtocol, GnpDestinationAddress);

            // The version is formatted with ToString(3) and wrapped as static text. Unlike the
            // part number, no fallback text is substituted.
            SetValue(new StaticTextSettingValue(firmwareVersion.ToString(3)));
            return DevicePluginSetting.Value;
        }
    }
}
