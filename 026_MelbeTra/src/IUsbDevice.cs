/*
 * Read-only identity that every device exposes and that IFenlarioHidDevice extends.
 */
using System;

namespace MelbeTra
{
	public interface IUsbDevice
	{
		string Name { get; }
		int VendorId { get; }
		int ProductId { get; }
		string UsbDevicePath { get; }
		Version FirmwareVersion { get; }
		string SerialNumber { get; }
	}
}
