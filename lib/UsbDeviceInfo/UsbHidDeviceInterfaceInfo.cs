using System;

namespace UsbDeviceInfo
{
    /// <summary>
    /// One top-level collection (HID interface) of a USB HID device, as the OS lists it.
    /// </summary>
    public class UsbHidDeviceInterfaceInfo
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string Name { get; set; }
        public Version FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string DevicePath { get; set; }
        public string ParentDeviceInstanceId { get; set; }
        public string ParentParentDeviceInstanceId { get; set; }
        public int MainUsagePage { get; set; }
        public string MainUsagePageName { get; set; }
    }
}
