/*
 * Implements ISettingsOffline with fixed answers: the flags report false, the group list is always
 * empty, and every action returns without touching state, so calls may come in any order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace SPEAK510Family.Settings
{
    public class SettingsOffline : ISettingsOffline
    {
        public List<SoftphoneInfo> AvailableSoftphones { get; set; }

        public bool HasSettings { get { return false; } }

        public List<int> ProtectedParameterIds { get; set; }

        /// <summary>
        /// Each read builds a new empty list, so callers cannot add groups through it.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups { get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); } }

        public bool SupportsResetSettingsToDefaultValues { get; set; }

        public bool SupportsSettingsForCurrentFirmwareVersion { get { return false; } }

        public void ApplySettings() { }

        public bool HasUnsavedChanges() { return false; }

        public void Invoke(Guid id) { }

        public void ResetSettingsToDefaultValues() { }

        public void SetSetting(Guid id, IBaseSettingValue newValue) { }


        /// <summary>
        /// Nothing here assigns these getter-only properties, so they keep their default of null.
        /// </summary>
        public Version FirmwareVersion { get; }
        public string AudioName { get; }
        public string BluetoothName { get; set; }
        public Guid SoftphoneInFocus { get; set; }

        public void UpdateSettingsFromDevice() {}
    }
}
