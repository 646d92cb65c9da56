/*
 * The speakerphone's part number, read-only.
 */
using GnProtocol;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.GnpSettings.SkuId
{
    public interface ISkuIdSetting : IPluginSetting
    {
    }

    /// <summary>
    /// Only forwards the protocol and destination address to SkuIdSettingBase, which does the
    /// reading; this class adds no behaviour.
    /// </summary>
    internal class SkuIdSetting : SkuIdSettingBase, ISkuIdSetting
    {
        public SkuIdSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
        }
    }
}
