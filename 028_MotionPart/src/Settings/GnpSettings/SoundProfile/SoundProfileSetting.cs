/*
 * The headset's sound profile: its sound mode.
 */
using System;
using GnProtocol;
using PluginSettingFramework;

namespace Motion_Part.Settings.GnpSettings.SoundProfile
{
    public interface ISoundProfileSetting : IPluginSetting
    {
    }

    internal class SoundProfileSetting : SoundModeSettingBase, ISoundProfileSetting
    {
        /// <summary>
        /// Unlike the other wrappers, passes its own Guid and the label "Sound profile" to
        /// SoundModeSettingBase along with the protocol and destination address.
        /// </summary>
        public SoundProfileSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress, new Guid("815E7634-2DB2-4E59-8469-BF1E935799AD"), "Sound profile")
        {
        }
    }
}
