/*
 * Types the voice-guidance setting on its own, adding no members.
 */
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.GnpSettings.VoiceGuidance
{
    public interface IVoiceGuidanceSetting : IPluginSetting
    {
    }
}
