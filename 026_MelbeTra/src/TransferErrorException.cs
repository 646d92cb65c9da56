/*
 * Exception type for a communication-bus fault, thrown by FenlarioHidDevice when GNDeviceManager
 * raises DeviceTransferErrorException.
 */
using System;

namespace MelbeTra
{
	/// <summary>
	/// Raised if there was a fault on the communication bus.
	/// </summary>
    public class TransferErrorException : ApplicationException
	{
		/// <summary>
		/// Unlike the parameter-specific exceptions, this id comes from the caller's argument in
		/// parameter and command calls. It is 0 when raised from SendGnpReadPacket or
		/// SendGnpWritePacket, which take no id.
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
		/// Constructs a new <see cref="TransferErrorException"/> exception.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		public TransferErrorException(int parameterId, string message):base(message)
		{
			// A value of 0 here therefore does not identify a parameter.
			this.parameterId = parameterId;
		}

		/// <summary>
		/// Constructs a new <see cref="TransferErrorException"/> exception with an innerException.
		/// </summary>
		/// <param name="parameterId">The parameter id of the parameter causing this exception.</param>
		/// <param name="message">Exception details.</param>
		/// <param name="innerException">An inner exception.</param>
		public TransferErrorException(int parameterId, string message, Exception innerException):base(message, innerException)
		{
			this.parameterId = parameterId;
		}
	}
}
