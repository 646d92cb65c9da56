/*
 * Offline devices, and a headset in firmware-update mode, get a settings object that exposes no
 * groups, accepts every call without doing anything and reports no unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace EVOLVE30_II.Settings
{
    public class SettingsOffline : ISettingsOffline
    {
        public List<SoftphoneInfo> AvailableSoftphones { get; set; }

        public bool HasSettings => false;

        public List<int> ProtectedParameterIds { get; set; }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups => new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());

        public bool SupportsResetSettingsToDefaultValues { get; set; }

        public bool SupportsSettingsForCurrentFirmwareVersion => false;

        public Guid SoftphoneInFocus { get; set; }

        public void SetStaticProductInformation(string audioName, string skuId, Version fwVersion)
        {
        }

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

        public void ResetSettingsToDefaultValues()
        {
        }
    }
}
