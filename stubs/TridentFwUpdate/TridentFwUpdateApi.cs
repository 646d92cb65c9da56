// STAND-IN: the Trident firmware update library (a native DLL with its driver installer), over the
// simulated USB bus. Installing the firmware update driver for a device puts it in firmware update
// mode; a download sends the image in chunks, reporting each, and the device returns to normal mode
// running it.
using System;
using System.IO;
using System.Linq;
using SimulatedUsbBus;

namespace TridentFwUpdate
{
    public enum ReturnCode
    {
        OK = 0,
        DeviceNotFound,
        FileNotFound
    }

    public static class TridentFwUpdateApi
    {
        public delegate void ProgressHandler(int bytesTotal, int bytesDone, int percent);

        private const int Chunk = 4096;

        public static int GetNumberOfTridentDevicesInFirmwareUpdateMode(int vendorId, int productId)
        {
            return UsbBus.FindUsbDevices(vendorId, productId).Count(d => d.IsInFirmwareUpdateMode);
        }

        public static bool InstallTridentFirmwareUpdateDriver(int vendorId, int productId, string infFile)
        {
            var device = UsbBus.FindUsbDevices(vendorId, productId).FirstOrDefault()
                ?? UsbBus.FirmwareUpdateModeDevices().FirstOrDefault(d => d.VendorId == vendorId && d.FirmwareUpdateModeProductId == productId);
            if (device == null)
            {
                return false;
            }
            device.EnterFirmwareUpdateMode();
            return true;
        }

        public static bool UninstallTridentFirmwareUpdateDriver(int vendorId, int productId)
        {
            return true;
        }

        public static ReturnCode ReadFwuModeProductId(ref int productId)
        {
            var device = UsbBus.FirmwareUpdateModeDevices().FirstOrDefault();
            if (device == null)
            {
                return ReturnCode.DeviceNotFound;
            }
            productId = device.ProductId;
            return ReturnCode.OK;
        }

        public static ReturnCode DownloadFirmware(int vendorId, int productId, string file, ProgressHandler progress)
        {
            var device = UsbBus.FindUsbDevices(vendorId, productId).FirstOrDefault(d => d.IsInFirmwareUpdateMode);
            if (device == null)
            {
                return ReturnCode.DeviceNotFound;
            }
            if (!File.Exists(file))
            {
                return ReturnCode.FileNotFound;
            }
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
