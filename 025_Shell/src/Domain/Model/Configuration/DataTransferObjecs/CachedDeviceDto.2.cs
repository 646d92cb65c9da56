using System;

namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    public class CachedDeviceDto
    {
        public string Name { get; set; }

        public string SerialNumber { get; set; }

        public bool HasCustomName { get; set; }

        public bool IsUpdateAvailable { get; set; }

        public bool SupportsCallManager { get; set; }

        public bool SupportsConnectedHeadset { get; set; }

        public bool SupportsDockedHeadset { get; set; }

        public bool SupportsFirmwareUpdate { get; set; }

        public bool SupportsBatteryStatus { get; set; }

        public bool SupportsCommunicationLink { get; set; }

        public bool SupportsPairing { get; set; }

        public bool SupportsPairingList { get; set; }

        public Version FirmwareVersion { get; set; }

        public DateTime DateCreated { get; set ; }

        public DateTime LastDateConnected { get; set; }

        public string ProductId { get; set; }

        public string VendorId { get; set; }
    }
}
