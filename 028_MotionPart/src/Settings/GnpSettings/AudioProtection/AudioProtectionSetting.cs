/*
 * The headset's audio protection level (SafeTone).
 */
using GnProtocol;
using PluginSettingFramework;

namespace Motion_Part.Settings.GnpSettings.AudioProtection
{
    public interface IAudioProtectionSetting : IPluginSetting
    {
    }

    /// <summary>
    /// Adds nothing to AudioProtectionSettingBase; the constructor forwards the protocol and
    /// destination address unchanged, and SettingsMotion reaches the setting through
    /// IAudioProtectionSetting in AddGnp.
    /// </summary>
    internal class AudioProtectionSetting : AudioProtectionSettingBase, IAudioProtectionSetting
    {
        public AudioProtectionSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
        }
    }
}
