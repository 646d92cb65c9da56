using System;
using Shell.Domain.Model.Configuration.DataTransferObjecs;

namespace Shell.Domain.Model.OfflineDeviceScanner
{
    /// <summary>
    /// A device known from the cache of devices seen before.
    /// </summary>
    public class OfflineDeviceInfo
    {
        public OfflineDeviceInfo(CachedDeviceDto cachedDevice)
        {
            ProductName = cachedDevice.ProductName;
            SerialNumber = cachedDevice.SerialNumber;
            SupportsFirmwareVersion = cachedDevice.SupportsFirmwareVersion;
            Version firmwareVersion;
            FirmwareVersion = Version.TryParse(cachedDevice.FirmwareVersion, out firmwareVersion) ? firmwareVersion : null;
            VendorId = cachedDevice.VendorId;
            ProductId = cachedDevice.ProductId;
            MajorType = cachedDevice.MajorType;
            SubType = cachedDevice.SubType;
        }

        public string ProductName { get; private set; }
        public string SerialNumber { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public bool SupportsFirmwareVersion { get; private set; }
        public int? VendorId { get; private set; }
        public int? ProductId { get; private set; }
        public int? MajorType { get; private set; }
        public int? SubType { get; private set; }
    }
}
