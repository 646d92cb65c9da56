/*
 * Holds one merged device's values as flat, settable properties for the UI. These cover identity
 * and names, connection flags, Supports and Can pairs for each feature together with its current
 * value, update flags, connection dates, and the pairing, settings and softphone lists. It has no
 * logic. [Serializable] marks it for runtime serialization, which needs each member's type to be
 * serializable too, so any new property must use such a type.
 */
namespace Shell.Domain.Model.DomainService
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The state of one merged device as the UI shows it. A deep copy is sent with each
    /// CreateOrUpdateDeviceDataModelMessageBag.
    /// </summary>
    [Serializable]
    public class DeviceDataModel
    {
        /// <summary>
        /// There are no initializers: reference members start as null and DateTime members as
        /// DateTime.MinValue, so readers must handle unset lists and URIs.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string EnablerName { get; set; }
        public string CustomName { get; set; }
        public string AudioName { get; set; }
        public Uri FullSizeImageUri { get; set; }
        public Uri ThumbnailImageUri { get; set; }
        public bool IsOffline { get; set; }
        public bool IsBusy { get; set; }
        public bool SupportsUsbConnection { get; set; }
        public bool IsUsbConnected { get; set; }
        public bool SupportsBluetoothConnection { get; set; }
        public bool IsBluetoothConnected { get; set; }
        public bool SupportsCallManager { get; set; }
        public bool SupportsResetPassword { get; set; }
        public bool SupportsFirmwareUpdate { get; set; }
        public bool IsFirmwareUpdateAvailable { get; set; }
        public bool IsEnablerFirmwareUpdateAvailable { get; set; }
        public bool CanUpdate { get; set; }
        public bool SupportsDockedHeadset { get; set; }
        public bool IsHeadsetDocked { get; set; }
        public bool SupportsBatteryStatus { get; set; }
        /// <summary>
        /// This is the Shell's own BatteryStatus type, distinct from the plug-in interface's type
        /// of the same name that DevicePluginAdapter returns.
        /// </summary>
        public Shell.Domain.Types.BatteryStatus BatteryStatus { get; set; }
        public bool SupportsCommunicationLink { get; set; }
        public bool CommunicationLink { get; set; }
        public bool CanSetCommunicationLink { get; set; }
        public bool ShowCommunicationLink { get; set; }
        public bool SupportsConnectedHeadset { get; set; }
        public bool IsHeadsetConnected { get; set; }
        public bool SupportsAutoPairing { get; set; }
        public bool CanSetAutoPairing { get; set; }
        public bool AutoPairing { get; set; }
        public bool SupportsChildDevices { get; set; }
        public bool IsChildConnected { get; set; }
        public bool SupportsEnterPairingMode { get; set; }
        public bool CanEnterPairingMode { get; set; }
        public bool SupportsClearPairingList { get; set; }
        public bool CanClearPairingList { get; set; }
        public bool SupportsBluetoothConnect { get; set; }
        public bool CanBluetoothConnect { get; set; }
        public bool SupportsBluetoothDisconnect { get; set; }
        public bool CanBluetoothDisconnect { get; set; }
        public bool SupportsSoftphoneIntegration { get; set; }
        public bool HasCustomName { get; set; }
        public bool HasAudioName { get; set; }
        public bool SupportsResetSettingsToDefaultValues { get; set; }
        public bool SupportsSettingsForCurrentFirmwareVersion { get; set; }
        public bool HasSettings { get; set; }
        public bool HasUnsavedChanges { get; set; }
        /// <summary>
        /// Both dates stay at DateTime.MinValue unless they are set.
        /// </summary>
        public DateTime FirstTimeConnected { get; set; }
        public DateTime LastTimeConnected { get; set; }
        /// <summary>
        /// All three lists use Shell.Domain.Types classes rather than the plug-in interfaces'
        /// types.
        /// </summary>
        public List<Shell.Domain.Types.PairedDevice> PairingList { get; set; }
        public List<Shell.Domain.Types.DeviceSettings.SettingsGroup> SettingsGroup { get; set; }
        public List<Shell.Domain.Types.SoftphoneStatus> SoftphoneStatusCollection { get; set; }
    }
}
