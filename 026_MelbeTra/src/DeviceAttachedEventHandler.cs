/*
 * Callback shape the manager uses to hand subscribers each newly attached device.
 */
namespace MelbeTra
{
	public delegate void DeviceAttachedEventHandler(IFenlarioHidDevice device);
}
