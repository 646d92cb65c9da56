/*
 * Exception type that FenlarioHidDevice throws when it catches a
 * GNDeviceManager.ParameterAccessViolationException while sending a command or reading or writing
 * a parameter. It carries over that error's parameter id, message and inner exception.
 */
using System;

namespace MelbeTra
{
	/// <summary>
	/// Raised if an access violation occurs when sending a command or accessing a parameter.
	/// Possible causes could be trying to access a parameter while in the wrong mode (i.e. secure data).
	/// </summary>
	public class ParameterAccessViolationException : ApplicationException
	{
		/// <summary>
		/// Copied from the device-layer error's ParameterId rather than from the caller's argument.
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
		/// Constructs a new <see cref="ParameterAccessViolationException"/> exception.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		public ParameterAccessViolationException(int parameterId, string message):base(message)
		{
			// Both constructors store the id the same way, so a translating catch block can use
			// either one.
			this.parameterId = parameterId;
		}

		/// <summary>
		/// Constructs a new <see cref="ParameterAccessViolationException"/>  exception with an innerException.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		/// <param name="innerException">An inner exception.</param>
		public ParameterAccessViolationException(int parameterId, string message, Exception innerException):base(message, innerException)
		{
			this.parameterId = parameterId;
		}
	}
}
