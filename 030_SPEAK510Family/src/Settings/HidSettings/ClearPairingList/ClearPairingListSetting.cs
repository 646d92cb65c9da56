/*
 * Action setting shown as a "Clear" button. Pressing it sends a GN protocol command that resets the
 * speakerphone's Bluetooth pairing list.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.HidSettings.ClearPairingList
{
    public interface IClearPairingListSetting : IPluginSetting
    {
    }

    internal class ClearPairingListSetting : GnpSetting, IClearPairingListSetting
    {
        public ClearPairingListSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 0x965;
            DevicePluginSetting = new Setting(
                new Guid("73088C26-499A-409D-B2CE-BCE9E3A971C8"),
                "Clear pairing list",
                "Push to clear the list of all devices that have been paired with the speakerphone.",
                true,
                false,
                false,
                false,
                new ButtonSettingValue("Clear"));
        }

        /// <summary>The button has no value on the device.</summary>
        public override IBaseSettingValue Read()
        {
            return DevicePluginSetting.Value;
        }

        public override void Invoke()
        {
            GnpBtProdTestPairingListResetCmd.Write(GnProtocol, GnpDestinationAddress);
        }
    }
}
