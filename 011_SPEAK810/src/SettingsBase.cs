/*
 * Gives device settings classes a do-nothing implementation of IDevicePluginSettings: update, set,
 * apply, invoke and reset do nothing, HasUnsavedChanges reports no changes, and derived classes
 * override only what they need. Properties with private setters are never assigned here, so they
 * keep their defaults (false or null) unless a derived class overrides them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;

using System.Linq;

using DevicePluginInterface;
using DevicePluginInterface.Settings;

using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace SPEAK810
{
    /// <summary>
    /// Base class for settings
    /// </summary>
    internal abstract class SettingsBase : IDevicePluginSettings
    {
        /// <summary>
        /// Public const, so code compiled against this class copies the value in at build time.
        /// </summary>
        public const int MS_PID = 0x2456;

        /// <summary>
        /// Updates the settings from the device.
        /// </summary>
        public virtual void UpdateSettingsFromDevice()
        {
        }

        /// <summary>
        /// Sets a setting in UI to specified value.
        /// </summary>
        /// <param name="id">Identifier for the setting</param>
        /// <param name="newValue">New value of setting</param>
        public virtual void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        /// <summary>
        /// Apply changed settings to device
        /// </summary>
        public virtual void ApplySettings()
        {
        }

        /// <summary>
        /// Returns true if settings contain unsaved changes.
        /// </summary>
        /// <returns>True if settings contain unsaved changes, else false</returns>
        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        /// <summary>
        /// Ignores every id, so invoking an action on the base does nothing.
        /// </summary>
        public virtual void Invoke(Guid id)
        {
            // N/A
        }

        /// <summary>
        /// Derived classes cannot reach the private setter, so to report true they must override
        /// the property.
        /// </summary>
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        /// <summary>
        /// Reset all settings to device default values
        /// </summary>
        public virtual void ResetSettingsToDefaultValues()
        {
            // Not supported
        }

        /// <summary>
        /// Protected parameters are cloud settings imported into a device but without being coupled by part files or default configuration.
        /// Protected parameters will be included in backups and restorations even if device doesn't know them as settings in part files.
        /// </summary>
        public virtual List<int> ProtectedParameterIds { get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }
        /// <summary>
        /// Stays null in the base, matching HasSettings being false.
        /// </summary>
        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        /// <summary>
        /// Outside callers can only assign this list; only this class can read it back.
        /// </summary>
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }

        protected SettingsBase()
        {
        }
    }
}
