/*
 * Thrown by FenlarioHidDevice in place of GNDeviceManager.DeviceBusyException: the device is busy
 * with another request.
 */
using System;

namespace MelbeTra
{
	public class DeviceBusyException : ApplicationException
	{
		public DeviceBusyException(string message, Exception innerException):base(message, innerException)
		{
		}
	}
}
