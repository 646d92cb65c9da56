// STAND-IN: the USB presence checks of the OS (SetupDi and HID enumeration, the driver installer's
// pending-install check), asked of the simulated USB bus.
using System.Linq;
using SimulatedUsbBus;

namespace UsbDeviceScannerInterface
{
    public static class UsbUtilities
    {
        /// <summary>Whether a USB device with the ids is present, HID or not.</summary>
        public static bool IsUsbDevicePresent(int vendorId, int productId)
        {
            return UsbBus.FindUsbDevices(vendorId, productId).Any();
        }

        public static bool IsUsbHidDevicePresent(int vendorId, int productId)
        {
            return UsbBus.EnumerateHidInterfaces().Any(c => c.Device.VendorId == vendorId && c.Device.ProductId == productId);
        }

        /// <summary>No driver installs on the simulated bus.</summary>
        public static bool IsDriverInstallationInProgress()
        {
            return false;
        }
    }
}
