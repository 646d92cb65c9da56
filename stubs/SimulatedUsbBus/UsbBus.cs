// STAND-IN: the USB hardware and the OS HID stack (device enumeration, arrival and removal
// notifications, opening a HID interface). No USB device exists on this machine, so this bus holds
// simulated devices, read from the XML device file that the environment variable
// SIMULATED_USB_DEVICES names (see devices.xml beside this file), or attached by code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SimulatedUsbBus
{
    public static class UsbBus
    {
        public const string DeviceFileVariable = "SIMULATED_USB_DEVICES";

        private static readonly object Sync = new object();
        private static readonly List<SimulatedDevice> Attached = new List<SimulatedDevice>();

        static UsbBus()
        {
            var file = Environment.GetEnvironmentVariable(DeviceFileVariable);
            if (!string.IsNullOrEmpty(file))
            {
                foreach (var device in Read(file))
                {
                    Attached.Add(device);
                }
            }
        }

        /// <summary>Raised after a device arrives or is removed (the OS device-change notification).</summary>
        public static event EventHandler DevicesChanged;

        /// <summary>Reads a device file and attaches every device in it.</summary>
        public static IList<SimulatedDevice> Load(string deviceFile)
        {
            var devices = Read(deviceFile);
            foreach (var device in devices)
            {
                Attach(device);
            }
            return devices;
        }

        public static void Attach(SimulatedDevice device)
        {
            lock (Sync) Attached.Add(device);
            RaiseDevicesChanged();
        }

        public static void Detach(SimulatedDevice device)
        {
            lock (Sync) Attached.Remove(device);
            device.Remove();
            RaiseDevicesChanged();
        }

        /// <summary>The HID interfaces present, one per top-level collection.</summary>
        public static IList<SimulatedCollection> EnumerateHidInterfaces()
        {
            lock (Sync) return Attached.Where(d => !d.IsInFirmwareUpdateMode).SelectMany(d => d.Collections).ToList();
        }

        /// <summary>The USB devices present with the vendor and product id, HID or not.</summary>
        public static IList<SimulatedDevice> FindUsbDevices(int vendorId, int productId)
        {
            lock (Sync) return Attached.Where(d => d.VendorId == vendorId && d.ProductId == productId).ToList();
        }

        /// <summary>The devices present in firmware update mode.</summary>
        public static IList<SimulatedDevice> FirmwareUpdateModeDevices()
        {
            lock (Sync) return Attached.Where(d => d.IsInFirmwareUpdateMode).ToList();
        }

        internal static void RaiseDevicesChanged()
        {
            DevicesChanged?.Invoke(null, EventArgs.Empty);
        }

        public static HidHandle Open(string devicePath)
        {
            var collection = EnumerateHidInterfaces().FirstOrDefault(
                c => string.Equals(c.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            if (collection == null)
            {
                throw new IOException("The device is not connected: " + devicePath);
            }
            return collection.Device.Open(collection);
        }

        /// <summary>The devices of a device file, not attached.</summary>
        public static List<SimulatedDevice> Read(string deviceFile)
        {
            return XDocument.Load(deviceFile).Root.Elements("device").Select(SimulatedDevice.FromXml).ToList();
        }

        internal static int Number(XAttribute attribute)
        {
            var text = attribute.Value.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
