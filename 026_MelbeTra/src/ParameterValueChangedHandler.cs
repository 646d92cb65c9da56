/*
 * Signature of ParameterValueChanged: the sender device, the parameter id and name, and the new
 * value boxed as object.
 */
namespace MelbeTra
{
	public delegate void ParameterValueChangedHandler(IFenlarioHidDevice sender, int parameterId, string parameterName, object value);
}
