/*
 * Exception type that FenlarioHidDevice throws in place of
 * GNDeviceManager.UnsupportedParameterException. It copies that error's parameter id, message and
 * inner exception, but the caught device-layer exception itself is not kept as the inner
 * exception.
 */
using System;

namespace MelbeTra
{
	/// <summary>
	/// Raised if a given parameter id could not be identified/is not supported by the device.
	/// </summary>
	public class UnsupportedParameterException : ApplicationException
	{
		/// <summary>
		/// Taken from the device-layer error's own ParameterId, not from the id the caller passed
		/// in.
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
		/// Constructs a new <see cref="UnsupportedParameterException"/> exception.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		public UnsupportedParameterException(int parameterId, string message):base(message)
		{
			this.parameterId = parameterId;
		}

		/// <summary>
		/// Constructs a new <see cref="UnsupportedParameterException"/> exception with an innerException.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		/// <param name="innerException">An inner exception.</param>
		public UnsupportedParameterException(int parameterId, string message, Exception innerException):base(message, innerException)
		{
			// Only the id is stored here; ApplicationException keeps the message and the inner
			// exception.
			this.parameterId = parameterId;
		}
	}
}
