/*
 * Every query answers with false or an empty result, and every change, apply, reset or invoke call
 * returns without doing anything. Only the auto-properties keep whatever callers assign.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace EVOLVE65.Settings {
	/// <summary>
	/// Will be used instead of Settings.cs when device is disconnected
	/// </summary>
	public class SettingsOffline : ISettingsOffline {

		/// <summary>
		/// Stays null until a caller assigns a list.
		/// </summary>
		public List<SoftphoneInfo> AvailableSoftphones {
			get;
			set;
		}

		public bool HasSettings {
			get { 
				return false;
			}
		}

		public void UpdatePairedMobilePhoneNames(string remoteName, int index) {
		}

		public List<int> ProtectedParameterIds { get; set; }

		public ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup> SettingsGroups {
			// A new empty read-only collection is built on each read, so callers never share an
			// instance or get groups to iterate.
			get { return new ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup>(new List<DevicePluginInterface.Settings.SettingsGroup>()); }
		}

		/// <summary>
		/// Settable, unlike HasSettings, but defaults to false and nothing here reads it.
		/// </summary>
		public bool SupportsResetSettingsToDefaultValues { get; set; }

		public bool SupportsSettingsForCurrentFirmwareVersion {
			get { return false; }
		}

		public void ApplySettings() {
		}

		/// <summary>
		/// Always false, since SetSetting stores nothing.
		/// </summary>
		public bool HasUnsavedChanges() {
			return false;
		}


		public void Invoke(Guid id) {
		}

		public void ResetSettingsToDefaultValues() {
		}

		public void SetSetting(Guid id, IBaseSettingValue newValue) {
		}

		public Version FirmwareVersion {
			get;
			set;
		}

		public string AudioName {
			get;
			set;
		}

		public Guid SoftphoneInFocus {
			get;
			set;
		}

		public void UpdateSettingsFromDevice() {
		}

	}
}
