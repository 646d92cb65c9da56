/*
 * Thrown by FenlarioHidDevice in place of GNDeviceManager.DeviceDetachedException: the device is
 * no longer attached.
 */
using System;

namespace MelbeTra
{
	public class DeviceDetachedException : ApplicationException
	{
		public DeviceDetachedException(string message, Exception innerException):base(message, innerException)
		{
		}
	}
}
