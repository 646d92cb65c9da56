/*
 * Builds one TopLevelCollection per collection listed in the device info and passes itself in as
 * their parent; no handle is opened here. SetHidButtonOutput picks the collection by its main
 * usage page and writes an output button through it. Dispose closes every collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace UsbHidDevice
{
    /// <summary>A USB HID device opened through the OS HID stack, one object per top-level collection.</summary>
    public class UsbHidDevice : IUsbHidDevice
    {
        private readonly List<TopLevelCollection> collections;

        public UsbHidDevice(UsbHidDeviceInfo deviceInfo)
        {
            VendorId = deviceInfo.VendorId;
            ProductId = deviceInfo.ProductId;
            Name = deviceInfo.Name;
            FirmwareVersion = deviceInfo.FirmwareVersion;
            DeviceInstanceId = deviceInfo.DeviceInstanceId;
            // The usage page is cast to ushort, so a page above 0xFFFF would wrap.
            collections = deviceInfo.TopLevelCollections
                .Select(c => new TopLevelCollection(this, c.DevicePath, (ushort)c.MainUsagePage))
                .ToList();
        }

        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public string Name { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public string DeviceInstanceId { get; private set; }

        public bool HasGnProtocolSupport
        {
            // True when any collection's main usage page equals
            // UsbHidDeviceInfo.GnProtocolUsagePage.
            get { return collections.Any(c => c.MainUsagePage == UsbHidDeviceInfo.GnProtocolUsagePage); }
        }

        public IEnumerable<ITopLevelCollection> TopLevelCollections
        {
            get { return collections; }
        }

        public void SetHidButtonOutput(int mainUsagePage, int usagePage, int usage, bool value)
        {
            // Only the first collection with this main usage page is used, if several share it.
            var collection = collections.FirstOrDefault(c => c.MainUsagePage == mainUsagePage);
            if (collection == null)
            {
                throw new InvalidOperationException(string.Format("{0} has no collection with usage page 0x{1:X4}", Name, mainUsagePage));
            }
            collection.SetButton(SimulatedUsbBus.HidReportKind.Output, usagePage, usage, value);
        }

        public void Dispose()
        {
            // Close resets each collection, so using one after Dispose opens a new handle.
            foreach (var collection in collections)
            {
                collection.Close();
            }
        }
    }
}
