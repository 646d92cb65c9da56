/*
 * Callback shape the manager uses to hand subscribers each removed device.
 */
namespace MelbeTra
{
	public delegate void DeviceDetachedEventHandler(IFenlarioHidDevice device);
}
