// STAND-IN: the low-level device manager library that 026_MelbeTra wraps (it talks to the OS HID
// stack and the device firmware, and is not to be had). This one lists the vendor's devices on the
// simulated USB bus and follows their attach and detach; a new DeviceAttached subscriber is handed
// the devices already attached. Each device's parameters are those the simulated device answers
// (see Device.cs). The device configuration it is handed names the parameters, their types,
// access and default values; with initializeDeviceParametersOnAttach a device gets those defaults
// when it attaches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SimulatedUsbBus;

namespace GNDeviceManager
{
    public delegate void DeviceEventHandler(Device device);

    public class DeviceManager
    {
        private const int VendorId = 0x0B0E;

        private readonly object sync = new object();
        private readonly XDocument configuration;
        private readonly bool initializeDeviceParametersOnAttach;
        private readonly List<Device> devices = new List<Device>();
        private DeviceEventHandler deviceAttached;
        private int lastHandle;

        public DeviceManager(XDocument deviceConfiguration, bool initializeDeviceParametersOnAttach)
        {
            configuration = deviceConfiguration;
            this.initializeDeviceParametersOnAttach = initializeDeviceParametersOnAttach;
            UsbBus.DevicesChanged += OnDevicesChanged;
            Scan();
        }

        /// <summary>Raised for each device that attaches; a new subscriber gets the attached devices at once.</summary>
        public event DeviceEventHandler DeviceAttached
        {
            add
            {
                lock (sync)
                {
                    deviceAttached += value;
                    foreach (var device in devices)
                    {
                        value(device);
                    }
                }
            }
            remove
            {
                lock (sync) deviceAttached -= value;
            }
        }

        public event DeviceEventHandler DeviceDetached;

        public Device[] GetAttachedDevices()
        {
            lock (sync) return devices.ToArray();
        }

        /// <summary>The default value that the configuration gives a parameter, as text; null when it gives none.</summary>
        public string GetDeviceParameterDefaultValueString(int productId, string firmwareVersion, int parameterId)
        {
            var parameter = Device.Describe(configuration, parameterId);
            return parameter == null ? null : (string)parameter.Attribute("default");
        }

        public void ShutDown()
        {
            UsbBus.DevicesChanged -= OnDevicesChanged;
        }

        private void OnDevicesChanged(object sender, EventArgs e)
        {
            Scan();
        }

        private void Scan()
        {
            lock (sync)
            {
                var present = UsbBus.EnumerateHidInterfaces().Select(c => c.Device).Where(d => d.VendorId == VendorId).Distinct().ToList();
                foreach (var device in devices.Where(d => !present.Contains(d.Simulated)).ToList())
                {
                    devices.Remove(device);
                    device.Detach();
                    DeviceDetached?.Invoke(device);
                }
                foreach (var simulated in present.Where(s => devices.All(d => d.Simulated != s)))
                {
                    var device = new Device(simulated, ++lastHandle, configuration);
                    if (initializeDeviceParametersOnAttach)
                    {
                        device.SetDefaultValues();
                    }
                    devices.Add(device);
                    deviceAttached?.Invoke(device);
                }
            }
        }
    }
}
