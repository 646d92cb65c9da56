// Example: 026's device manager lists the devices on the simulated USB bus, follows a base as it is
// detached and attached again, and reads and writes one of its parameters.
//   SIMULATED_USB_DEVICES=stubs/SimulatedUsbBus/devices.xml mono examples/HidDeviceManager/bin/Debug/HidDeviceManager.exe
using System;
using System.Linq;
using MelbeTra;
using SimulatedUsbBus;

static class Program
{
    static void Main()
    {
        using (var manager = new FenlarioHidDeviceManager(false))
        {
            manager.DeviceAttached += device => Console.WriteLine("attached: {0} (product id 0x{1:X4}, firmware {2}, serial number {3})",
                device.Name, device.ProductId, device.FirmwareVersion, device.SerialNumber);
            manager.DeviceDetached += device => Console.WriteLine("detached: " + device.Name);

            var base9450 = manager.AttachedFenlarioHidDevices.First(d => d.IsParameterSupported(ParameterIds.SOUND_MODE));
            Console.WriteLine("{0}: sound mode {1}", base9450.Name, base9450.GetIntegerParameter(ParameterIds.SOUND_MODE));
            base9450.SetParameter(ParameterIds.SOUND_MODE, 2);
            Console.WriteLine("{0}: sound mode {1} after writing 2", base9450.Name, base9450.GetIntegerParameter(ParameterIds.SOUND_MODE));

            var simulated = UsbBus.EnumerateHidInterfaces().First(c => c.DevicePath == base9450.UsbDevicePath).Device;
            UsbBus.Detach(simulated);
            UsbBus.Attach(simulated);
            Console.WriteLine("attached now: " + string.Join(", ", manager.AttachedFenlarioHidDevices.Select(d => d.Name)));
        }
    }
}
