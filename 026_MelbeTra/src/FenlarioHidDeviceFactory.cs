/*
 * Finds the attached device whose USB device path equals a given string. It builds a new
 * FenlarioHidDeviceManager, takes a snapshot of its attached devices and scans it.
 */
namespace MelbeTra
{
    /// <summary>
    /// A factory class to create <see cref="IFenlarioHidDevice"/> interface objects.
    /// </summary>
    /// <example>
    /// Use the following code to create an <see cref="IFenlarioHidDevice"/> object:
    /// <code>
    /// IFenlarioHidDevice device = FenlarioHidDeviceFactory.CreateDevice("Device_Path");
    /// </code>
    /// </example>
    public class FenlarioHidDeviceFactory
    {

        /// <summary>
        /// Creates a Fenlario Usb device object. The device is created using the device path which is given e.g. from the <code>UsbDevicePath</code> property from <see cref="FenlarioHidDevice"/> object.
        /// </summary>
        /// <param name="devicePath">The Fenlario device path which identifies the Fenlario device. <see cref="IFenlarioHidDevice"/> for more info</param>
        /// <returns>Returns the <see cref="IFenlarioHidDevice"/> object. Returns null in the case that no device can be found with the specified device path </returns>
        public static IFenlarioHidDevice CreateDevice(string devicePath)
        {
            // Get all attached devices from our manager, then returns the device with correct device path, otherwise return null
            IFenlarioHidDevice returnDevice = null;
            // A fresh manager is built on every call, with device-parameter initialization on
            // attach turned off.
            FenlarioHidDeviceManager hidManager = new FenlarioHidDeviceManager(false);

            // Reads the snapshot array, so attach or detach events that arrive later do not change
            // what is scanned.
            IFenlarioHidDevice[] allDevices = hidManager.AttachedFenlarioHidDevices;

            // Linear scan with exact, case-sensitive string comparison. The first match is
            // returned; an empty snapshot or no match leaves null.
            foreach(IFenlarioHidDevice usbDevice in allDevices)
            {
				if (usbDevice.UsbDevicePath == devicePath)
                {
                    returnDevice = usbDevice;
                    break;
                }
            }

            return returnDevice;
        }
    }
}
