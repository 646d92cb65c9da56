/*
 * Shows the Bluetooth adapter's firmware version as a read-only text setting, queried from the
 * device over GNP whenever Read runs.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;

namespace LINK360.Settings.GnpSettings.FirmwareVersion
{
    internal class FirmwareVersionSetting : PluginSettingFramework.GnpSetting, IFirmwareVersionSetting
    {
        public FirmwareVersionSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol,
            gnpDestinationAddress)
        {
            IsReadOnly = true;

            // The setting shows "None" until the first Read.
            DevicePluginSetting = new Setting(new System.Guid("66375628-B7F9-40F8-9047-087BD3639F3F"),
                "Bluetooth adapter firmware version",
                "The current firmware version in this device.",
                readOnly: true,
                optional: false,
                advanced: false,
                showResetButton: false,
                value: new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            Version version = GnpIdentVersion.Read(GnProtocol, GnpDestinationAddress);
            SetValue(new StaticTextSettingValue(version.ToString(3)));
            return DevicePluginSetting.Value;
        }
    }
}
