/*
 * Implements the device settings interface with no device behind it. Reads, writes, resets and
 * invokes do nothing, HasUnsavedChanges and HasSettings are false, and SettingsGroups is an empty
 * collection. SoftphoneInFocus, EnableCommunicationLinkControl and the other settable properties
 * just store what they are given.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK360.Settings
{
    public class SettingsOffline : ISettingsOffline
    {
        public SettingsOffline()
        {
        }

        public Guid SoftphoneInFocus { get; set; }

        public bool EnableCommunicationLinkControl { get; set; }

        // MARK: Empty implementation of IDevicePluginSettings

        public void UpdateSettingsFromDevice()
        {
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        public void ApplySettings()
        {
        }

        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void Invoke(Guid id)
        {
        }

        public bool SupportsResetSettingsToDefaultValues { get; set; }

        public void ResetSettingsToDefaultValues()
        {
        }

        public List<int> ProtectedParameterIds { get; set; }

        public List<SoftphoneInfo> AvailableSoftphones { get; set; }

        /// <summary>
        /// Reports support even though it exposes no settings.
        /// </summary>
        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public bool HasSettings
        {
            get { return false; }
        }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            // A new empty collection is built on each read.
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); }
        }

    }
}
