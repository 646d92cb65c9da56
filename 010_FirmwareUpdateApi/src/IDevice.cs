/*
 * Describes the devices the updaters work with. IDevice is a device in normal mode spoken to with
 * GN protocol read, write and event packets and asked for versions and settings;
 * CsrOtaFirmwareUpdater uses one only as the adapter it sends writes through, and
 * SysalorFirmwareUpdater takes its firmware version, firmware update mode product id and
 * EnterFwUpdateMode call. IRecoverableDevice gives just the vendor, product and protocol ids of a
 * device already in firmware update mode, which RecoverableDevice implements with more descriptive
 * properties; IOtaDevice supplies the product id an over-the-air file must match.
 */
using System;

namespace FirmwareUpdateApi
{
    /// <summary>A device in normal mode, reached through the GN protocol.</summary>
    public interface IDevice
    {
        string Name { get; }
        Version FirmwareVersion { get; }
        int FirmwareUpdateModeProductId { get; }
        int FirmwareUpdateProtocolId { get; }
        int PrimaryGnpAddress { get; set; }
        bool HasGnpAddress2 { get; }
        bool HasDockableHeadset { get; }
        bool SupportsLanguagePackRegion { get; }
        bool SupportsTunePackRegion { get; }
        bool SupportsLanguageCode { get; }
        int FirmwareUpdateDurationInSeconds { get; }

        event EventHandler<GnpInputEventArgs> GnpEventDataReceived;
        event EventHandler DeviceRemoved;

        void EnterFwUpdateMode();
        void GetDeviceType(out int majorType, out int identifier, int targetGnpAddress);
        Version GetFirmwareVersion(int targetGnpAddress);
        Version GetGraphicsFirmwareVersion(int targetGnpAddress);
        Version GetLanguagePackFirmwareVersion(int targetGnpAddress);
        int GetLanguagePackRegion(int targetGnpAddress);
        int GetLanguageCode(int targetGnpAddress);
        byte[] SendGnpReadPacket(int targetGnpAddress, int command, byte[] data);
        /// <summary>
        /// Used by CsrOtaFirmwareUpdater for every over-the-air packet; any exception it throws
        /// ends that transfer as a communication error.
        /// </summary>
        void SendGnpWritePacket(int targetGnpAddress, int command, byte[] data);
        void SendGnpEventPacket(int targetGnpAddress, int command, byte[] data);
    }

    /// <summary>A device found in firmware update mode.</summary>
    public interface IRecoverableDevice
    {
        int FirmwareUpdateModeVendorId { get; }
        int FirmwareUpdateModeProductId { get; }
        int FirmwareUpdateProtocolId { get; }
    }

    public class RecoverableDevice : IRecoverableDevice
    {
        public string Name { get; set; }
        public int FirmwareUpdateModeVendorId { get; set; }
        public int FirmwareUpdateModeProductId { get; set; }
        public int FirmwareUpdateProtocolId { get; set; }
        public string FirmwareInfoUrl { get; set; }
        public int FirmwareUpdateDurationInSeconds { get; set; }
        public bool SupportsLanguagePackRegion { get; set; }
        public bool SupportsTunePackRegion { get; set; }
        public bool SupportsLanguageCode { get; set; }
        public bool IsSelfPowered { get; set; }
        public bool MustBePowerCycledAfterFirmwareUpdate { get; set; }
        public bool HasDockableHeadset { get; set; }

        /// <summary>
        /// Returns Name, so a list of devices shows their names; a null Name gives null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>A device updated over the air, through a USB-to-wireless adapter.</summary>
    public interface IOtaDevice
    {
        string Name { get; }
        int FirmwareUpdateModeVendorId { get; }
        /// <summary>
        /// CsrOtaFirmwareUpdater reads only this member, as the product id the DFU file must name.
        /// </summary>
        int FirmwareUpdateModeProductId { get; }
        bool IsSelfPowered { get; }
    }

    /// <summary>A GN protocol event packet from the device.</summary>
    public class GnpInputEventArgs : EventArgs
    {
        public byte Command { get; set; }
        public byte[] Data { get; set; }
    }
}
