namespace FwuInterface
{
    // Represents a device, which can be connected, where the firmware failed to update during a firmware update.
    public class RecoverableDevice
    {
        public int UsbVendorId { get; set; }

        // If the product boots into a firmware, which does not expose the correct usb profile to do the firmware update, the device can be in a non recoverable state.
        // In order to facilitate this, such devices can show up as though they are in a different product mode than expected during a firmware update.
        public int FirmwareUpdateModeUsbProductId { get; set; }

        public bool IsSelfPowered { get; set; }
        public bool HasDockableHeadset { get; set; }
        public string ProductName { get; set; }
        public string FirmwareUpdateProtocol { get; set; }

        public override string ToString()
        {
            return ProductName;
        }

        public override bool Equals(object obj)
        {
            return obj != null &&
                   GetType() == obj.GetType() &&
                   ((RecoverableDevice)obj).FirmwareUpdateModeUsbProductId == FirmwareUpdateModeUsbProductId;
        }

        public override int GetHashCode()
        {
            return FirmwareUpdateModeUsbProductId;
        }
    }
}
