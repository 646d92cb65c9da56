/*
 * The speakerphone's voice guidance, on or off.
 */
using GnProtocol;
using PluginSettingFramework;

namespace SPEAK510Family.Settings.GnpSettings.VoiceGuidance
{
    public interface IVoiceGuidanceSetting : IPluginSetting
    {
    }

    internal class VoiceGuidanceSetting : VoiceGuidanceSettingBase, IVoiceGuidanceSetting
    {
        /// <summary>
        /// Passes "speakerphone" to VoiceGuidanceSettingBase where the MOTION version passes
        /// "headset"; otherwise the protocol and address go on unchanged and the base does all
        /// reading and writing.
        /// </summary>
        public VoiceGuidanceSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress, "speakerphone")
        {
        }
    }
}
