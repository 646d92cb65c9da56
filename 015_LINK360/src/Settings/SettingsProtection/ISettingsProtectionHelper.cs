/*
 * Interface for querying setting protection, taking a write-only list of integer parameters and a
 * per-setting check.
 */
namespace LINK360.Settings.SettingsProtection
{
    using LINK360.Settings.PluginSettingFramework;
    using System.Collections.Generic;

    public interface ISettingsProtectionHelper
    {
        /// <summary>
        /// Write-only, so callers can replace this list but cannot read it back through the
        /// interface.
        /// </summary>
        List<int> XpressProtectedParameters { set; }

        bool IsDevicePasswordProtected { get; }

        bool IsSettingProtected(IPluginSetting setting);

        void CheckForPassword();
    }
}
