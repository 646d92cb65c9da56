/*
 * Base for settings that talk to the device over IGnProtocol; it holds the protocol and
 * destination address for derived classes.
 */
using GnProtocol;

namespace SPEAK810.Settings.PluginSettingFramework
{
    public abstract class GnpSetting : PluginSetting 
    {
        protected IGnProtocol GnProtocol;

        protected byte GnpDestinationAddress;

        protected GnpSetting(
            IGnProtocol gnProtocol,
            byte gnpDestinationAddress)
        {
            this.GnProtocol = gnProtocol;
            this.GnpDestinationAddress = gnpDestinationAddress;
        }
    }
}
