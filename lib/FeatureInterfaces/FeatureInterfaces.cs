/*
 * Declares the feature interfaces a device object can implement, one namespace each. Code holding
 * a device finds a feature by testing for the interface type, which is all the empty call manager
 * marker allows. Most interfaces expose only read-only properties. The dongle interface mixes
 * flags, a settable value and actions, and the communication link has one settable flag.
 */
using System;
using System.Collections.Generic;

namespace BatteryStatusFeatureInterface
{
    public interface IBatteryStatusFeature
    {
        BatteryStatus BatteryStatus { get; }
    }

    public class BatteryStatus
    {
        /// <summary>
        /// BatteryStatus has public setters and no checks, so nothing here holds PercentageLevel to
        /// 0..100. BatteryLow is its own flag and is not derived from the level.
        /// </summary>
        public int PercentageLevel { get; set; }
        public bool Charging { get; set; }
        public bool BatteryLow { get; set; }
    }
}

namespace BluetoothDongleFeatureInterface
{
    /// <summary>A USB Bluetooth dongle that headsets pair with and connect through.</summary>
    public interface IBluetoothDongleFeature
    {
        bool SupportsChildDevices { get; }
        bool IsChildConnected { get; }

        /// <summary>
        /// Each dongle operation comes as a Supports flag and a Can flag beside its value or
        /// action. The interface does not tie them together, so it is up to the implementation what
        /// a set or call does while the Can flag is false.
        /// </summary>
        bool SupportsAutoPairing { get; }
        bool CanSetAutoPairing { get; }
        bool AutoPairing { get; set; }

        bool SupportsEnterPairingMode { get; }
        bool CanEnterPairingMode { get; }
        void EnterPairingMode();

        bool SupportsClearPairingList { get; }
        bool CanClearPairingList { get; }
        void ClearPairingList();

        bool SupportsBluetoothConnect { get; }
        bool CanBluetoothConnect { get; }
        void BluetoothConnect();

        bool SupportsBluetoothDisconnect { get; }
        bool CanBluetoothDisconnect { get; }
        void BluetoothDisconnect();
    }
}

namespace CallManagerFeatureInterface
{
    /// <summary>Marks a device that the external call manager program supports.</summary>
    public interface ICallManagerFeature
    {
    }
}

namespace CommunicationLinkFeatureInterface
{
    public interface ICommunicationLinkFeature
    {
        /// <summary>
        /// These are two separate flags, so the interface lets the control be shown while setting
        /// the link is not allowed.
        /// </summary>
        bool ShowCommunicationLinkControl { get; }
        bool CanSetCommunicationLink { get; }
        bool CommunicationLink { get; set; }
    }
}

namespace ConnectedHeadsetFeatureInterface
{
    public interface IConnectedHeadsetFeature
    {
        bool IsHeadsetConnected { get; }
    }
}

namespace CustomNameFeatureInterface
{
    public interface ICustomNameFeature
    {
        string CustomName { get; }
    }
}

namespace DiagnosticsDataFeatureInterface
{
    public interface IDiagnosticsDataFeature
    {
        List<string> DiagnosticsData { get; }
    }
}

namespace DockableHeadsetFeatureInterface
{
    public interface IDockableHeadsetFeature
    {
        bool IsHeadsetDocked { get; }
    }
}

namespace FirmwareUpdateFeatureInterface
{
    public interface IFirmwareUpdateFeature
    {
        bool SupportsFirmwareUpdateCheckUrl { get; }
        Uri FirmwareUpdateCheckUrl { get; }
        bool CanStartFirmwareUpdate { get; }
        bool IsInFirmwareUpdateMode { get; }
    }
}

namespace FirmwareUpdateOtaFeatureInterface
{
    /// <summary>Firmware that the device can take over the air.</summary>
    public interface IFirmwareUpdateOtaFeature
    {
        bool SupportsFirmwareUpdateOtaCheckUrl { get; }
        Uri FirmwareUpdateOtaCheckUrl { get; }
    }
}
