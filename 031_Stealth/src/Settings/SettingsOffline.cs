/*
 * Gives offline devices a settings object with no settings. Every query answers false or empty and
 * every action does nothing, so callers still receive a complete ISettingsOffline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace Stealth.Settings
{
    public class SettingsOffline : ISettingsOffline
    {
        /// <summary>
        /// This property is never assigned, so it is always null.
        /// </summary>
        public Version FirmwareVersion { get; }
        public void UpdateSettingsFromDevice()
        {
        }

        public bool HasSettings => false;

        /// <summary>
        /// The list is only stored; nothing in this class reads it.
        /// </summary>
        public List<int> ProtectedParameterIds { get; set; }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups // This can't be a list, or the settings ui wont initialize correctly
        {
            get
            {
                // A new empty collection is built on every read.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); 
            }
        }

        public bool SupportsSettingsForCurrentFirmwareVersion => false;

        public void ApplySettings()
        {
        }

        public bool HasUnsavedChanges()
        {
            return false;
        }

        public bool SupportsResetSettingsToDefaultValues => false;

        public void ResetSettingsToDefaultValues()
        {
        }

        public void Invoke(Guid id)
        {
        }

        /// <summary>
        /// The new value is ignored, so changes made on an offline device are not kept.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }
    }
}
