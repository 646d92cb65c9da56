/*
 * Gives offline devices a settings object with no settings. Every query answers false or empty and
 * every action does nothing; the firmware version comes from the offline record instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace Motion_Part.Settings
{
    public class SettingsOffline : ISettingsOffline
    {
        public Version FirmwareVersion { get; }

        public bool HasSettings => false;

        public List<int> ProtectedParameterIds { get; set; }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups => new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());

        public bool SupportsSettingsForCurrentFirmwareVersion => false;

        public bool SupportsResetSettingsToDefaultValues => false;

        public void UpdateSettingsFromDevice()
        {
        }

        public void ApplySettings()
        {
        }

        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void Invoke(Guid id)
        {
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }
    }
}
