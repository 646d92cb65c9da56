/*
 * Base for plugin settings that store their values through a settings persister, which is given at
 * construction and kept for subclasses.
 */
using SettingsPersister;

namespace LINK360.Settings.PluginSettingFramework
{
    public abstract class PcSetting : PluginSetting
    {
        #region Protected data members
        protected ISettingsPersister SettingsPersister { get; set; }
        #endregion


        #region Constructor
        protected PcSetting(ISettingsPersister settingsPersister)
        {
            SettingsPersister = settingsPersister;
        }
        #endregion
    }
}
