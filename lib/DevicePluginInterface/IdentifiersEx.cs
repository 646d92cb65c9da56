/*
 * These extended identifiers carry what a plug-in needs to open a USB HID device itself: the
 * device instance id and one TopLevelCollection per HID top-level collection, each with its own
 * ids, path and parent instance ids. The child form adds the same data for the parent it sits
 * behind. Both lists are created empty in the constructors and have private setters, so callers
 * fill them rather than replace them.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;

namespace UsbHidDeviceIdentifierEx
{
    /// <summary>A USB HID identifier with the device instance and every top-level collection.</summary>
    public class UsbHidDeviceIdentifierEx : UsbHidDeviceIdentifier
    {
        public UsbHidDeviceIdentifierEx()
        {
            TopLevelCollections = new List<TopLevelCollection>();
        }

        public string DeviceInstanceId { get; set; }
        public List<TopLevelCollection> TopLevelCollections { get; private set; }
    }

    public class TopLevelCollection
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

namespace ChildDeviceIdentifierEx
{
    using UsbHidDeviceIdentifierEx;

    /// <summary>A child identifier with what a plug-in needs to open the parent device itself.</summary>
    public class ChildDeviceIdentifierEx : ChildDeviceIdentifier
    {
        public ChildDeviceIdentifierEx()
        {
            ParentDeviceTopLevelCollections = new List<TopLevelCollection>();
        }

        /// <summary>
        /// The parent's vendor id is a plain int, unlike the child's nullable type fields.
        /// </summary>
        public int ParentDeviceVendorId { get; set; }
        public Version ParentDeviceFirmwareVersion { get; set; }
        public string ParentDeviceInstanceId { get; set; }
        public List<TopLevelCollection> ParentDeviceTopLevelCollections { get; private set; }
    }
}
