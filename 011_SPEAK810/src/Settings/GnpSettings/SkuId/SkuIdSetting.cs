/*
 * Read-only setting showing the device's part number read over the GN protocol. The text "N/A" is
 * shown both before the first Read and when the device returns nothing.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.SkuId
{
    internal class SkuIdSetting : GnpSetting, ISkuIdSetting
    {
        private const string DEFAULT_VALUE = "N/A";

        public SkuIdSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            DevicePluginSetting = new Setting(
                new Guid("4B207E46-6B0F-4B83-9920-1D7C20011F19"), 
                "Part number", 
                "Stock keeping unit number.", 
                true, 
                false,
                false,
                false,
                new StaticTextSettingValue(DEFAULT_VALUE));
        }

        public override IBaseSettingValue Read()
        {
            var skuId = GnpConfigSkuId.Read(GnProtocol, GnpDestinationAddress);

            // A null or empty reply becomes "N/A"; for example, "" shows as "N/A", while any other
            // string is shown unchanged.
            SetValue(new StaticTextSettingValue(string.IsNullOrEmpty(skuId) ? DEFAULT_VALUE : skuId));
            return DevicePluginSetting.Value;
        }
    }
}
