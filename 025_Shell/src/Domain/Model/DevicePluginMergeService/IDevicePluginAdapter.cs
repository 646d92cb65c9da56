/*
 * Combines a device plugin with every feature interface into one disposable, change-notifying
 * type, so callers reach any feature through a single reference. It adds capability flags and
 * firmware update state, where IsUpdateAvailable and LatestFirmwareVersion are settable. It also
 * adds creation and last-connection dates, a pairing list, the Enabler plugin and removal of the
 * cached instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BatteryStatusFeatureInterface;
using BluetoothDongleFeatureInterface;
using CallManagerFeatureInterface;
using CommunicationLinkFeatureInterface;
using ConnectedHeadsetFeatureInterface;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using FirmwareUpdateFeatureInterface;
using Shell.Domain.Types;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    /// <summary>
    /// Shares its name with the IDevicePlugin-based delegate in DevicePluginService; the imported
    /// namespace decides which one a file sees.
    /// </summary>
    public delegate void DevicePluginHandler(IDevicePluginAdapter devicePlugins);

    public interface IDevicePluginAdapter : IDevicePlugin,
        IDisposable,
        INotifyPropertyChanged,
        IBluetoothDongleFeature, 
        IBatteryStatusFeature, 
        ICallManagerFeature, 
        IFirmwareUpdateFeature, 
        IDockableHeadsetFeature, 
        ICommunicationLinkFeature,
        ICustomNameFeature,
        IDiagnosticsDataFeature,
        IConnectedHeadsetFeature
    {
        bool HasCustomName { get; }
        bool IsUpdateAvailable { get; set; }
        bool IsEnablerUpdateAvailable { get; }
        bool SupportsCallManager { get; }
        bool SupportsConnectedHeadset { get; }
        bool SupportsFirmwareUpdate { get; }
        bool SupportsDockedHeadset { get; }
        bool SupportsBatteryStatus { get; }
        bool SupportsCommunicationLink { get; }
        Version LatestFirmwareVersion { get; set; }
        DateTime DateCreated { get; }
        DateTime LastDateConnected { get; }
        IDevicePlugin Enabler { get; }
        IList<PairedDevice> PairingList { get; }
        void DeleteCachedInstance();
    }
}
