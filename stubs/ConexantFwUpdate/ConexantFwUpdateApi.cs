// STAND-IN: the Conexant firmware update library (a native DLL talking to the headset's DSP over
// HID), over the simulated USB bus. A download switches the device with the firmware update mode
// product id into that mode, sends the image in chunks, reporting each, and the device returns to
// normal mode running it.
using System;
using System.IO;
using System.Linq;
using SimulatedUsbBus;

namespace ConexantFwUpdate
{
    public enum ReturnCode
    {
        OK = 0,
        DeviceNotFound,
        FileNotFound
    }

    public static class ConexantFwUpdateApi
    {
        private const int Chunk = 4096;

        public delegate void ProgressHandler(int bytesTotal, int bytesDone, int percent);

        public static ReturnCode DownloadFirmware(int firmwareUpdateModeProductId, int hidUsagePage, string file, ProgressHandler progress)
        {
            var device = UsbBus.FirmwareUpdateModeDevices().Concat(UsbBus.EnumerateHidInterfaces().Select(c => c.Device))
                .FirstOrDefault(d => d.FirmwareUpdateModeProductId == firmwareUpdateModeProductId);
            if (device == null)
            {
                return ReturnCode.DeviceNotFound;
            }
            if (!File.Exists(file))
            {
                return ReturnCode.FileNotFound;
            }
            device.EnterFirmwareUpdateMode();
            var image = File.ReadAllBytes(file);
            for (int done = 0; done < image.Length; done += Chunk)
            {
                int bytesDone = Math.Min(done + Chunk, image.Length);
                progress?.Invoke(image.Length, bytesDone, 100 * bytesDone / image.Length);
            }
            device.Download(image);
            device.LeaveFirmwareUpdateMode();
            return ReturnCode.OK;
        }
    }
}
