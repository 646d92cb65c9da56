/*
 * Keeps a current list of the HID devices with vendor id FenlarioVendorId. Start subscribes to
 * UsbBus.DevicesChanged and runs a first scan. Each scan, under scanSync, enumerates the HID
 * interfaces, merges those sharing a parent instance id into one UsbHidDeviceInfo, and compares
 * the result with the previous list using the type's Equals. It then swaps in a new list and
 * raises Removed and then Added for the differences, with the lock still held.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SimulatedUsbBus;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;
using UsbHidDeviceInterface;

namespace UsbDeviceScanner
{
    /// <summary>
    /// Lists the vendor's USB HID devices: the HID interfaces the OS reports are grouped into one
    /// device each, and on every device change the new list is compared with the last one to raise
    /// the Added and Removed events.
    /// </summary>
    public class UsbDeviceScanner : IUsbDeviceScanner, IDisposable
    {
        /// <summary>
        /// Interfaces whose device reports any other vendor id are dropped before grouping.
        /// </summary>
        public const int FenlarioVendorId = 0x0B0E;

        private readonly object scanSync = new object();
        private List<UsbHidDeviceInfo> attachedDevices = new List<UsbHidDeviceInfo>();
        private bool started;

        public event UsbHidDeviceAddRemoveHandler FenlarioUsbHidDeviceAdded;
        public event UsbHidDeviceAddRemoveHandler FenlarioUsbHidDeviceRemoved;

        public ReadOnlyCollection<UsbHidDeviceInfo> AttachedFenlarioHidDevices
        {
            get
            {
                lock (scanSync)
                {
                    // Scan assigns a new list instead of changing this one, so a returned
                    // collection keeps showing the devices as they were when it was fetched.
                    return attachedDevices.AsReadOnly();
                }
            }
        }

        public void Start()
        {
            lock (scanSync)
            {
                // A second Start returns here, so the handler is never subscribed twice and each
                // bus change triggers one scan.
                if (started)
                {
                    return;
                }
                started = true;
                UsbBus.DevicesChanged += OnDevicesChanged;
            }
            // The scan comes after subscribing, so a change that happens during the first scan
            // still triggers another scan.
            Scan();
        }

        public void Dispose()
        {
            UsbBus.DevicesChanged -= OnDevicesChanged;
        }

        private void OnDevicesChanged(object sender, EventArgs e)
        {
            Scan();
        }

        private void Scan()
        {
            lock (scanSync)
            {
                var present = Enumerate();
                // Example: previous [A, B] and present [B, C] give removed [A], added [C], and a
                // new list [B, C]. That list keeps the earlier B object, not the freshly
                // enumerated one.
                var removed = attachedDevices.Where(d => !present.Contains(d)).ToList();
                var added = present.Where(d => !attachedDevices.Contains(d)).ToList();
                attachedDevices = attachedDevices.Except(removed).Concat(added).ToList();

                // The handlers run inside scanSync, so another thread reading
                // AttachedFenlarioHidDevices waits until they return. A handler on this thread can
                // already see the new list.
                foreach (var device in removed)
                {
                    FenlarioUsbHidDeviceRemoved?.Invoke(device);
                }
                foreach (var device in added)
                {
                    FenlarioUsbHidDeviceAdded?.Invoke(device);
                }
            }
        }

        private static List<UsbHidDeviceInfo> Enumerate()
        {
            var devices = new List<UsbHidDeviceInfo>();
            // A device with several top-level collections reports one interface per collection,
            // and grouping by InstanceId folds them into one device.
            foreach (var interfaces in UsbBus.EnumerateHidInterfaces()
                .Where(c => c.Device.VendorId == FenlarioVendorId)
                .GroupBy(c => c.Device.InstanceId))
            {
                // Identity data comes from the first interface of the group, since all of its
                // interfaces share one parent device.
                var usb = interfaces.First().Device;
                var device = new UsbHidDeviceInfo(usb.VendorId, usb.ProductId, usb.Name, usb.FirmwareVersion, usb.SerialNumber, interfaces.Key);
                foreach (var hidInterface in interfaces)
                {
                    // A page defined in HidUsagePage is named by the enum, e.g. 0x0C gives
                    // "Consumer". Any other page, e.g. 0xFF00, gives "Vendor defined 0xFF00".
                    // ParentParentDeviceInstanceId is left unset.
                    device.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo
                    {
                        VendorId = usb.VendorId,
                        ProductId = usb.ProductId,
                        Name = usb.Name,
                        FirmwareVersion = usb.FirmwareVersion,
                        SerialNumber = usb.SerialNumber,
                        DevicePath = hidInterface.DevicePath,
                        ParentDeviceInstanceId = interfaces.Key,
                        MainUsagePage = hidInterface.UsagePage,
                        MainUsagePageName = Enum.IsDefined(typeof(HidUsagePage), hidInterface.UsagePage)
                            ? ((HidUsagePage)hidInterface.UsagePage).ToString()
                            : string.Format("Vendor defined 0x{0:X4}", hidInterface.UsagePage)
                    });
                }
                devices.Add(device);
            }
            return devices;
        }
    }
}
