/*
 * Gives the settings classes a do-nothing implementation of IDevicePluginSettings (the form the
 * older plug-ins share): update, set, apply, invoke and reset do nothing, HasUnsavedChanges
 * reports no changes, and derived classes override only what they need.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace PRO94X0Family
{
    /// <summary>
    /// Base class for settings
    /// </summary>
    internal abstract class SettingsBase : IDevicePluginSettings
    {
        public virtual void UpdateSettingsFromDevice()
        {
        }

        public virtual void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        public virtual void ApplySettings()
        {
        }

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke(Guid id)
        {
        }

        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues()
        {
        }

        public virtual List<int> ProtectedParameterIds { get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }
}
