/*
 * Holds one accepted dongle's USB description, its opened HID device and protocol handler, and the
 * child headset info, which stays null until a child is reported.
 */
using GnProtocol;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace ChildDeviceScanner
{
  internal class DongleInfo
  {
    public UsbHidDeviceInfo DeviceInfo { get; }

    public IUsbHidDevice HidDevice { get; }

    public IGnProtocol GnProtocol { get; }

    public InternalChildInfo ChildInfo { get; set; }

    public DongleInfo(UsbHidDeviceInfo deviceInfo, IUsbHidDevice hidDevice, IGnProtocol gnProtocol)
    {
      this.DeviceInfo = deviceInfo;
      this.HidDevice = hidDevice;
      this.GnProtocol = gnProtocol;
    }
  }
}
