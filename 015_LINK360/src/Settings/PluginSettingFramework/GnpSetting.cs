/*
 * Base for plugin settings that reach the device over the protocol object, keeping it and the
 * destination address, both given at construction, for subclasses.
 */
using GnProtocol;

namespace LINK360.Settings.PluginSettingFramework
{
    public abstract class GnpSetting : PluginSetting
    {
        #region Protected data members
        protected IGnProtocol GnProtocol;
        protected byte GnpDestinationAddress;
        #endregion


        #region Constructor
        protected GnpSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnProtocol = gnProtocol;
            GnpDestinationAddress = gnpDestinationAddress;
        }
        #endregion
    }
}
