/*
 * The speakerphone's firmware version, read-only.
 */
using GnProtocol;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.GnpSettings.FirmwareVersion
{
    public interface IFirmwareVersionSetting : IPluginSetting
    {
    }

    /// <summary>
    /// A pass-through to FirmwareVersionSettingBase; PluginDevice separately reads the version with
    /// GnpIdentVersion to pick between supported and unsupported settings.
    /// </summary>
    internal class FirmwareVersionSetting : FirmwareVersionSettingBase, IFirmwareVersionSetting
    {
        public FirmwareVersionSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
        }
    }
}
