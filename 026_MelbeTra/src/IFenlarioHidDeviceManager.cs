/*
 * Lists attached devices and raises attach and detach events. Looks up default string values by
 * vendor, product and firmware version, and must be disposed.
 */
using System;

namespace MelbeTra
{
	public interface IFenlarioHidDeviceManager:IDisposable
	{
		event DeviceAttachedEventHandler DeviceAttached;
		event DeviceDetachedEventHandler DeviceDetached;
		IFenlarioHidDevice[] AttachedFenlarioHidDevices { get; }
		string GetDefaultStringParameterValue(int vendorId, int productId, Version firmwareVersion, int parameterId);
	}
}
