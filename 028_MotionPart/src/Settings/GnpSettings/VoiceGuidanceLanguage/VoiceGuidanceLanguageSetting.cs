/*
 * The language of the headset's voice guidance.
 */
using GnProtocol;
using PluginSettingFramework;

namespace Motion_Part.Settings.GnpSettings.VoiceGuidanceLanguage
{
    public interface IVoiceGuidanceLanguageSetting : IPluginSetting
    {
    }

    /// <summary>
    /// Adds nothing to VoiceGuidanceLanguageSettingBase; SettingsMotion lists it right after the
    /// voice guidance setting in the Headset group, and the constructor forwards the protocol and
    /// address.
    /// </summary>
    internal class VoiceGuidanceLanguageSetting : VoiceGuidanceLanguageSettingBase, IVoiceGuidanceLanguageSetting
    {
        public VoiceGuidanceLanguageSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
        }
    }
}
