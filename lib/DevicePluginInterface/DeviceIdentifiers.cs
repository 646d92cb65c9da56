/*
 * These classes describe a device to the Shell before a plug-in takes it: a USB device, a USB HID
 * device that adds its device path, a device known only from the cache, and a wireless child
 * behind a USB parent. The Stealth PluginDevice constructors take these kinds or their Ex forms.
 */
using System;

namespace DevicePluginInterface
{
    /// <summary>What the Shell knows of a device before a plug-in takes it.</summary>
    public abstract class DeviceIdentifier
    {
    }

    public class UsbDeviceIdentifier : DeviceIdentifier
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public Version FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
    }

    public class UsbHidDeviceIdentifier : UsbDeviceIdentifier
    {
        public string DevicePath { get; set; }
    }

    /// <summary>A device known from the cache only.</summary>
    public class OfflineDeviceIdentifier : DeviceIdentifier
    {
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public bool SupportsFirmwareVersion { get; set; }
        public Version FirmwareVersion { get; set; }
        /// <summary>
        /// These are nullable, so a cached record can lack its vendor, product or device type;
        /// MajorType and SubType hold values such as the Stealth DeviceTypes 0x01 and 0x13.
        /// </summary>
        public int? VendorId { get; set; }
        public int? ProductId { get; set; }
        public int? MajorType { get; set; }
        public int? SubType { get; set; }
    }

    /// <summary>A wireless device connected behind a USB parent (a dongle).</summary>
    public class ChildDeviceIdentifier : DeviceIdentifier
    {
        public string ChildDeviceName { get; set; }
        public string ChildDeviceSerialNumber { get; set; }
        /// <summary>
        /// The child's types are nullable like the offline record's, while the parent's product id
        /// is not.
        /// </summary>
        public int? ChildDeviceMajorType { get; set; }
        public int? ChildDeviceSubType { get; set; }
        public string ParentDeviceName { get; set; }
        public int ParentDeviceProductId { get; set; }
        public string ParentDeviceSerialNumber { get; set; }
        public string ParentDeviceUsbDevicePath { get; set; }
    }
}
