/*
 * Thrown by FenlarioHidDevice in place of GNDeviceManager.DeviceAccessDeniedException from any
 * parameter, command or raw GNP call. It keeps the message and inner exception but not the caught
 * exception itself.
 */
using System;

namespace MelbeTra
{
	/// <summary>
	/// Raised if the Fenlario HID device is occupied by something else and commands cannot be sent.
	/// <br/><br/>
	/// Note: This exception is supposed to be handled by the end user.
	/// The PC Software will not detect this exception.
	/// Instead, the Fenlario HID device will be unregistered, and a new registration event for the device will be generated again after 5 seconds
	/// </summary>
	public class DeviceAccessDeniedException : ApplicationException
	{
		/// <summary>
		/// Set to the caller's parameterId for parameter and command calls, and to 0 for
		/// SendGnpReadPacket and SendGnpWritePacket, so a 0 here does not identify a parameter.
		/// </summary>
		private readonly int parameterId;

		/// <summary>
		/// Gets the parameter id of the parameter causing this exception.
		/// </summary>
		public int ParameterId
		{
			get { return parameterId; }
		}

		/// <summary>
		/// Constructs a new <see cref="DeviceAccessDeniedException"/> exception.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		public DeviceAccessDeniedException(int parameterId, string message):base(message)
		{
			// Both constructors only record the id; ApplicationException handles the rest.
			this.parameterId = parameterId;
		}

		/// <summary>
		/// Constructs a new <see cref="DeviceAccessDeniedException"/> exception with an innerException.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		/// <param name="innerException">An inner exception.</param>
		public DeviceAccessDeniedException(int parameterId, string message, Exception innerException):base(message, innerException)
		{
			this.parameterId = parameterId;
		}
	}
}
