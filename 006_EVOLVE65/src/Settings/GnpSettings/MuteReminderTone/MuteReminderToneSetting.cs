/*
 * The tone that reminds the user of a muted microphone, on or off.
 */
using GnProtocol;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.MuteReminderTone
{
    public interface IMuteReminderToneSetting : IPluginSetting
    {
    }

    internal class MuteReminderToneSetting : MuteReminderToneSettingBase, IMuteReminderToneSetting
    {
        public MuteReminderToneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress) : base(gnProtocol, gnpDestinationAddress)
        {
        }
    }
}
