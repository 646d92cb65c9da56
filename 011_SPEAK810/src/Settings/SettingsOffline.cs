/*
 * Offline devices get a settings object that exposes no groups, accepts every call without doing
 * anything, reports no unsaved changes, and leaves firmware version and audio name unset.
 */
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SPEAK810.Settings
{
    /// <summary>
    /// ISettings implementation for offline devices
    /// </summary>
    public class SettingsOffline : ISettingsOffline
    {
        public List<SoftphoneInfo> AvailableSoftphones { get; set; }

        public bool HasSettings => false;

        public List<int> ProtectedParameterIds { get; set; }

        /// <summary>
        /// A new empty collection is built on every read, so callers always see zero groups.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups => new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());

        public bool SupportsResetSettingsToDefaultValues { get; set; }

        public bool SupportsSettingsForCurrentFirmwareVersion => false;

        public void ApplySettings()
        {
            // Don't care about settings in the offline case
        }

        /// <summary>
        /// Always false, so the host never prompts to save for an offline device.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            // Don't care about settings in the offline case
            return false;
        }

        public void Invoke(Guid id)
        {
            // Don't care about settings in the offline case
        }

        public void ResetSettingsToDefaultValues()
        {
            // Don't care about settings in the offline case
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // Don't care about settings in the offline case
        }

        #region ISettingsBase Members

        /// <summary>
        /// No constructor or setter ever assigns these two properties, so they stay null. The
        /// offline PluginDevice takes firmware from its identifier instead.
        /// </summary>
        public Version FirmwareVersion { get; }

        public string AudioName { get; }

        public string BluetoothName { get; set; }

        public Guid SoftphoneInFocus { get; set; }

        #endregion ISettingsBase Members

        public void UpdateSettingsFromDevice()
        {
            // Don't care about settings in the offline case
        }
    }
}
