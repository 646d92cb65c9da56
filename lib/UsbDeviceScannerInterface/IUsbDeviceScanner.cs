/*
 * Declares the scanner contract: a current device list, Start to begin watching, and events that
 * carry one UsbHidDeviceInfo for each device that appears or disappears.
 */
using System.Collections.ObjectModel;
using UsbDeviceInfo;

namespace UsbDeviceScannerInterface
{
    public delegate void UsbHidDeviceAddRemoveHandler(UsbHidDeviceInfo deviceInfo);

    /// <summary>Watches the USB bus for the vendor's HID devices.</summary>
    public interface IUsbDeviceScanner
    {
        event UsbHidDeviceAddRemoveHandler FenlarioUsbHidDeviceAdded;
        event UsbHidDeviceAddRemoveHandler FenlarioUsbHidDeviceRemoved;
        ReadOnlyCollection<UsbHidDeviceInfo> AttachedFenlarioHidDevices { get; }
        void Start();
    }
}
