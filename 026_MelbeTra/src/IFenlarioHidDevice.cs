/*
 * Describes one attached device. It reports its numbered parameters as ParameterAttributes, reads
 * and writes them through typed get and set overloads, runs commands, and exchanges raw packets.
 * ParameterValueChanged reports a change with the id, name and value boxed as object. Its own
 * DeviceDetached event is a plain EventHandler, unlike the manager's event of the same name.
 */
using System;

namespace MelbeTra
{
	public interface IFenlarioHidDevice:IUsbDevice
	{
		event EventHandler DeviceDetached;
		event ParameterValueChangedHandler ParameterValueChanged;
		bool IsParameterSupported(int parameterId);
		ParameterAttributes[] GetSupportedParameters();
		ParameterAttributes GetParameterAttributes(int parameterId);
		string GetParameterNameFromId(int parameterId);
		void SendCommand(int parameterId);
		/// <summary>
		/// Every command, get and set comes as a pair, one form with a targetGnpAddress and one
		/// without. An implementation must supply both forms for each value type.
		/// </summary>
		void SendCommand(int parameterId, int targetGnpAddress);
		void SetParameter(int parameterId, bool value);
		void SetParameter(int parameterId, bool value, int targetGnpAddress);
		void SetParameter(int parameterId, int value);
		void SetParameter(int parameterId, int value, int targetGnpAddress);
		void SetParameter(int parameterId, string value);
		void SetParameter(int parameterId, string value, int targetGnpAddress);
		void SetParameter(int parameterId, byte[] value);
		void SetParameter(int parameterId, byte[] value, int targetGnpAddress);
		bool GetBooleanParameter(int parameterId);
		bool GetBooleanParameter(int parameterId, int targetGnpAddress);
		int GetIntegerParameter(int parameterId);
		int GetIntegerParameter(int parameterId, int targetGnpAddress);
		string GetStringParameter(int parameterId);
		string GetStringParameter(int parameterId, int targetGnpAddress);
		byte[] GetByteArrayParameter(int parameterId);
		byte[] GetByteArrayParameter(int parameterId, int targetGnpAddress);
		/// <summary>
		/// These two take raw packet bytes, not a parameter id, so they work outside the typed
		/// parameter methods; only the read returns data.
		/// </summary>
		byte[] SendGnpReadPacket(byte[] packetData);
		void SendGnpWritePacket(byte[] packetData);
	}
}
