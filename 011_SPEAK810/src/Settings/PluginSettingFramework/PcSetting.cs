/*
 * Base for settings kept on the PC through an ISettingsPersister, which derived classes reach
 * through the protected property.
 */
using SettingsPersister;

namespace SPEAK810.Settings.PluginSettingFramework
{
    public abstract class PcSetting : PluginSetting
    {
        protected ISettingsPersister SettingsPersister { get; set; }

        protected PcSetting(ISettingsPersister settingsPersister)
        {
            this.SettingsPersister = settingsPersister;
        }
    }
}
