/*
 * Whether a mobile call that comes in during another call is rejected.
 */
using GnProtocol;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.AutoRejectMobileCall
{
    public interface IAutoRejectMobileCallSetting : IPluginSetting
    {
    }

    internal class AutoRejectMobileCallSetting : AutoRejectMobileCallSettingBase, IAutoRejectMobileCallSetting
    {
        public AutoRejectMobileCallSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
        }
    }
}
