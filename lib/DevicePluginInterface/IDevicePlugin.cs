/*
 * This is the contract between the Shell and one device a plug-in presents: its identity and
 * images, capability flags with their matching values, the settings view, and calls to read,
 * change, apply, invoke and reset settings. Errors raised on a plug-in's worker threads reach the
 * Shell through ExceptionFromWorkerThread rather than through a return value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevicePluginInterface.Settings;

namespace DevicePluginInterface
{
    /// <summary>
    /// Handlers receive the plug-in that raised the event plus two typed values.
    /// </summary>
    public delegate void ChangedHandler<T1, T2>(IDevicePlugin sender, T1 value1, T2 value2);

    /// <summary>One device as a device-family plug-in presents it to the Shell.</summary>
    public interface IDevicePlugin : IDisposable, INotifyPropertyChanged
    {
        event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        DeviceIdentifier Id { get; }
        string ProductName { get; }
        bool HasAudioName { get; }
        string AudioName { get; }
        Uri ThumbnailImageUri { get; }
        Uri FullSizeImageUri { get; }
        bool SupportsFirmwareVersion { get; }
        Version FirmwareVersion { get; }
        bool SupportsSerialNumber { get; }
        string SerialNumber { get; }
        bool SupportsSoftphoneIntegration { get; }
        bool SupportsUsbConnection { get; }
        bool IsUsbConnected { get; }
        bool SupportsBluetoothConnection { get; }
        bool IsBluetoothConnected { get; }
        bool IsBusy { get; }
        Guid SoftphoneInFocus { get; }
        bool SupportsResetSettingsToDefaultValues { get; }
        /// <summary>
        /// These are set-only, so the Shell pushes the lists into the plug-in.
        /// </summary>
        List<int> ProtectedParameterIds { set; }
        List<SoftphoneInfo> AvailableSoftphones { set; }
        IDevicePluginSettings Settings { get; }

        void UpdateSettingsFromDevice();
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        /// <summary>
        /// The id is a Setting.Id, for example the Guid that ClearPairingListSetting gives its
        /// button.
        /// </summary>
        void Invoke(Guid id);
        void ResetSettingsToDefaultValues();
        void ResetDevicePassword();
    }

    public interface IDevicePluginSettings
    {
        /// <summary>
        /// This is false for SettingsUnsupportedVersions, which shows only the firmware version.
        /// </summary>
        bool SupportsSettingsForCurrentFirmwareVersion { get; }
        bool HasSettings { get; }
        ReadOnlyCollection<SettingsGroup> SettingsGroups { get; }
    }

    /// <summary>A softphone integration the Shell runs, as the plug-ins see it.</summary>
    public class SoftphoneInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsLyncSoftphone { get; set; }
        public bool IsSdkSoftphone { get; set; }
        public int GnpPreferredSoftphoneId { get; set; }
    }
}
