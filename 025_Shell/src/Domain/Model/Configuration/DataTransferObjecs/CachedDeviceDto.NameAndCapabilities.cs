/*
 * Holds a cached device's name, whether that name is custom, and one boolean per supported
 * feature, including pairing and pairing list. All properties are settable so IConfiguration can
 * add and update the record.
 */
namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    public partial class CachedDeviceDto
    {
        public string Name { get; set; }

        public bool HasCustomName { get; set; }

        public bool SupportsCallManager { get; set; }

        public bool SupportsConnectedHeadset { get; set; }

        public bool SupportsDockedHeadset { get; set; }

        public bool SupportsFirmwareUpdate { get; set; }

        public bool SupportsBatteryStatus { get; set; }

        public bool SupportsCommunicationLink { get; set; }

        public bool SupportsPairing { get; set; }

        public bool SupportsPairingList { get; set; }
    }
}
