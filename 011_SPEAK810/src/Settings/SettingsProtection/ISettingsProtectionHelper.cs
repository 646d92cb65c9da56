/*
 * Contract for deciding which settings a device password locks: it is given the protected
 * parameter ids, tests a setting against them, and checks for the password.
 */
using System.Collections.Generic;

using SPEAK810.Settings.PluginSettingFramework;


namespace SPEAK810.Settings.SettingsProtection
{
    public interface ISettingsProtectionHelper
    {
        List<int> XpressProtectedParameters { set; }

        bool IsDevicePasswordProtected { get; }

        bool IsSettingProtected(IPluginSetting setting);

        void CheckForPassword();
    }
}
