/*
 * The headset's busy light, on or off.
 */
using GnProtocol;
using PluginSettingFramework;

namespace Motion_Part.Settings.GnpSettings.BusyLight
{
    public interface IBusyLightSetting : IPluginSetting
    {
    }

    /// <summary>
    /// All behaviour is BusyLightSettingBase's; SettingsMotion gets this class through
    /// IBusyLightSetting, and the constructor passes the protocol and address on untouched.
    /// </summary>
    internal class BusyLightSetting : BusyLightSettingBase, IBusyLightSetting
    {
        public BusyLightSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
        }
    }
}
