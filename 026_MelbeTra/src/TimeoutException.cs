/*
 * Exception type thrown by FenlarioHidDevice for a GNDeviceManager.DeviceTimeoutException. Inside
 * namespace MelbeTra, the unqualified name resolves to this type rather than
 * System.TimeoutException, even with using System in place.
 */
using System;

namespace MelbeTra
{
    public class TimeoutException : ApplicationException
	{
		/// <summary>
		/// FenlarioHidDevice always constructs this exception with 0, so in those calls the value
		/// carries no parameter id.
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
		/// Constructs a new <see cref="TimeoutException"/> exception.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		public TimeoutException(int parameterId, string message):base(message)
		{
			// The id is stored once; the base class keeps the message.
			this.parameterId = parameterId;
		}

		/// <summary>
		/// Constructs a new <see cref="TimeoutException"/> exception with an innerException.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		/// <param name="innerException">An inner exception.</param>
		public TimeoutException(int parameterId, string message, Exception innerException):base(message, innerException)
		{
			this.parameterId = parameterId;
		}
	}
}
