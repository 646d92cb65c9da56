using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace UsbDeviceInfo
{
    /// <summary>
    /// A USB HID device with the top-level collections it exposes. Two infos are equal when they
    /// describe the same device (vendor, product, serial number and device instance).
    /// </summary>
    public class UsbHidDeviceInfo : IDisposable
    {
        /// <summary>The vendor-defined usage page that carries the GN protocol.</summary>
        public const int GnProtocolUsagePage = 0xFF00;

        private readonly List<UsbHidDeviceInterfaceInfo> topLevelCollections = new List<UsbHidDeviceInterfaceInfo>();

        public UsbHidDeviceInfo(int vendorId, int productId, string name, Version firmwareVersion, string serialNumber, string deviceInstanceId)
        {
            VendorId = vendorId;
            ProductId = productId;
            Name = name;
            FirmwareVersion = firmwareVersion;
            SerialNumber = serialNumber;
            DeviceInstanceId = deviceInstanceId;
            TopLevelCollections = topLevelCollections.AsReadOnly();
        }

        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public string Name { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public string SerialNumber { get; private set; }
        public string DeviceInstanceId { get; private set; }
        public ReadOnlyCollection<UsbHidDeviceInterfaceInfo> TopLevelCollections { get; private set; }

        public bool IsGnProtocolSupported
        {
            get { return topLevelCollections.Any(c => c.MainUsagePage == GnProtocolUsagePage); }
        }

        public void AddTopLevelCollection(UsbHidDeviceInterfaceInfo topLevelCollection)
        {
            topLevelCollections.Add(topLevelCollection);
        }

        public bool ContainsDevicePath(string devicePath)
        {
            return topLevelCollections.Any(c => string.Equals(c.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
        }

        public override bool Equals(object obj)
        {
            var other = obj as UsbHidDeviceInfo;
            return other != null
                && VendorId == other.VendorId
                && ProductId == other.ProductId
                && string.Equals(SerialNumber, other.SerialNumber)
                && string.Equals(DeviceInstanceId, other.DeviceInstanceId, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (DeviceInstanceId ?? string.Empty).ToUpperInvariant().GetHashCode() ^ ProductId;
        }

        /// <summary>The info holds no OS handles: a device opened from it keeps its own copies.</summary>
        public void Dispose()
        {
        }
    }
}
