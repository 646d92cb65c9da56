/*
 * Exception type that FenlarioHidDevice throws when it catches
 * GNDeviceManager.ParameterTypeMismatchException from a parameter get, set or command call. It
 * passes on that error's parameter id, message and inner exception.
 */
using System;

namespace MelbeTra
{
	/// <summary>
	/// Raised if given parameter type is not the one expected.
	/// </summary>
	public class ParameterTypeMismatchException : ApplicationException
	{
		/// <summary>
		/// Filled from the device-layer error's ParameterId when FenlarioHidDevice translates the
		/// error.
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
		/// Constructs a new <see cref="ParameterTypeMismatchException"/> exception.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		public ParameterTypeMismatchException(int parameterId, string message):base(message)
		{
			// The field is assigned once here and is readonly afterwards, so the reported id never
			// changes.
			this.parameterId = parameterId;
		}

		/// <summary>
		/// Constructs a new <see cref="ParameterTypeMismatchException"/> exception with an innerException.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		/// <param name="innerException">An inner exception.</param>
		public ParameterTypeMismatchException(int parameterId, string message, Exception innerException):base(message, innerException)
		{
			this.parameterId = parameterId;
		}
	}
}
